-- SQLite schema of the database that the web app and the scheduler share.
-- Flags are the text 'True'/'False'; columns that the readers convert without a null check are NOT NULL with a default.
CREATE TABLE tblSystemUsers (UserId INTEGER PRIMARY KEY, RoleId INTEGER NOT NULL DEFAULT 2, UserName TEXT, UserPassword TEXT, IsDeleted TEXT DEFAULT 'False');
CREATE TABLE tblControllerActions (ActionId INTEGER PRIMARY KEY, ActionName TEXT, ActionDiscription TEXT, ControllerName TEXT);
CREATE TABLE tblPermissions (PermissionId INTEGER PRIMARY KEY, RoleId INTEGER NOT NULL, ActionId INTEGER NOT NULL, Permission TEXT);
CREATE TABLE tblDomainPermissions (PermissionId INTEGER PRIMARY KEY, DomainId INTEGER NOT NULL DEFAULT 0, UserId INTEGER NOT NULL DEFAULT 0, Permission TEXT, IsDeleted TEXT DEFAULT 'False');
CREATE TABLE tblStates (StateId INTEGER PRIMARY KEY, StateName TEXT, StateDescription TEXT, StateType TEXT);
CREATE TABLE tblDomains (DomainId INTEGER PRIMARY KEY, StateId INTEGER NOT NULL DEFAULT 5, DomainName TEXT,
  SourceServer TEXT, SourceServerPort INTEGER, SourceServerPortType TEXT, TargetServer TEXT, TargetServerPort INTEGER, TargetServerPortType TEXT,
  TargetExchangeUsername TEXT, TargetExchangePassword TEXT, IsDeleted TEXT DEFAULT 'False', TargetExchangeOUPath TEXT, AdminId INTEGER NOT NULL DEFAULT 0,
  Is365 TEXT DEFAULT 'False', ConcurrentMailboxes INTEGER, ConcurrentMailboxSize INTEGER, TargetFolderPrefix TEXT, SourceEWS TEXT, TargetEWS TEXT,
  MigrationType INTEGER NOT NULL DEFAULT 0, SourceServerAdminUsername TEXT, SourceServerAdminPassword TEXT, TargetServerAdminUsername TEXT, TargetServerAdminPassword TEXT,
  IsSourceServerOAuth TEXT DEFAULT 'False', SourceServerOAuthSettings TEXT, IsTargetServerOAuth TEXT DEFAULT 'False', TargetServerOAuthSettings TEXT, DomainGuid TEXT);
CREATE TABLE tblMailboxes (MailboxId INTEGER PRIMARY KEY, DomainId INTEGER NOT NULL DEFAULT 0, MailboxAddress TEXT, MailboxPassword TEXT, StateId INTEGER NOT NULL DEFAULT 1,
  TargetMailbox TEXT DEFAULT 'False', IsDeleted TEXT DEFAULT 'False', IsStop TEXT DEFAULT 'False', SendNotification TEXT DEFAULT 'False',
  Office365MailboxPassword TEXT, Office365MailboxAddress TEXT, Creation TEXT DEFAULT 'False', IsATCMigrated TEXT NOT NULL DEFAULT 'False',
  AccessToken TEXT, ExpiresIn INTEGER, RefreshToken TEXT, TokenType TEXT, CreatedTime TEXT,
  IsGCMigrated TEXT NOT NULL DEFAULT 'False', IsGCalMigrated TEXT NOT NULL DEFAULT 'False', IsGTMigrated TEXT NOT NULL DEFAULT 'False',
  IsGCOAuth TEXT NOT NULL DEFAULT 'False', IsGCalOAuth TEXT NOT NULL DEFAULT 'False', IsGTOAuth TEXT NOT NULL DEFAULT 'False',
  TargetAccessToken TEXT, TargetRefreshToken TEXT, TargetTokenExpireIn INTEGER, TargetTokenCreatedTime TEXT);
CREATE TABLE tblEmailRecords (RecordId INTEGER PRIMARY KEY AUTOINCREMENT, MailboxId INTEGER NOT NULL DEFAULT 0, FolderName TEXT, LastEmailUID INTEGER NOT NULL DEFAULT 0,
  TotalFailedEmails INTEGER NOT NULL DEFAULT 0, FailedEmailUIDs TEXT DEFAULT '', TotalEmails INTEGER, TransferredEmails INTEGER, TransferredSize REAL,
  IgnoreSync INTEGER NOT NULL DEFAULT 0, Priority INTEGER NOT NULL DEFAULT 0);
CREATE TABLE tblMailboxStats (Id INTEGER PRIMARY KEY, DomainId INTEGER, MailboxId INTEGER, StatsDate TEXT, TransferredSize REAL NOT NULL DEFAULT 0, TransferredEmails INTEGER NOT NULL DEFAULT 0);
CREATE TABLE tblConfigSections (Id INTEGER PRIMARY KEY, Name TEXT, OrderBy INTEGER NOT NULL DEFAULT 0, ActionName TEXT, IconPath TEXT);
CREATE TABLE tblConfig (Id INTEGER PRIMARY KEY, ConfigSectionId INTEGER NOT NULL, Name TEXT UNIQUE, DisplayName TEXT, Value TEXT, ControlType TEXT, IsRequired INTEGER NOT NULL DEFAULT 0, Bind TEXT, OrderBy INTEGER NOT NULL DEFAULT 0);
CREATE TABLE tblServices (ServiceId INTEGER PRIMARY KEY, ServiceName TEXT, ActionName TEXT, ConfigState TEXT DEFAULT 'False', ServiceOAuth TEXT DEFAULT 'False');
CREATE TABLE tblErrorLogs (Id INTEGER PRIMARY KEY, ErrorName TEXT, MailboxAddress TEXT, DomainName TEXT, ErrorDescription TEXT, IsDeleted TEXT DEFAULT 'False', DateTime1 DATETIME, ErrorType TEXT);
CREATE TABLE tblExceptions (Id INTEGER PRIMARY KEY, Controller TEXT, ActionName TEXT, Attribute TEXT, Exception TEXT, DateTime1 DATETIME);
CREATE TABLE tblAuditLogs (Id INTEGER PRIMARY KEY, ActionBy TEXT, ActionName TEXT, ActionType TEXT, ActionOn TEXT, ActionDescription TEXT, ActionDate DATETIME, ActionTime TEXT, IsDeleted TEXT DEFAULT 'False');

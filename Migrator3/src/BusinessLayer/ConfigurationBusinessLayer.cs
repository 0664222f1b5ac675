/*
 * Loads configuration sections and their setting rows from DALConfigurations and maps the rows by
 * position into SMTPSettings, NotificationEmail and GoogleCredentials models, copying each row's
 * Name, Value and DisplayName into matching fields. The readers catch any exception and return
 * null, so a short row list, a null list or a failed password decrypt all reach callers as a
 * missing model rather than an error. The SMTP reader also decrypts the stored password through
 * SecurePassword. The write methods hand their models straight to the data layer and return its
 * boolean result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Migrator3.Models;
using Migrator3.DataAccessLayer;
using Migrator3.Security;

namespace Migrator3.BusinessLayer
{
    /// <summary>
    /// Maps positional config rows for a section into typed settings models; every reader depends
    /// on the row order the data layer returns.
    /// </summary>
    public class ConfigurationBusinessLayer
    {
        /// <summary>
        /// Created once in the constructor and used by every reader and writer on this instance.
        /// </summary>
        private readonly DALConfigurations _dal;

        public ConfigurationBusinessLayer()
        {
            _dal = new DALConfigurations();
        }

        /// <summary>
        /// Returns null, not an empty list, when there are no sections, so callers must null-check.
        /// </summary>
        public List<ConfigSection> GetConfigSectionsTest()
        {
            // The catch below only rethrows, so an exception from Any, such as a null list,
            // reaches the caller unchanged. Only an empty list is turned into null.
            var sections = _dal.ListSection();
            try
            {

                if (sections.Any())
                {
                    return sections;
                }
                return null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Rows are read by index: 0 server, 1 port, 2 SSL, 3 address, 4 password. Fewer than five
        /// rows throws and yields null.
        /// </summary>
        public SMTPSettings GetSMTPConfig(int SectionId)
        {
            // Built outside the try, so an exception from its constructor propagates instead of
            // becoming a null result.
            var securePassword = new SecurePassword();
            try
            {
                var SMTPConfig = new SMTPSettings();
                // Each row supplies a key (Name), the stored setting (Value) and a label
                // (DisplayName). The three groups of assignments below copy these for the same row
                // indexes.
                var configSettings = _dal.GetConfig(SectionId);
               
                SMTPConfig.SMTPserverName = configSettings[0].Name;
                SMTPConfig.SMTPportName = configSettings[1].Name;
                SMTPConfig.UseSSLName = configSettings[2].Name;
                SMTPConfig.EmailAddressName = configSettings[3].Name;
                SMTPConfig.EmailPasswordName = configSettings[4].Name;

                // The password row's Value is not copied here. It is assigned below, after the
                // empty check and optional decryption.
                SMTPConfig.SMTPserver = configSettings[0].Value;
                SMTPConfig.SMTPport = configSettings[1].Value;
                SMTPConfig.UseSSL = configSettings[2].Value;
                SMTPConfig.EmailAddress = configSettings[3].Value;

                SMTPConfig.SMTPServerDN = configSettings[0].DisplayName;
                SMTPConfig.SMTPPortDN = configSettings[1].DisplayName;
                SMTPConfig.SSLDN = configSettings[2].DisplayName;
                SMTPConfig.EmailDN = configSettings[3].DisplayName;
                SMTPConfig.PasswordDN = configSettings[4].DisplayName;

                // Only non-empty passwords are decrypted; an empty stored value passes through
                // unchanged so decryption never sees an empty string.
                if (configSettings[4].Value != "")
                {
                    SMTPConfig.EmailPassword = securePassword.Decrypt(configSettings[4].Value);
                }
                else
                {
                    SMTPConfig.EmailPassword = configSettings[4].Value;
                }

                // The SSL row also carries the dropdown binding data, so SSL, SSLBind and DDLName
                // all come from index 2.
                SMTPConfig.SSL = configSettings[2].DisplayName;
                SMTPConfig.SSLBind = configSettings[2].Bind;
                SMTPConfig.DDLName = configSettings[2].Name;



                return SMTPConfig;
            }
            catch (Exception)
            {
                // Covers both too few rows and a failed decryption. The caller gets null in either
                // case and cannot tell which one happened.
                return null;
            }
        }

        /// <summary>
        /// Row 0 is the notification email; the expiry email row is optional and read only when a
        /// second row exists.
        /// </summary>
        public NotificationEmail GetEmailConfig(int SectionId)
        {
            try
            {
                var notificationEmail = new NotificationEmail();
                // Row 0 is always read, so an empty list throws on the next line and the method
                // returns null.
                var configSettings = _dal.GetConfig(SectionId);

                notificationEmail.Name = configSettings[0].Name;
                notificationEmail.Value = configSettings[0].Value;
                notificationEmail.EmailText = configSettings[0].DisplayName;

                // With exactly one row, the expiry fields keep the defaults of a new
                // NotificationEmail. With two or more rows, only index 1 is read and any further
                // rows are ignored.
                if (configSettings.Count > 1)
                {
                    notificationEmail.ExpireEmailName = configSettings[1].Name;
                    notificationEmail.ExpireEmailValue = configSettings[1].Value;
                    notificationEmail.ExpireEmailText = configSettings[1].DisplayName;

                }


                return notificationEmail;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Expects at least eleven rows: 0 to 4 general OAuth settings, 5 to 7 calendar, 8 to 10
        /// task. Fewer rows makes the whole result null.
        /// </summary>
        public GoogleCredentials GetGoogleConfig(int SectionId)
        {
            try
            {
                var GoogleConfig = new GoogleCredentials();
                // The fields are filled in order, so with ten rows the assignments up to index 9
                // succeed and index 10 throws. The partly filled object is then discarded and null
                // is returned.
                var configSettings = _dal.GetConfig(SectionId);

                GoogleConfig.GoogleClientIdName = configSettings[0].Name;
                GoogleConfig.GoogleClientSecretName = configSettings[1].Name;
                GoogleConfig.BaseUriName = configSettings[2].Name;
                GoogleConfig.RedirectUriName = configSettings[3].Name;
                GoogleConfig.AppName = configSettings[4].Name;

                GoogleConfig.GoogleClientId = configSettings[0].Value;
                GoogleConfig.GoogleClientSecret = configSettings[1].Value;
                GoogleConfig.BaseUri = configSettings[2].Value;
                GoogleConfig.RedirectUri = configSettings[3].Value;
                GoogleConfig.ApplicationName = configSettings[4].Value;

                GoogleConfig.GoogleClientIdDN = configSettings[0].DisplayName;
                GoogleConfig.GoogleClientSecretDN = configSettings[1].DisplayName;
                GoogleConfig.BaseUriDN = configSettings[2].DisplayName;
                GoogleConfig.RedirectUriDN = configSettings[3].DisplayName;
                GoogleConfig.ApplicationNameDN = configSettings[4].DisplayName;

                // The calendar and task values here go into their own dedicated fields, unlike the
                // separate calendar and task readers below.
                GoogleConfig.GoogleCalendarClientIdName = configSettings[5].Name;
                GoogleConfig.GoogleCalendarClientSecretName = configSettings[6].Name;
                GoogleConfig.GoogleCalendarRedirectUriName = configSettings[7].Name;

                GoogleConfig.GoogleCalendarClientId = configSettings[5].Value;
                GoogleConfig.GoogleCalendarClientSecret = configSettings[6].Value;
                GoogleConfig.GoogleCalendarRedirectUri = configSettings[7].Value;

                GoogleConfig.GoogleCalendarClientIdDN = configSettings[5].DisplayName;
                GoogleConfig.GoogleCalendarClientSecretDN = configSettings[6].DisplayName;
                GoogleConfig.GoogleCalendarRedirectUriDN = configSettings[7].DisplayName;


                GoogleConfig.GoogleTaskClientIdName = configSettings[8].Name;
                GoogleConfig.GoogleTaskClientSecretName = configSettings[9].Name;
                GoogleConfig.GoogleTaskRedirectUriName = configSettings[10].Name;

                GoogleConfig.GoogleTaskClientId = configSettings[8].Value;
                GoogleConfig.GoogleTaskClientSecret = configSettings[9].Value;
                GoogleConfig.GoogleTaskRedirectUri = configSettings[10].Value;

                GoogleConfig.GoogleTaskClientIdDN = configSettings[8].DisplayName;
                GoogleConfig.GoogleTaskClientSecretDN = configSettings[9].DisplayName;
                GoogleConfig.GoogleTaskRedirectUriDN = configSettings[10].DisplayName;
                return GoogleConfig;
            }
            catch (Exception)
            {
                // Returns null rather than a partial model, so callers must null-check before
                // reading any field.
                return null;
            }
        }

        /// <summary>
        /// Reads only three rows (client id, secret, redirect URI) into the general fields of
        /// GoogleCredentials, not the calendar-specific ones.
        /// </summary>
        public GoogleCredentials GetGoogleCalendarConfig(int SectionId)
        {
            try
            {
                var GoogleConfig = new GoogleCredentials();
                var configSettings = _dal.GetConfig(SectionId);

                // Row 2 fills RedirectUri here, while GetGoogleConfig fills RedirectUri from row
                // 3. The section passed in decides which layout applies.
                GoogleConfig.GoogleClientIdName = configSettings[0].Name;
                GoogleConfig.GoogleClientSecretName = configSettings[1].Name;
                GoogleConfig.RedirectUriName = configSettings[2].Name;

                GoogleConfig.GoogleClientId = configSettings[0].Value;
                GoogleConfig.GoogleClientSecret = configSettings[1].Value;
                GoogleConfig.RedirectUri = configSettings[2].Value;

                GoogleConfig.GoogleClientIdDN = configSettings[0].DisplayName;
                GoogleConfig.GoogleClientSecretDN = configSettings[1].DisplayName;
                GoogleConfig.RedirectUriDN = configSettings[2].DisplayName;



                // BaseUri, ApplicationName and the calendar-specific and task-specific fields are
                // left at their defaults.
                return GoogleConfig;
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Same three-row layout as the calendar reader; the task values also land in the general
        /// fields.
        /// </summary>
        public GoogleCredentials GetGoogleTaskConfig(int SectionId)
        {
            try
            {
                var GoogleConfig = new GoogleCredentials();
                var configSettings = _dal.GetConfig(SectionId);

                // The result has the same shape as the calendar reader's result, so only the
                // SectionId passed in tells calendar data from task data.
                GoogleConfig.GoogleClientIdName = configSettings[0].Name;
                GoogleConfig.GoogleClientSecretName = configSettings[1].Name;
                GoogleConfig.RedirectUriName = configSettings[2].Name;

                GoogleConfig.GoogleClientId = configSettings[0].Value;
                GoogleConfig.GoogleClientSecret = configSettings[1].Value;
                GoogleConfig.RedirectUri = configSettings[2].Value;

                GoogleConfig.GoogleClientIdDN = configSettings[0].DisplayName;
                GoogleConfig.GoogleClientSecretDN = configSettings[1].DisplayName;
                GoogleConfig.RedirectUriDN = configSettings[2].DisplayName;



                return GoogleConfig;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// None of the write methods catch exceptions, unlike the readers, so data-layer failures
        /// reach the caller as exceptions. A false return comes only from the data layer itself.
        /// </summary>
        public bool AddSmtpConfig(SMTPSettings s)
        {
            return _dal.AddSmtpConfig(s);
        }

        public bool AddEmailConfig(NotificationEmail e)
        {
            return _dal.AddEmailConfig(e);
        }
        /// <summary>
        /// Takes the same NotificationEmail model as AddEmailConfig but calls a separate data-layer
        /// method. Which of the model's fields get saved is decided there.
        /// </summary>
        public bool AddExpiryEmailConfig(NotificationEmail e)
        {
            return _dal.AddExpiryEmailConfig(e);
        }

        public bool AddGoogleConfig(GoogleCredentials g)
        {
            return _dal.AddGoogleConfig(g);
        }
        /// <summary>
        /// Takes a GoogleServices model rather than GoogleCredentials, and is named as an update
        /// rather than an add.
        /// </summary>
        public bool UpdateGoogleService(GoogleServices gs)
        {
            return _dal.UpdateGoogleService(gs);
        }

        /// <summary>
        /// Pairs with GetGoogleCalendarConfig, which fills only the general client id, secret and
        /// redirect fields.
        /// </summary>
        public bool AddGoogleCalendarConfig(GoogleCredentials g)
        {
            return _dal.AddGoogleCalendarConfig(g);
        }
        /// <summary>
        /// Pairs with GetGoogleTaskConfig and uses the same three general fields as the calendar
        /// writer.
        /// </summary>
        public bool AddGoogleTaskConfig(GoogleCredentials g)
        {
            return _dal.AddGoogleTaskConfig(g);
        }
    }


}

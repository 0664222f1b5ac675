/*
 * Creates the target Exchange mailbox for one source mailbox by running New-Mailbox in a remote
 * PowerShell session on the domain's target server. The domain record supplies the admin account,
 * the server host and the organizational unit; the source address supplies every name of the new
 * mailbox, and the source password becomes its password. CreateTargetMailbox returns true only
 * when the cmdlet returns at least one object, and any exception, such as an unknown domain or a
 * malformed address, gives false.
 */
using System;
using System.Collections.ObjectModel;
using System.Net.Mail;
using System.Security;
using System.Security.Cryptography;
using Migrator_Scheduler.DataAccessLayer;
using Migrator_Scheduler.Models;
using System.Timers;
using System.Net.Http;
using System.Security.AccessControl;
using Newtonsoft.Json;
using Migrator_Scheduler.Security;
using System.Net.Http.Headers;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using Migrator_Scheduler;
using System.Management.Automation.Remoting;

namespace Migrattion_Scheduler.Helper
{
    internal class MailboxHelper
    {
        public bool CreateTargetMailbox(int domainId, Mailbox mailbox)
        {
            Runspace runspace = null;
            try
            {
                // Random suffix for the SamAccountName
                Exchange exchange = new Exchange();
                string randomNumber = exchange.GenRanNum();

                //Powershell Start
                DALDomain dalDomain = new DALDomain();
                Domain domain = dalDomain.GetDomain(domainId);

                string TargetUserName = domain.TargetExchangeUserName;
                string TargetPassword = domain.TargetExchangePassword;

                //Getting Necessary Serire Variables
                MailAddress Address = new MailAddress(mailbox.MailboxAddress);
                // The MailAddress above throws for a malformed MailboxAddress, which ends in
                // false; User and Host are the parts before and after the @.
                string mailAddress = mailbox.MailboxAddress;

                // Create variables for the arguments to the command
                string UserName = Address.User;
                string HostName = Address.Host;
                
                string MailboxPasswordValue = mailbox.MailboxPassword;
                
                // The first and the last name are both the local part of the address.
                string FirsNameValue = Address.User;
                string LastNameValue = Address.User;
                string OrganizationalUnit = domain.TargetExchangeOuPath;

                // Create Variable for the new credentials
                SecureString securepassword = SecurePassword(TargetPassword);
                string uri = "https://" + domain.TargetServer + "/PowerShell";

                PSCredential psCreds = new PSCredential(TargetUserName, securepassword);

                // Create WS-Man Connection Object
                WSManConnectionInfo wsmConnection = new WSManConnectionInfo
                               (new Uri(uri),
                               "http://schemas.microsoft.com/powershell/Microsoft.Exchange"
                               , psCreds);
                // Basic authentication sends the admin user name and password to this HTTPS
                // endpoint.
                wsmConnection.AuthenticationMechanism = AuthenticationMechanism.Basic;

                // Create Runspace
                runspace = RunspaceFactory.CreateRunspace(wsmConnection);

                //Secure PASS
                SecureString SP = new SecureString();
                // The Password parameter takes a SecureString; a null MailboxPassword throws here,
                // which ends in false.
                foreach (char c in MailboxPasswordValue)
                {
                    SP.AppendChar(c);
                }

                // Create Command Object with AddParameter methods
                Command command = new Command("New-Mailbox");
                // For user@host, PrimarySmtpAddress, Name and UserPrincipalName become user@host,
                // Alias becomes user_host, and SamAccountName becomes user plus six random digits,
                // e.g. user004217.
                command.Parameters.Add("PrimarySmtpAddress", UserName + "@" + HostName);
                command.Parameters.Add("Alias", UserName + "_" + HostName);
                command.Parameters.Add("Name", UserName + "@" + HostName);
                command.Parameters.Add("UserPrincipalName", UserName + "@" + HostName);
                command.Parameters.Add("OrganizationalUnit", OrganizationalUnit);
                command.Parameters.Add("SamAccountName", UserName + randomNumber);
                command.Parameters.Add("FirstName", FirsNameValue);
                command.Parameters.Add("LastName", LastNameValue);
                command.Parameters.Add("Password", SP);
                // The owner of the new mailbox is not asked to change the password at first logon.
                command.Parameters.Add("ResetPasswordOnNextLogon", false);

                // Open Runspace
                runspace.Open();

                // Create a Pipeline, add the Command to it and invoke
                Pipeline pipeline = runspace.CreatePipeline();
                // Invoke runs the cmdlet remotely and blocks; non-terminating errors go to
                // pipeline.Error rather than throwing, so success is judged only by results.Count.
                pipeline.Commands.Add(command);
                Collection<PSObject> results = pipeline.Invoke();
                var errors = pipeline.Error;

                if (results.Count > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                // The remote session is released also when opening it or the command fails.
                runspace?.Dispose();
            }
        }

        /// <summary>
        /// Copies the characters one by one into a new SecureString; a null pass throws, and the
        /// caller's catch turns that into false.
        /// </summary>
        private SecureString SecurePassword(string pass)
        {
            SecureString SP = new SecureString();
            foreach (char c in pass)
            {
                SP.AppendChar(c);
            }
            return SP;
        }
    }
}

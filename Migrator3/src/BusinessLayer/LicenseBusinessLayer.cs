/*
 * Reads and activates the product license through the HCAdminLib Licensing object, keyed by a
 * per-machine GUID kept under HKLM in the 64-bit registry view. Each license method creates its
 * own Licensing instance and calls GetServerGuid for the key, which creates and saves the GUID on
 * first use. It then reads the properties the library sets after its check or set call and formats
 * them into view models, with mailbox usage taken from MailboxBusinessLayer.Count. Every method
 * catches exceptions, logs them through ExceptionBusinessLayer and returns null or an empty model
 * instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using HCAdminLib;
using Microsoft.Win32;
using Migrator3.Models;

namespace Migrator3.BusinessLayer
{
    public class LicenseBusinessLayer
    {
   
        /// <summary>
        /// A field initializer, so each LicenseBusinessLayer gets its own logger, used by all the
        /// catch blocks below.
        /// </summary>
        private readonly ExceptionBusinessLayer _exceptionBusinessLayer = new ExceptionBusinessLayer();

        public string GetServerGuid()
        {
            try
            {
                // Registry64 forces the 64-bit view, so a 32-bit process reads the same key as a
                // 64-bit one rather than the WOW6432Node copy.
                RegistryKey localMachineRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // Opened writable because a missing ServerGuid value is written below. Opening
                // HKLM for write normally needs administrator rights, and any exception thrown
                // here lands in the catch, which returns null.
                RegistryKey registryKey = localMachineRegistryKey.OpenSubKey(@"SOFTWARE\MailboxMigration", true);

                if (registryKey == null)
                {
                    // CreateSubKey returns the key already opened for writing, so SetValue below
                    // also works on a newly created key.
                    registryKey = localMachineRegistryKey.CreateSubKey(@"SOFTWARE\MailboxMigration");
                }


                object val2 = registryKey.GetValue("ServerGuid");

                // On the first run on this machine a fresh GUID is stored and returned. Later
                // calls read the same value back, which keeps the license key lookup stable.
                if (val2 == null)
                {
                    string guid = Guid.NewGuid().ToString();
                    registryKey.SetValue("ServerGuid", guid.ToString());
                    return guid;
                }
                return val2.ToString();
            }
            catch (Exception ex)
            {
                _exceptionBusinessLayer.AddExceptionLog("LicenseBusinessLayer", "GetServerGuid", "", ex.ToString());
                return null;
            }
        }

        public LicenseActivationModel GetLicensingDemoDetails()
        {

            try
            {
                Licensing l = new Licensing();

                var information = new LicenseActivationModel();
                var db = new MailboxBusinessLayer();

                // GetServerGuid is called separately for each library call. After the first run it
                // reads the same stored value each time.
                string oldLicenseKey = l.GetLicenseKey(GetServerGuid());
                short errorCode = l.CheckLicenseKey(GetServerGuid());
                int mailboxAvaliableCount = l.MigrationUsers;
                int mailboxConsumedCount = db.Count();

                // A demo license with 12 days left gives "DEMO (12 Days to Expire)". An expired
                // demo gives "DEMO  (Expired)" with two spaces, and any non-demo license gives
                // "(Inactive)".
                var lstatus = l.IsDemoLicense == 1 ? "DEMO " + (l.IsDemoExpired == 1 ? " (Expired)" : "(" + l.DemoExpiredRemainingDays.ToString() + " Days to Expire)") : "(Inactive)";

                information.OldLicenseKey = oldLicenseKey;
                information.LicenseStatus = lstatus;
                information.MailboxAvaliable = mailboxAvaliableCount.ToString() + " Mailboxes";
                information.MailboxConsumed = mailboxConsumedCount.ToString() + " Mailboxes";
                information.ErrorReason = l.ErrorReason;
                information.ErrorCode = l.ErrorCode;
                return information;
            }
            catch (Exception ex)
            {
                _exceptionBusinessLayer.AddExceptionLog("LicenseBusinessLayer", "GetLicensingDemoDetails", "", ex.ToString());
                return new LicenseActivationModel();
            }
        }

        public StatusModel ActivateLicence(LicenseActivationModel licensingDetails)
        {
            try
            {
                Licensing l = new Licensing();

                l.Company = licensingDetails.Company;
                l.Email = licensingDetails.EmailAddress;
                l.Phone = licensingDetails.PhoneNo;


                // The status is taken from the ErrorReason and ErrorCode the library sets on this
                // instance after the call.
                short result = l.SetLicenseKey(GetServerGuid(), "", licensingDetails.OldLicenseKey, "Telnovel");
                var statusModel = new StatusModel
                {
                    ErrorReason = l.ErrorReason,
                    ErrorCode = l.ErrorCode
                };
                return statusModel;
            }
            catch (Exception ex)
            {
                _exceptionBusinessLayer.AddExceptionLog("LicenseBusinessLayer", "ActivateLicence", "", ex.ToString());
                return null;
            }

        }

        public LicenseDetails GetLicenseDetails()
        {
            try
            {
                LicenseDetails information = new LicenseDetails();
                Licensing l = new Licensing();
                var _db = new MailboxBusinessLayer();

                // Details are filled only when CheckLicenseKey returns 1. Any other code leaves
                // every field except ErrorReason unset.
                if (l.CheckLicenseKey(GetServerGuid()) == 1)
                {
                    int mailboxAvaliableCount = l.MigrationUsers;

                    information.LicenseKey = l.GetLicenseKey(GetServerGuid());
                    information.ActivationStatus = l.IsLocallyActivated == 1 ? "Active" : "Inactive";
                    // IsRentalLicense values 1, 0 and 2 map to Monthly Subscription, Perpetual and
                    // Annual Subscription. IsVirtualLicense is consulted only for any other
                    // IsRentalLicense value, and if that check also fails the type is an empty
                    // string.
                    information.LicenseType = l.IsRentalLicense == 1 ? "Monthly Subscription" : l.IsRentalLicense == 0 ? "Perpetual" : l.IsRentalLicense == 2 ? "Annual Subscription" : l.IsVirtualLicense == 1 ? "Virtual" : "";
                    information.LicenseStatus = "Licensed";
                    information.MailboxesStatus = l.MigrationUsers.ToString() + " Mailboxes";
                    information.ConsumedMailbox = _db.Count().ToString() + " Mailboxes";

                    DateTime dt;
                    // SupportPlanDate is trimmed first, then must match the exact pattern with the
                    // current culture's day and month names, since the provider is null. If
                    // parsing fails, dt is DateTime.MinValue, and that value is what gets
                    // formatted below.
                    var dtbool = DateTime.TryParseExact(l.SupportPlanDate.Trim(), "ddd MMM dd HH:mm:ss yyyy", null, System.Globalization.DateTimeStyles.None, out dt);

                    // Annual subscriptions show the date as the license expiry and perpetual
                    // licenses show it as the SSUP date. Monthly and other types show neither.
                    if (l.IsRentalLicense == 2)
                    {
                        information.LicenseExpiryDate = dt.ToString("dd-MMM-yyyy");
                    }

                    if (l.IsRentalLicense == 0)
                    {
                        information.SSUPDate = dt.ToString("dd-MMM-yyyy");
                    }
                }
                else
                {
                    information.ErrorReason = l.ErrorReason;
                }




                return information;
            }
            catch (Exception ex)
            {
                _exceptionBusinessLayer.AddExceptionLog("LicenseBusinessLayer", "GetLicenseDetails", "", ex.ToString());
                return null;
            }
        }
    }
}

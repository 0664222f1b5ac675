// Stands in for the vendor licensing component (one COM class, known as HCAdminLib.Licensing and
// ElvoTra.Licensing) and its licence server. It always refuses: there is no key, nothing is licensed,
// and setting, activating, refreshing or deactivating a key fails and changes nothing.
namespace HCAdminLib
{
    public class Licensing
    {
        public string Company { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }

        public int MigrationUsers => 0;
        public int IsLocallyActivated => 0;
        public int IsDemoLicense => 0;
        public int IsDemoExpired => 0;
        public int DemoExpiredRemainingDays => 0;
        public int IsRentalLicense => 2;
        public int IsVirtualLicense => 0;
        public string SupportPlanDate => "";
        public string ErrorReason => "No licence: the licence server refused the request.";
        public int ErrorCode => 1;

        public string GetLicenseKey(string serverGuid) => "";
        public short CheckLicenseKey(string serverGuid) => 0;
        public short SetLicenseKey(string serverGuid, string reserved, string key, string product) => 0;
        public short ActivateLicenseKey(string serverGuid, string reserved, string product) => 0;
        public short RefreshLicenseKey(string serverGuid) => 0;
        public short DeactivateLicenseKey(string serverGuid) => 0;
    }
}

namespace ElvoTra
{
    // The same component under its other name.
    public class Licensing : HCAdminLib.Licensing
    {
    }
}

/*
 * Links a user id to a domain id with a permission string.
 */
namespace Migrator3.Models
{
    public class DomainPermission
    {
        public int PermissionId { get; set; }
        public int DomainId { get; set; }
        public int UserId { get; set; }
        public string Permission { get; set; }
    }
}

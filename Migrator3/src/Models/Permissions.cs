/*
 * Grants a permission string to a role id for an action id.
 */
namespace Migrator3.Models
{
    public class Permissions
    {
        public int PermissionId { get; set; }
        public int RoleId { get; set; }
        public int ActionId { get; set; }
        public string Permission { get; set; }
    }
}

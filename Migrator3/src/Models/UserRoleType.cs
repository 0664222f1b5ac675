/*
 * Role ids: 1 for SuperAdmin, 2 for DomainAdmin.
 */
namespace Migrator3.Models
{
    public enum UserRoleType
    {
        SuperAdmin = 1,
        DomainAdmin = 2
    }
}

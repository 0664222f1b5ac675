/*
 * A user with role id and domain name; user name and password are required by validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Migrator3.Models
{
    public class SystemUser
    {
        public int UserId { get; set; }
        public int RoleId { get; set; }
        [Required]
        public string UserName { get; set; }
        [Required]
        public string UserPassword { get; set; }
        public string DomainName { get; set; }
    }
}

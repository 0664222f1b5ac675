/*
 * Sign-in form: both user name and password are required by validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Migrator3.Models
{
    public class Login
    {
        [Required]
        public string UserName { get; set; }
        [Required]
        public string UserPassword { get; set; }
    }
}

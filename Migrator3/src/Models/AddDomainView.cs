/*
 * Form fields for adding a domain; only password is marked required for model validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Migrator3.Models
{
    public class AddDomainView
    {
        public string DomainName { get; set; }
        public bool Is365 { get; set; }
        public string Username { get; set; }
        [Required]
        public string password { get; set; }
    }
}

/*
 * One row summarizing a domain: its state, total and migrated mailbox counts and migrated size.
 */
namespace Migrator3.Models
{
    public class DomainView
    {
        public int DomainId { get; set; }
        public string DomainName { get; set; }
        public string DomainState { get; set; }
        public int TotalMailbox { get; set; }
        public int MigratedMailbox { get; set; }
        public double MigratedSize { get; set; }
    }
}

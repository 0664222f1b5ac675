/*
 * Migration protocols a domain can use, IMAP or EWS, and email status codes 1 and 2.
 */
namespace Migrattion_Scheduler.Models
{
    public enum MigrationType
    {
        IMAP,
        EWS
    }

    public enum EmailStatus
    {
        Failed = 1,
        Success = 2

    }
}

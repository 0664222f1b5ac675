/*
 * An enum with two members, IMAP (value 0) and EWS (value 1).
 */
namespace Migrator3.Models
{
    #region [ -- MIGRATION TYPE ENUM -- ]

    public enum MigrationType
    {
        IMAP,
        EWS,
    }

    #endregion
}

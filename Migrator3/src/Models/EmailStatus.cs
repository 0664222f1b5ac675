namespace Migrator3.Models
{
    #region [ -- EMAIL STATUS CODES -- ]

    /// <summary>
    /// -- email response status codes --
    /// </summary>
    public enum EmailStatus
    {
        /// <summary>
        /// Numbering starts at 1, so an unset value (0) matches no member.
        /// </summary>
        Failed = 1,
        Success = 2,
        Ignore = 3
    }

    #endregion
}

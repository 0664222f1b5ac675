// Stands in for the S22.Imap IMAP client library (its small types); the client hands on to MailKit.
using System;
using System.Net.Mail;
using MailKit;
using MailKit.Search;

namespace S22.Imap
{
    /// <summary>How the client signs in. Every OAuth spelling the callers use means SASL XOAUTH2.</summary>
    public enum AuthMethod { Login, OAuth2, XOAuth2 = OAuth2, XOAUTH2 = OAuth2 }

    /// <summary>How much of a message is fetched.</summary>
    public enum FetchOptions { HeadersOnly, NoAttachments }

    /// <summary>A search over the open mailbox.</summary>
    public class SearchCondition
    {
        internal SearchQuery Query;
        internal uint Above;

        public static SearchCondition All() { return new SearchCondition { Query = SearchQuery.All }; }
        public static SearchCondition Seen() { return new SearchCondition { Query = SearchQuery.Seen }; }

        /// <summary>Messages whose UID is above <paramref name="uid"/> (the callers pass the last UID copied).</summary>
        public static SearchCondition GreaterThan(uint uid)
        {
            // A range "uid+1:*" always holds the highest UID, so the result is also filtered by Above.
            var range = new UniqueIdRange(new UniqueId(uid + 1), UniqueId.MaxValue);
            return new SearchCondition { Query = SearchQuery.Uids(range), Above = uid };
        }
    }

    /// <summary>Status of a mailbox.</summary>
    public class MailboxInfo
    {
        public uint NextUID { get; internal set; }
    }

    /// <summary>The server answered NO or BAD, or did not greet as an IMAP server; the message holds its reply.</summary>
    public class BadServerResponseException : Exception
    {
        public BadServerResponseException(string message, Exception inner) : base(message, inner) { }
    }

    public static class MailMessageExtension
    {
        /// <summary>The message's Date header as local time, or null when it is missing or unreadable.</summary>
        public static DateTime? Date(this MailMessage message)
        {
            DateTimeOffset date;
            var text = message.Headers["Date"];
            return text != null && MimeKit.Utils.DateUtils.TryParse(text, out date) ? date.LocalDateTime : (DateTime?)null;
        }
    }
}

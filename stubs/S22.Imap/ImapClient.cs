// Stands in for the S22.Imap IMAP client library; hands on to MailKit's ImapClient.
// Messages cross as System.Net.Mail.MailMessage; a message's flags cross as text such as "\Seen \Flagged $Label".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using MimeKit.IO;

namespace S22.Imap
{
    public class ImapClient : IDisposable
    {
        readonly MailKit.Net.Imap.ImapClient client = new MailKit.Net.Imap.ImapClient();

        /// <summary>Connects only. A host or port that does not answer throws SocketException, a failed SSL
        /// handshake IOException, a server that does not greet as IMAP BadServerResponseException.</summary>
        public ImapClient(string hostname, int port, bool ssl)
        {
            try { client.Connect(hostname, port, ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None); }
            catch (Exception e)
            {
                client.Dispose();
                if (e is ImapProtocolException) throw new BadServerResponseException(e.Message, e);
                if (e is SslHandshakeException) throw new IOException("The SSL/TLS handshake with the server failed.", e);
                throw;
            }
        }

        /// <summary>Connects and signs in; a refused sign-in throws MailKit's AuthenticationException.
        /// With an OAuth method the password is the access token (SASL XOAUTH2).</summary>
        public ImapClient(string hostname, int port, string username, string password, AuthMethod method, bool useSsl)
            : this(hostname, port, useSsl)
        {
            try
            {
                if (method == AuthMethod.Login) Do(() => client.Authenticate(username, password));
                else Do(() => client.Authenticate(new SaslMechanismOAuth2(username, password)));
            }
            catch { client.Dispose(); throw; }
        }

        public void Logout() { Do(() => client.Disconnect(true)); }

        public void Dispose() { client.Dispose(); }

        /// <summary>Full names of every folder, INBOX included, with the server's separator ("/" on dovecot).</summary>
        public IEnumerable<string> ListMailboxes()
        {
            return Do(() => client.GetFolders(client.PersonalNamespaces[0]).Select(f => f.FullName).ToList());
        }

        /// <summary>Creates the folder and any missing parents ("Prefix/Sub"); an existing folder is left as it is.</summary>
        public void CreateMailbox(string mailbox)
        {
            Do(() =>
            {
                var folder = client.GetFolder(client.PersonalNamespaces[0]);
                foreach (var name in mailbox.Split(folder.DirectorySeparator))
                {
                    IMailFolder sub;
                    try { sub = folder.GetSubfolder(name); }
                    catch (FolderNotFoundException) { sub = folder.Create(name, true); }
                    folder = sub;
                }
            });
        }

        /// <summary>Number of messages in the folder.</summary>
        public int GetMailboxesCount(string mailbox) { return Do(() => Status(mailbox, StatusItems.Count).Count); }

        public MailboxInfo GetMailboxInfo(string mailbox)
        {
            return Do(() => new MailboxInfo { NextUID = Status(mailbox, StatusItems.UidNext).UidNext?.Id ?? 0 });
        }

        /// <summary>UIDs in the folder (INBOX when none is given) that meet the condition.</summary>
        public IEnumerable<uint> Search(SearchCondition criteria, string mailbox = null)
        {
            return Do(() => Open(mailbox).Search(criteria.Query).Select(u => u.Id).Where(id => id > criteria.Above).ToList());
        }

        /// <summary>The messages of INBOX with these UIDs; they are not marked seen.</summary>
        public IEnumerable<MailMessage> GetMessages(IEnumerable<uint> uids, FetchOptions options)
        {
            string flags;
            return uids.Select(uid => Fetch(uid, options, out flags, false, null)).Where(m => m != null).ToList();
        }

        /// <summary>One message (null when the UID is not there) and its flags; marks it seen only when asked.</summary>
        public MailMessage GetMessage(uint uid, FetchOptions options, ref string flags, bool seen, string mailbox)
        {
            return Fetch(uid, options, out flags, seen, mailbox);
        }

        /// <summary>One whole message with its attachments (null when the UID is not there) and its flags.</summary>
        public MailMessage GetMessageEx(uint uid, out string flags, bool seen, string mailbox)
        {
            return Fetch(uid, null, out flags, seen, mailbox);
        }

        /// <summary>Appends the message to the folder with the given flags; \Seen is set or cleared by
        /// <paramref name="seen"/>. <paramref name="size"/> is the stored message's size in bytes.</summary>
        public void StoreMessage(MailMessage message, out int size, string flags, bool seen, string mailbox)
        {
            var mime = MimeMessage.CreateFromMailMessage(message);
            var set = MessageFlags.None;
            var keywords = new List<string>();
            foreach (var word in (flags ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                MessageFlags flag;
                if (!word.StartsWith("\\")) keywords.Add(word);
                else if (Enum.TryParse(word.Substring(1), true, out flag)) set |= flag;
            }
            set &= MessageFlags.Answered | MessageFlags.Flagged | MessageFlags.Deleted | MessageFlags.Draft;
            if (seen) set |= MessageFlags.Seen;
            var request = message.Headers["Date"] != null
                ? new AppendRequest(mime, set, keywords, mime.Date) : new AppendRequest(mime, set, keywords);
            var options = FormatOptions.Default.Clone();
            options.NewLineFormat = NewLineFormat.Dos;
            using (var measure = new MeasuringStream()) { mime.WriteTo(options, measure); size = (int)measure.Length; }
            Do(() => client.GetFolder(mailbox).Append(options, request));
        }

        MailMessage Fetch(uint uid, FetchOptions? options, out string flags, bool seen, string mailbox)
        {
            string text = "";
            var mail = Do(() =>
            {
                var folder = Open(mailbox);
                var id = new UniqueId(uid);
                var summary = folder.Fetch(new[] { id }, new FetchRequest(MessageSummaryItems.Flags)).FirstOrDefault();
                if (summary == null) return null;
                var names = Enum.GetValues(typeof(MessageFlags)).Cast<MessageFlags>()
                    .Where(f => f != MessageFlags.None && f != MessageFlags.UserDefined && (summary.Flags.Value & f) != 0);
                text = string.Join(" ", names.Select(f => "\\" + f).Concat(summary.Keywords));
                var mime = options == FetchOptions.HeadersOnly
                    ? MimeMessage.Load(folder.GetStream(id, "HEADER")) : folder.GetMessage(id);
                if (seen) folder.AddFlags(id, MessageFlags.Seen, true);
                return ToMailMessage(mime, options == null);
            });
            flags = text;
            return mail;
        }

        static readonly string[] Structural = { "from", "to", "cc", "bcc", "subject", "mime-version",
            "content-type", "content-transfer-encoding", "content-disposition" };

        static MailMessage ToMailMessage(MimeMessage mime, bool attachments)
        {
            var mail = new MailMessage { BodyEncoding = Encoding.UTF8, SubjectEncoding = Encoding.UTF8 };
            foreach (var h in mime.Headers.Where(h => !Structural.Contains(h.Field.ToLowerInvariant())))
                mail.Headers.Add(h.Field, h.Value);
            mail.From = mime.From.Mailboxes.Select(Address).FirstOrDefault(a => a != null);
            foreach (var a in mime.To.Mailboxes.Select(Address).Where(a => a != null)) mail.To.Add(a);
            foreach (var a in mime.Cc.Mailboxes.Select(Address).Where(a => a != null)) mail.CC.Add(a);
            foreach (var a in mime.Bcc.Mailboxes.Select(Address).Where(a => a != null)) mail.Bcc.Add(a);
            mail.Subject = (mime.Subject ?? "").Replace("\r", "").Replace("\n", "");
            string text = mime.TextBody, html = mime.HtmlBody;
            mail.Body = text ?? html ?? "";
            mail.IsBodyHtml = text == null && html != null;
            if (text != null && html != null)
                mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(html, Encoding.UTF8, "text/html"));
            foreach (var part in attachments ? mime.Attachments : Enumerable.Empty<MimeEntity>())
            {
                var data = new MemoryStream();
                if (part is MessagePart) ((MessagePart)part).Message.WriteTo(data);
                else ((MimePart)part).Content?.DecodeTo(data);
                data.Position = 0;
                var name = (part as MimePart)?.FileName ?? part.ContentType.Name ?? "message.eml";
                mail.Attachments.Add(new Attachment(data, name, part.ContentType.MimeType));
            }
            return mail;
        }

        static MailAddress Address(MailboxAddress m)
        {
            try { return new MailAddress(m.Address, m.Name); }
            catch (FormatException) { return null; }
        }

        IMailFolder Open(string mailbox)
        {
            var folder = client.GetFolder(mailbox ?? "INBOX");
            if (!folder.IsOpen) folder.Open(FolderAccess.ReadWrite);
            return folder;
        }

        IMailFolder Status(string mailbox, StatusItems items)
        {
            var folder = client.GetFolder(mailbox);
            folder.Status(items);
            return folder;
        }

        /// <summary>Runs one IMAP exchange. A NO or BAD reply becomes BadServerResponseException with the reply
        /// ("BAD Error in IMAP command ..."); a lost connection becomes the IOException whose text the callers
        /// match to reconnect.</summary>
        static T Do<T>(Func<T> work)
        {
            try { return work(); }
            catch (ImapCommandException e)
            {
                throw new BadServerResponseException(e.Response.ToString().ToUpperInvariant() + " " + e.ResponseText, e);
            }
            catch (Exception e) when (e is IOException || e is ImapProtocolException || e is ServiceNotConnectedException)
            {
                throw new IOException("Unable to read data from the transport connection: An existing connection was forcibly closed by the remote host.", e);
            }
        }

        static void Do(Action work) { Do(() => { work(); return 0; }); }
    }
}

// Stands in for the EWS Managed API 2.2 object model (Microsoft.Exchange.WebServices.Data): Folder, Item,
// EmailMessage, Appointment, Task, Contact and the small value types they carry. Items keep the properties the
// callers set; a message's MIME is its content, and Subject, From, DateTimeReceived and Size are read from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// These enums have no members in this stub, so only their zero value exists, unlike EWS, where
    /// Importance for example has Low, Normal and High.
    /// </summary>
    public enum Importance { }
    public enum Sensitivity { }
    public enum LegacyFreeBusyStatus { }
    public enum FileAsMapping { }
    public enum PhysicalAddressIndex { }
    public enum EmailAddressKey { EmailAddress1, EmailAddress2, EmailAddress3 }
    public enum PhysicalAddressKey { Business, Home, Other }
    public enum ImAddressKey { ImAddress1, ImAddress2, ImAddress3 }
    public enum PhoneNumberKey
    {
        AssistantPhone, BusinessFax, BusinessPhone, BusinessPhone2, Callback, CarPhone, CompanyMainPhone, HomeFax, HomePhone,
        HomePhone2, Isdn, MobilePhone, OtherFax, OtherTelephone, Pager, PrimaryPhone, RadioPhone, Telex, TtyTddPhone
    }

    /// <summary>
    /// ArchiveTag and PolicyTag cannot be created outside this assembly in this stub, while EWS
    /// gives both public constructors taking an explicit flag and a retention id.
    /// </summary>
    public sealed class ArchiveTag { internal ArchiveTag() { } }
    public sealed class PolicyTag { internal PolicyTag() { } }
    public sealed class EnhancedLocation { internal EnhancedLocation() { } }
    public class Recurrence { internal Recurrence() { } }

    public sealed class StringList : List<string>
    {
        public StringList() { }
    }

    public sealed class MessageBody
    {
        public MessageBody(string text) { Text = text; }
        public string Text { get; set; }
        public static implicit operator MessageBody(string textBody) { return new MessageBody(textBody); }
    }

    public sealed class MimeContent
    {
        /// <summary>
        /// The character set argument is dropped in this stub and there is no CharacterSet
        /// property, whereas EWS keeps it in MimeContent.CharacterSet.
        /// </summary>
        public MimeContent(string characterSet, byte[] content) { Content = content; }
        public byte[] Content { get; set; }
    }

    public sealed class EmailAddress
    {
        public EmailAddress() { }
        public EmailAddress(string smtpAddress) { Address = smtpAddress; }
        public EmailAddress(string name, string smtpAddress) { Name = name; Address = smtpAddress; }
        public string Name { get; set; }
        public string Address { get; set; }
        public static implicit operator EmailAddress(string smtpAddress) { return new EmailAddress(smtpAddress); }
        public override string ToString() { return string.IsNullOrEmpty(Name) ? Address : Name + " <" + Address + ">"; }
    }

    /// <summary>A contact's keyed entries (phone numbers, addresses); reading a key that is not set throws.</summary>
    public abstract class DictionaryProperty<TKey, TEntry>
    {
        [JsonProperty] Dictionary<TKey, TEntry> entries = new Dictionary<TKey, TEntry>();
        internal DictionaryProperty() { }
        public TEntry this[TKey key]
        {
            get { return entries[key]; }
            set { if (value == null) entries.Remove(key); else entries[key] = value; }
        }
    }

    public sealed class PhoneNumberDictionary : DictionaryProperty<PhoneNumberKey, string> { internal PhoneNumberDictionary() { } }
    public sealed class EmailAddressDictionary : DictionaryProperty<EmailAddressKey, EmailAddress> { internal EmailAddressDictionary() { } }
    public sealed class PhysicalAddressDictionary : DictionaryProperty<PhysicalAddressKey, PhysicalAddressEntry> { internal PhysicalAddressDictionary() { } }
    public sealed class ImAddressDictionary : DictionaryProperty<ImAddressKey, string> { internal ImAddressDictionary() { } }

    public sealed class PhysicalAddressEntry
    {
        public string Street { get; set; }
    }

    public abstract class ServiceObject
    {
        internal ServiceObject(ExchangeService service) { Service = service; }
        [JsonIgnore] public ExchangeService Service { get; internal set; }
        internal virtual object Raw(PropertyDefinitionBase property)
        {
            var p = property is PropertyDefinition d ? GetType().GetProperty(d.Name) : null;
            return p == null ? null : p.GetValue(this);
        }
    }

    public class Folder : ServiceObject
    {
        public Folder(ExchangeService service) : base(service) { }
        public FolderId Id { get; internal set; }
        public string DisplayName { get; set; }
        public static Folder Bind(ExchangeService service, FolderId id) { return service.BindFolder(id); }
        public void Save(FolderId parentFolderId) { Service.SaveFolder(this, parentFolderId); }
    }

    /// <summary>Any item. Load/Bind return MimeContent only when the property set asks for ItemSchema.MimeContent,
    /// and extended properties only when it names them; other properties always come back.</summary>
    public class Item : ServiceObject
    {
        internal Item(ExchangeService service) : base(service) { ExtendedProperties = new ExtendedPropertyCollection(); }
        [JsonIgnore] public ItemId Id { get; internal set; }
        [JsonIgnore] public MimeContent MimeContent { get; set; }
        [JsonIgnore] public ExtendedPropertyCollection ExtendedProperties { get; private set; }
        [JsonProperty("MimeContent")] MimeContent StoredMime { get { return this is EmailMessage ? null : MimeContent; } set { MimeContent = value; } }
        [JsonProperty("Ext")] internal Dictionary<string, string> Ext = new Dictionary<string, string>();
        public string Subject { get; set; }
        public MessageBody Body { get; set; }
        public StringList Categories { get; set; }
        public string Culture { get; set; }
        public Importance Importance { get; set; }
        public string InReplyTo { get; set; }
        public bool IsReminderSet { get; set; }
        public string ItemClass { get; set; }
        public DateTime ReminderDueBy { get; set; }
        public int ReminderMinutesBeforeStart { get; set; }
        public Sensitivity Sensitivity { get; set; }
        public ArchiveTag ArchiveTag { get; set; }
        public PolicyTag PolicyTag { get; set; }
        [JsonProperty] public DateTime DateTimeCreated { get; private set; }
        [JsonProperty] public DateTime DateTimeReceived { get; internal set; }
        [JsonProperty] public int Size { get; internal set; }

        public static Item Bind(ExchangeService service, ItemId id, PropertySet propertySet) { return service.BindItem(id, propertySet); }
        public void Load() { Load(PropertySet.FirstClassProperties); }
        public void Load(PropertySet propertySet) { Service.LoadItem(this, propertySet); }
        public void Save() { Service.SaveItem(this, null); }
        public void Save(FolderId parentFolderId) { Service.SaveItem(this, parentFolderId); }
        /// <summary>
        /// The conflict resolution mode is ignored in this stub, whereas EWS sends it with the
        /// update request.
        /// </summary>
        public void Update(ConflictResolutionMode conflictResolutionMode) { Service.UpdateItem(this); }

        public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value)
        {
            var e = extendedPropertyDefinition;
            Ext[e.Key] = e.Format(value);
            var v = e.Parse(Ext[e.Key]);
            var x = ExtendedProperties.FirstOrDefault(p => p.PropertyDefinition.Key == e.Key);
            if (x == null) ExtendedProperties.Add(new ExtendedProperty(e, v)); else x.Value = v;
        }

        public bool TryGetProperty<T>(PropertyDefinitionBase propertyDefinition, out T value)
        {
            var v = propertyDefinition is ExtendedPropertyDefinition
                ? ExtendedProperties.Where(p => p.PropertyDefinition.Key == propertyDefinition.Key).Select(p => p.Value).FirstOrDefault()
                : Raw(propertyDefinition);
            value = v == null ? default(T) : v is T t ? t : (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
            return v != null;
        }

        internal override object Raw(PropertyDefinitionBase property)
        {
            string s;
            if (property is ExtendedPropertyDefinition e) return Ext.TryGetValue(e.Key, out s) ? e.Parse(s) : null;
            return base.Raw(property);
        }

        internal void ShowExtended(PropertySet set)
        {
            ExtendedProperties.Clear();
            foreach (var e in (set ?? PropertySet.IdOnly).OfType<ExtendedPropertyDefinition>())
            {
                var v = Raw(e);
                if (v != null) ExtendedProperties.Add(new ExtendedProperty(e, v));
            }
        }

        internal virtual WellKnownFolderName HomeFolder { get { return WellKnownFolderName.Drafts; } }

        internal virtual void BeforeSave()
        {
            DateTimeCreated = DateTime.Now;
            if (DateTimeReceived == default(DateTime)) DateTimeReceived = DateTimeCreated;
        }

        internal static TimeZoneInfo Zone(string id) { return id == null ? null : TimeZoneInfo.FindSystemTimeZoneById(id); }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service) { }
        public EmailAddress From { get; set; }
        public static new EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet) { return (EmailMessage)service.BindItem(id, propertySet); }

        internal override void BeforeSave()
        {
            if (MimeContent == null || MimeContent.Content == null)
                MimeContent = new MimeContent("UTF-8", Encoding.UTF8.GetBytes("From: " + From + "\r\nSubject: " + Subject + "\r\nDate: " + DateTime.UtcNow.ToString("r")
                    + "\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n" + (Body == null ? "" : Body.Text)));
            var h = Mime.Headers(MimeContent.Content);
            string v;
            if (h.TryGetValue("Subject", out v)) Subject = Mime.Decode(v);
            if (h.TryGetValue("From", out v)) From = Mime.Address(Mime.Decode(v));
            DateTimeReceived = (h.TryGetValue("Date", out v) ? Mime.Date(v) : null) ?? DateTime.Now;
            Size = MimeContent.Content.Length;
            ItemClass = ItemClass ?? "IPM.Note";
            base.BeforeSave();
        }
    }

    public class Appointment : Item
    {
        [JsonProperty] string startZone, endZone;
        public Appointment(ExchangeService service) : base(service) { ItemClass = "IPM.Appointment"; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Location { get; set; }
        public bool AllowNewTimeProposal { get; set; }
        [JsonIgnore] public TimeZoneInfo StartTimeZone { get { return Zone(startZone); } set { startZone = value == null ? null : value.Id; } }
        [JsonIgnore] public TimeZoneInfo EndTimeZone { get { return Zone(endZone); } set { endZone = value == null ? null : value.Id; } }
        public EnhancedLocation EnhancedLocation { get; set; }
        public int ConferenceType { get; set; }
        public string ICalUid { get; set; }
        public bool IsAllDayEvent { get; set; }
        public bool? IsResponseRequested { get; set; }
        public LegacyFreeBusyStatus LegacyFreeBusyStatus { get; set; }
        public string MeetingWorkspaceUrl { get; set; }
        public string NetShowUrl { get; set; }
        public Recurrence Recurrence { get; set; }
        internal override WellKnownFolderName HomeFolder { get { return WellKnownFolderName.Calendar; } }
    }

    public class Task : Item
    {
        public Task(ExchangeService service) : base(service) { ItemClass = "IPM.Task"; }
        public int? ActualWork { get; set; }
        public string BillingInformation { get; set; }
        public StringList Companies { get; set; }
        public DateTime? CompleteDate { get; set; }
        public StringList Contacts { get; set; }
        public DateTime? DueDate { get; set; }
        public string Mileage { get; set; }
        public double PercentComplete { get; set; }
        public Recurrence Recurrence { get; set; }
        public DateTime? StartDate { get; set; }
        public int? TotalWork { get; set; }
        internal override WellKnownFolderName HomeFolder { get { return WellKnownFolderName.Tasks; } }
    }

    public class Contact : Item
    {
        public Contact(ExchangeService service) : base(service)
        {
            ItemClass = "IPM.Contact";
            PhoneNumbers = new PhoneNumberDictionary();
            EmailAddresses = new EmailAddressDictionary();
            PhysicalAddresses = new PhysicalAddressDictionary();
            ImAddresses = new ImAddressDictionary();
        }
        public string AssistantName { get; set; }
        public DateTime? Birthday { get; set; }
        public string BusinessHomePage { get; set; }
        public StringList Children { get; set; }
        public StringList Companies { get; set; }
        public string CompanyName { get; set; }
        public string Department { get; set; }
        public string DisplayName { get; set; }
        public string FileAs { get; set; }
        public FileAsMapping FileAsMapping { get; set; }
        public string Generation { get; set; }
        public string GivenName { get; set; }
        public string Initials { get; set; }
        public string JobTitle { get; set; }
        public string Manager { get; set; }
        public string MiddleName { get; set; }
        public string Mileage { get; set; }
        public string NickName { get; set; }
        public string OfficeLocation { get; set; }
        public PhysicalAddressIndex? PostalAddressIndex { get; set; }
        public string Profession { get; set; }
        public string SpouseName { get; set; }
        public string Surname { get; set; }
        public DateTime? WeddingAnniversary { get; set; }
        [JsonProperty] public PhoneNumberDictionary PhoneNumbers { get; private set; }
        [JsonProperty] public EmailAddressDictionary EmailAddresses { get; private set; }
        [JsonProperty] public PhysicalAddressDictionary PhysicalAddresses { get; private set; }
        [JsonProperty] public ImAddressDictionary ImAddresses { get; private set; }
        internal override WellKnownFolderName HomeFolder { get { return WellKnownFolderName.Contacts; } }
    }

    /// <summary>Just enough of RFC 5322/2047 to read a message's header fields.</summary>
    internal static class Mime
    {
        internal static Dictionary<string, string> Headers(byte[] content)
        {
            var text = Encoding.UTF8.GetString(content);
            var end = Regex.Match(text, @"\r?\n\r?\n");
            var block = Regex.Replace(end.Success ? text.Substring(0, end.Index) : text, @"\r?\n[ \t]+", " ");
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in block.Split('\n'))
            {
                int i = line.IndexOf(':');
                if (i > 0 && !d.ContainsKey(line.Substring(0, i).Trim())) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return d;
        }

        internal static string Decode(string s)
        {
            return Regex.Replace(Regex.Replace(s, @"\?=\s+=\?", "?==?"), @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m =>
            {
                try
                {
                    var t = m.Groups[3].Value;
                    byte[] b;
                    if (m.Groups[2].Value.ToUpperInvariant() == "B") b = Convert.FromBase64String(t);
                    else
                    {
                        var l = new List<byte>();
                        for (int i = 0; i < t.Length; i++)
                        {
                            if (t[i] == '=' && i + 2 < t.Length) { l.Add(Convert.ToByte(t.Substring(i + 1, 2), 16)); i += 2; }
                            else l.Add(t[i] == '_' ? (byte)32 : (byte)t[i]);
                        }
                        b = l.ToArray();
                    }
                    return Encoding.GetEncoding(m.Groups[1].Value.Split('*')[0]).GetString(b);
                }
                catch (Exception) { return m.Value; }
            });
        }

        internal static EmailAddress Address(string s)
        {
            var m = Regex.Match(s, @"^(.*?)<([^>]*)>");
            return m.Success ? new EmailAddress(m.Groups[1].Value.Trim().Trim('"'), m.Groups[2].Value.Trim()) : new EmailAddress(s.Trim());
        }

        internal static DateTime? Date(string s)
        {
            s = Regex.Replace(s, @"\(.*?\)", "").Trim();
            if (s.Contains(",")) s = s.Substring(s.IndexOf(',') + 1).Trim();
            s = Regex.Replace(s, @"\s(GMT|UT|UTC|Z)$", " +0000");
            s = Regex.Replace(s, @"([+-])(\d\d)(\d\d)$", "$1$2:$3");
            DateTimeOffset d;
            return DateTimeOffset.TryParseExact(s, new[] { "d MMM yyyy H:mm:ss zzz", "d MMM yyyy H:mm zzz" }, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out d) ? d.LocalDateTime : (DateTime?)null;
        }
    }
}

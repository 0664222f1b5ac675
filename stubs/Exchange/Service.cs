// Stands in for the EWS Managed API 2.2 service side (Microsoft.Exchange.WebServices.Data): ExchangeService,
// credentials, ids, views, search filters, property sets and the exceptions, working on the store on disk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ExchangeStub;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2013_SP1 }
    public enum ConnectingIdType { SmtpAddress }
    public enum ConflictResolutionMode { AlwaysOverwrite }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum WellKnownFolderName { Calendar, Contacts, Drafts, Inbox, Tasks, MsgFolderRoot }
    public enum MapiPropertyType { Integer }
    public enum DefaultExtendedPropertySet { PublicStrings }

    public class ServiceLocalException : Exception { public ServiceLocalException(string message) : base(message) { } }
    public class ServiceRemoteException : Exception { public ServiceRemoteException(string message, Exception innerException) : base(message, innerException) { } }
    public class ServiceRequestException : ServiceRemoteException { public ServiceRequestException(string message, Exception innerException) : base(message, innerException) { } }
    public class ServiceResponseException : ServiceRemoteException
    {
        internal ServiceResponseException(string message) : base(message, null) { }
    }

    public abstract class ExchangeCredentials { }

    public sealed class WebCredentials : ExchangeCredentials
    {
        internal readonly string User, Password;
        public WebCredentials(string username, string password) { User = username; Password = password; }
    }

    public sealed class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id) { Id = id; }
        public string Id { get; set; }
    }

    public sealed class Mailbox
    {
        public Mailbox(string smtpAddress) { Address = smtpAddress; }
        public string Address { get; set; }
        public static implicit operator Mailbox(string smtpAddress) { return new Mailbox(smtpAddress); }
    }

    public abstract class ServiceId
    {
        internal ServiceId(string uniqueId) { UniqueId = uniqueId; }
        public string UniqueId { get; internal set; }
    }

    public sealed class ItemId : ServiceId
    {
        public ItemId(string uniqueId) : base(uniqueId) { }
        public static implicit operator ItemId(string uniqueId) { return new ItemId(uniqueId); }
    }

    public sealed class FolderId : ServiceId
    {
        public FolderId(string uniqueId) : base(uniqueId) { }
        public FolderId(WellKnownFolderName folderName) : base(null) { FolderName = folderName; }
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox) : this(folderName) { Mailbox = mailbox; }
        public WellKnownFolderName? FolderName { get; private set; }
        public Mailbox Mailbox { get; private set; }
        public static implicit operator FolderId(string uniqueId) { return new FolderId(uniqueId); }
        public static implicit operator FolderId(WellKnownFolderName folderName) { return new FolderId(folderName); }
    }

    public abstract class PropertyDefinitionBase { internal abstract string Key { get; } }

    public sealed class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string name) { Name = name; }
        public string Name { get; private set; }
        internal override string Key { get { return Name; } }
    }

    public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, string name, MapiPropertyType mapiType) { PropertySet = propertySet; Name = name; }
        public DefaultExtendedPropertySet? PropertySet { get; private set; }
        public string Name { get; private set; }
        internal override string Key
        {
            get { return PropertySet.ToString() + ":" + Name; }
        }

        internal string Format(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal object Parse(string s)
        {
            return int.Parse(s, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ExtendedProperty
    {
        internal ExtendedProperty(ExtendedPropertyDefinition definition, object value) { PropertyDefinition = definition; Value = value; }
        public ExtendedPropertyDefinition PropertyDefinition { get; private set; }
        public object Value { get; internal set; }
    }

    public sealed class ExtendedPropertyCollection : Collection<ExtendedProperty> { internal ExtendedPropertyCollection() { } }

    public class ItemSchema
    {
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent");
    }

    public class ContactSchema : ItemSchema { }

    public class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition("DisplayName");
    }

    public sealed class PropertySet : IEnumerable<PropertyDefinitionBase>
    {
        public static readonly PropertySet IdOnly = new PropertySet(BasePropertySet.IdOnly);
        public static readonly PropertySet FirstClassProperties = new PropertySet(BasePropertySet.FirstClassProperties);
        readonly List<PropertyDefinitionBase> list = new List<PropertyDefinitionBase>();
        /// <summary>
        /// basePropertySet is not kept, so IdOnly and FirstClassProperties behave alike and Has
        /// sees only the additional properties, whereas EWS loads the first-class properties for
        /// one and only the id for the other.
        /// </summary>
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            list.AddRange(additionalProperties ?? new PropertyDefinitionBase[0]);
        }
        public IEnumerator<PropertyDefinitionBase> GetEnumerator() { return list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        internal bool Has(PropertyDefinitionBase p) { return list.Any(x => x.Key == p.Key); }
    }

    public abstract class PagedView
    {
        internal PagedView(int pageSize) { PageSize = pageSize; }
        public int PageSize { get; set; }
        public int Offset { get; set; }
        public PropertySet PropertySet { get; set; }
    }

    public sealed class ItemView : PagedView
    {
        public ItemView(int pageSize) : base(pageSize) { }
    }

    public sealed class FolderView : PagedView
    {
        public FolderView(int pageSize) : base(pageSize) { }
    }

    public sealed class FindItemsResults<TItem> : IEnumerable<TItem> where TItem : Item
    {
        internal FindItemsResults() { Items = new Collection<TItem>(); }
        public Collection<TItem> Items { get; private set; }
        public bool MoreAvailable { get; internal set; }
        public int TotalCount { get; internal set; }
        public IEnumerator<TItem> GetEnumerator() { return Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class FindFoldersResults : IEnumerable<Folder>
    {
        internal FindFoldersResults() { Folders = new Collection<Folder>(); }
        public Collection<Folder> Folders { get; private set; }
        public IEnumerator<Folder> GetEnumerator() { return Folders.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Restrictions on FindItems/FindFolders. As in the store's restrictions, a relational test on a
    /// property the object does not have is false.</summary>
    public abstract class SearchFilter
    {
        internal abstract bool Matches(ServiceObject o);

        public abstract class RelationalFilter : SearchFilter
        {
            readonly PropertyDefinitionBase property; readonly object value; readonly Func<int, bool> test;
            internal RelationalFilter(PropertyDefinitionBase property, object value, Func<int, bool> test) { this.property = property; this.value = value; this.test = test; }
            internal override bool Matches(ServiceObject o)
            {
                object a = o.Raw(property), b = value;
                if (a == null || b == null) return false;
                if (a is string || b is string)
                    return test(string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase));
                return test(((IComparable)a).CompareTo(Convert.ChangeType(b, a.GetType(), CultureInfo.InvariantCulture)));
            }
        }

        public sealed class IsEqualTo : RelationalFilter { public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value, c => c == 0) { } }
    }

    /// <summary>One EWS endpoint and login. Every call checks the credentials against the mailbox's stored
    /// password; with ImpersonatedUserId set it then works on that mailbox. Folders and items of other mailboxes
    /// on the same host are reached by their ids or by FolderId(WellKnownFolderName, Mailbox).</summary>
    public class ExchangeService
    {
        static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
        };

        public ExchangeService() { }
        public ExchangeService(ExchangeVersion requestedServerVersion) { }
        public ExchangeCredentials Credentials { get; set; }
        public Uri Url { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, ItemView view) { return FindItems(parentFolderId, null, view); }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ItemView view)
        {
            var f = Where(parentFolderId, Connect());
            var all = Directory.GetFiles(f.Dir, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(s => s, StringComparer.Ordinal)
                .Select(s => Fill(null, f, s, view.PropertySet, false)).Where(i => searchFilter == null || searchFilter.Matches(i)).ToList();
            var r = new FindItemsResults<Item>();
            r.TotalCount = all.Count;
            foreach (var i in all.Skip(view.Offset).Take(view.PageSize)) r.Items.Add(i);
            r.MoreAvailable = view.Offset + r.Items.Count < all.Count;
            return r;
        }

        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view) { return FindFolders(parentFolderId, null, view); }

        public FindFoldersResults FindFolders(FolderId parentFolderId, SearchFilter searchFilter, FolderView view)
        {
            var all = new List<Folder>();
            Walk(Where(parentFolderId, Connect()), all);
            all = all.Where(x => searchFilter == null || searchFilter.Matches(x)).ToList();
            var r = new FindFoldersResults();
            foreach (var x in all.Skip(view.Offset).Take(view.PageSize)) r.Folders.Add(x);
            return r;
        }

        // ---- the store behind the calls ----

        internal sealed class Loc { internal string Mailbox, Rel, Dir; }

        string Host
        {
            get
            {
                if (Url == null) throw new ServiceLocalException("The Url property on the ExchangeService object must be set.");
                return Url.Host.ToLowerInvariant();
            }
        }

        /// <summary>Checks the login on every request; returns the mailbox address the call works on.</summary>
        internal string Connect()
        {
            var host = Host;
            if (!Store.HostExists(host))
                throw new ServiceRequestException("The request failed. The remote name could not be resolved: '" + host + "'",
                    new WebException("The remote name could not be resolved: '" + host + "'", WebExceptionStatus.NameResolutionFailure));
            var c = Credentials as WebCredentials;
            var me = c == null ? null : Store.Login(host, c.User, c.Password);
            if (me == null)
                throw new ServiceRequestException("The request failed. The remote server returned an error: (401) Unauthorized.",
                    new WebException("The remote server returned an error: (401) Unauthorized.", WebExceptionStatus.ProtocolError));
            // Any login that passes may act as any mailbox on the host, whereas Exchange refuses
            // impersonation to an account without impersonation rights.
            if (ImpersonatedUserId == null) return me;
            return Store.Find(host, ImpersonatedUserId.Id) ?? throw new ServiceResponseException("The SMTP address has no mailbox associated with it.");
        }

        static string Enc(params string[] parts) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", parts))); }

        static string[] Dec(string id, string tag, int count)
        {
            string[] p = null;
            try { p = Encoding.UTF8.GetString(Convert.FromBase64String(id)).Split('\n'); } catch (FormatException) { }
            if (p == null || p.Length != count || p[0] != tag) throw new ServiceResponseException("Id is malformed.");
            return p;
        }

        static string WellKnownPath(WellKnownFolderName n)
        {
            switch (n)
            {
                case WellKnownFolderName.MsgFolderRoot: return "";
                default: return n.ToString();
            }
        }

        Loc Open(string mailbox, string rel)
        {
            if (!Store.Exists(Host, mailbox)) throw new ServiceResponseException("The SMTP address has no mailbox associated with it.");
            var mdir = Store.MailboxDir(Host, mailbox);
            Store.EnsureFolders(mdir);
            var dir = rel == "" ? mdir : Path.Combine(mdir, rel);
            if (!Directory.Exists(dir)) throw new ServiceResponseException("The specified folder could not be found in the store.");
            return new Loc { Mailbox = mailbox, Rel = rel, Dir = dir };
        }

        internal Loc Where(FolderId id, string me)
        {
            if (id.UniqueId != null) { var p = Dec(id.UniqueId, "F", 3); return Open(p[1], p[2]); }
            // No permission is checked for another mailbox's folder, whether it is named here by
            // Mailbox or by a folder id above, whereas Exchange requires folder permissions for
            // that access.
            var mb = id.Mailbox != null && id.Mailbox.Address != null ? id.Mailbox.Address.ToLowerInvariant() : me;
            return Open(mb, WellKnownPath(id.FolderName.Value));
        }

        static string Escape(string name)
        {
            var s = (name ?? "").Replace("%", "%25").Replace("/", "%2F").Replace("\\", "%5C");
            return s.StartsWith(".") ? "%2E" + s.Substring(1) : s;
        }

        Folder ReadFolder(Loc l)
        {
            var segs = l.Rel.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var f = new Folder(this) { DisplayName = l.Rel == "" ? "Top of Information Store" : Uri.UnescapeDataString(segs.Last()) };
            f.Id = new FolderId(Enc("F", l.Mailbox, l.Rel));
            return f;
        }

        static string[] SubDirs(string dir)
        {
            return Directory.GetDirectories(dir).Select(Path.GetFileName).Where(n => !n.StartsWith("."))
                .OrderBy(n => Uri.UnescapeDataString(n), StringComparer.OrdinalIgnoreCase).ToArray();
        }

        void Walk(Loc l, List<Folder> into)
        {
            foreach (var n in SubDirs(l.Dir))
            {
                var c = new Loc { Mailbox = l.Mailbox, Rel = l.Rel == "" ? n : l.Rel + "/" + n, Dir = Path.Combine(l.Dir, n) };
                into.Add(ReadFolder(c));
            }
        }

        internal Folder BindFolder(FolderId id) { return ReadFolder(Where(id, Connect())); }

        internal void SaveFolder(Folder folder, FolderId parent)
        {
            if (folder.Id != null) throw new InvalidOperationException("This operation can't be performed because this service object already has an ID. To update this service object, use the Update() method instead.");
            var p = Where(parent, Connect());
            var name = Escape(folder.DisplayName);
            var dir = Path.Combine(p.Dir, name);
            if (Directory.Exists(dir)) throw new ServiceResponseException("A folder with the specified name already exists.");
            Directory.CreateDirectory(dir);
            var f = ReadFolder(new Loc { Mailbox = p.Mailbox, Rel = p.Rel == "" ? name : p.Rel + "/" + name, Dir = dir });
            folder.Id = f.Id;
        }

        Loc ItemLoc(ItemId id, out string stem)
        {
            Connect();
            var p = Dec(id.UniqueId, "I", 4);
            var l = Open(p[1], p[2]);
            stem = p[3];
            if (!File.Exists(Path.Combine(l.Dir, stem + ".json")))
                throw new ServiceResponseException("The specified object was not found in the store.");
            return l;
        }

        internal Item BindItem(ItemId id, PropertySet set) { string stem; var l = ItemLoc(id, out stem); return Fill(null, l, stem, set, true); }

        internal void LoadItem(Item item, PropertySet set) { string stem; var l = ItemLoc(item.Id, out stem); Fill(item, l, stem, set, true); }

        /// <summary>Reads a stored item into the given object (or a new one of its kind).</summary>
        Item Fill(Item item, Loc l, string stem, PropertySet set, bool load)
        {
            var path = Path.Combine(l.Dir, stem);
            var o = JObject.Parse(File.ReadAllText(path + ".json"));
            if (item == null)
            {
                var kind = (string)o["Kind"];
                item = kind == "Appointment" ? new Appointment(this) : kind == "Task" ? new Task(this) : kind == "Contact" ? new Contact(this) : (Item)new EmailMessage(this);
            }
            // Every stored property is populated whatever the property set, so an IdOnly bind or a
            // FindItems result carries them all, whereas EWS returns only the properties
            // requested.
            using (var r = o.CreateReader()) JsonSerializer.Create(Json).Populate(r, item);
            item.Service = this;
            item.Id = new ItemId(Enc("I", l.Mailbox, l.Rel, stem));
            bool mime = load && set != null && set.Has(ItemSchema.MimeContent);
            if (item is EmailMessage) item.MimeContent = mime ? new MimeContent("UTF-8", File.ReadAllBytes(path + ".eml")) : null;
            else if (!mime) item.MimeContent = null;
            item.ShowExtended(set);
            return item;
        }

        void Write(Item item, Loc l, string stem)
        {
            var o = JObject.FromObject(item, JsonSerializer.Create(Json));
            o["Kind"] = item.GetType().Name;
            File.WriteAllText(Path.Combine(l.Dir, stem + ".json"), o.ToString());
        }

        internal void SaveItem(Item item, FolderId parent)
        {
            if (item.Id != null) throw new InvalidOperationException("This operation can't be performed because this service object already has an ID. To update this service object, use the Update() method instead.");
            var l = Where(parent ?? new FolderId(item.HomeFolder), Connect());
            var stem = DateTime.UtcNow.Ticks.ToString("x16") + Guid.NewGuid().ToString("N").Substring(0, 8);
            item.BeforeSave();
            if (item is EmailMessage) File.WriteAllBytes(Path.Combine(l.Dir, stem + ".eml"), item.MimeContent.Content);
            Write(item, l, stem);
            item.Service = this;
            item.Id = new ItemId(Enc("I", l.Mailbox, l.Rel, stem));
        }

        /// <summary>
        /// The whole object is written over the stored JSON, not only the changed properties as an
        /// EWS update sends them, and an EmailMessage's stored .eml file is left as it was.
        /// </summary>
        internal void UpdateItem(Item item) { string stem; var l = ItemLoc(item.Id, out stem); Write(item, l, stem); }
    }
}

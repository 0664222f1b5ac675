// Stands in for Windows PowerShell remoting to Exchange (System.Management.Automation, .Runspaces, .Remoting):
// a remote runspace (WSManConnectionInfo to https://<host>/PowerShell) or a local one that imported such a
// session runs New-Mailbox, Set-Mailbox and Get-GlobalAddressList on the store on disk; a local runspace also
// runs New-PSSession, Set-Variable and Import-PSSession. The admin credential is checked on every command.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using ExchangeStub;

namespace System.Management.Automation
{
    public sealed class PSCredential
    {
        /// <summary>
        /// Null or empty arguments are stored as given here, whereas the real PSCredential
        /// constructor rejects them with an exception.
        /// </summary>
        public PSCredential(string userName, SecureString password) { UserName = userName; Password = password; }
        public string UserName { get; private set; }
        public SecureString Password { get; private set; }
    }

    public class PSObject
    {
        public PSObject() { }
        public PSObject(object obj) { BaseObject = obj; }
        public object BaseObject { get; private set; }
    }

    public class AuthorizationManager { public AuthorizationManager(string shellId) { } }

    public class RuntimeException : Exception { public RuntimeException(string message) : base(message) { } }

    public class CommandNotFoundException : RuntimeException { public CommandNotFoundException(string message) : base(message) { } }

    public class ErrorRecord
    {
        internal ErrorRecord(Exception exception) { Exception = exception; }
        public Exception Exception { get; private set; }
        public override string ToString() { return Exception.Message; }
    }

    public class PSDataCollection<T> : Collection<T> { }

    public sealed class PSDataStreams
    {
        internal PSDataStreams() { Error = new PSDataCollection<ErrorRecord>(); }
        public PSDataCollection<ErrorRecord> Error { get; private set; }
    }

    public sealed class PSCommand
    {
        public PSCommand() { Commands = new CommandCollection(); }
        public CommandCollection Commands { get; private set; }
        public PSCommand AddCommand(string command) { Commands.Add(new Command(command)); return this; }
        public PSCommand AddScript(string script) { Commands.Add(new Command(script, true)); return this; }
        public PSCommand AddParameter(string parameterName, object value) { Commands.Last().Parameters.Add(parameterName, value); return this; }
        public void Clear() { Commands.Clear(); }
    }

    /// <summary>Errors of an invocation are added to Streams.Error and stay there across invocations.</summary>
    public sealed class PowerShell : IDisposable
    {
        PowerShell() { Commands = new PSCommand(); Streams = new PSDataStreams(); }
        public static PowerShell Create() { return new PowerShell(); }
        public Runspace Runspace { get; set; }
        public PSCommand Commands { get; set; }
        public PSDataStreams Streams { get; private set; }

        public Collection<PSObject> Invoke()
        {
            if (Runspace == null) { Runspace = RunspaceFactory.CreateRunspace(); Runspace.Open(); }
            var output = new Collection<PSObject>();
            // Each command in Commands runs on its own and all outputs land in one collection,
            // whereas in PowerShell the commands form one pipeline that feeds each one's output to
            // the next.
            Runspace.Run(Commands.Commands, output, Streams.Error);
            return output;
        }

        public void Dispose() { }
    }
}

namespace System.Management.Automation.Remoting
{
    public sealed class PSSessionOption { }

    public class PSRemotingTransportException : RuntimeException { public PSRemotingTransportException(string message) : base(message) { } }
}

namespace System.Management.Automation.Runspaces
{
    public enum AuthenticationMechanism { Basic }

    public abstract class RunspaceConnectionInfo { internal RunspaceConnectionInfo() { } }

    public sealed class WSManConnectionInfo : RunspaceConnectionInfo
    {
        /// <summary>
        /// shellUri is dropped, and AuthenticationMechanism starts as Basic, the only member here,
        /// whereas the real class keeps the shell URI and defaults to
        /// AuthenticationMechanism.Default.
        /// </summary>
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential) { ConnectionUri = uri; Credential = credential; }
        public Uri ConnectionUri { get; set; }
        public PSCredential Credential { get; set; }
        public AuthenticationMechanism AuthenticationMechanism { get; set; }
        public bool SkipRevocationCheck { get; set; }
    }

    public sealed class InitialSessionState
    {
        InitialSessionState() { }
        public static InitialSessionState CreateDefault() { return new InitialSessionState(); }
        public AuthorizationManager AuthorizationManager { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() { return new Runspace(null); }
        public static Runspace CreateRunspace(InitialSessionState initialSessionState) { return new Runspace(null); }
        public static Runspace CreateRunspace(RunspaceConnectionInfo connectionInfo) { return new Runspace((WSManConnectionInfo)connectionInfo); }
    }

    public sealed class Command
    {
        public Command(string command) : this(command, false) { }
        public Command(string command, bool isScript) { CommandText = command; IsScript = isScript; Parameters = new CommandParameterCollection(); }
        public string CommandText { get; private set; }
        public bool IsScript { get; private set; }
        public CommandParameterCollection Parameters { get; private set; }
    }

    public sealed class CommandParameter
    {
        public CommandParameter(string name, object value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    public sealed class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name, object value) { Add(new CommandParameter(name, value)); }
    }

    public sealed class CommandCollection : Collection<Command> { }

    public sealed class PipelineReader<T>
    {
        readonly Queue<T> queue;
        internal PipelineReader(Queue<T> queue) { this.queue = queue; }
        public int Count { get { return queue.Count; } }
        public T Read() { return queue.Count == 0 ? default(T) : queue.Dequeue(); }
    }

    public sealed class Pipeline : IDisposable
    {
        readonly Runspace runspace;
        readonly Queue<object> errors = new Queue<object>();
        internal Pipeline(Runspace runspace) { this.runspace = runspace; Commands = new CommandCollection(); Error = new PipelineReader<object>(errors); }
        public CommandCollection Commands { get; private set; }
        /// <summary>The ErrorRecords of the commands' non-terminating errors.</summary>
        public PipelineReader<object> Error { get; private set; }

        /// <summary>
        /// The real Pipeline can be invoked only once, but this one can be invoked again, and each
        /// run appends its errors to the same Error queue.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            var output = new Collection<PSObject>();
            var errs = new List<ErrorRecord>();
            try { runspace.Run(Commands, output, errs); }
            finally { foreach (var e in errs) errors.Enqueue(e); }
            return output;
        }

        public void Dispose() { }
    }

    public sealed class Runspace : IDisposable
    {
        sealed class Session { internal string Host, User, Password; }

        readonly WSManConnectionInfo remote;
        readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        Session session;
        bool opened;

        internal Runspace(WSManConnectionInfo remote) { this.remote = remote; }

        public void Open()
        {
            if (remote != null) session = Connect(remote.ConnectionUri, remote.Credential);
            opened = true;
        }

        public Pipeline CreatePipeline() { return new Pipeline(this); }

        public void Dispose() { opened = false; }

        static Session Connect(Uri uri, PSCredential credential)
        {
            var host = uri.Host.ToLowerInvariant();
            var prefix = "Connecting to remote server " + host + " failed with the following error message : ";
            if (!Store.HostExists(host))
                throw new PSRemotingTransportException(prefix + "The WinRM client cannot process the request because the server name cannot be resolved. For more information, see the about_Remote_Troubleshooting Help topic.");
            var s = new Session { Host = host, User = credential == null ? null : credential.UserName, Password = credential == null ? null : Store.Read(credential.Password) };
            if (Store.Login(host, s.User, s.Password) == null)
                throw new PSRemotingTransportException(prefix + "Access is denied. For more information, see the about_Remote_Troubleshooting Help topic.");
            return s;
        }

        static Command Parse(string script, Dictionary<string, object> variables)
        {
            // Unlike the PowerShell parser, this splits on whitespace and reads only one command.
            // Quotes are trimmed but don't join words, positional arguments are skipped, and
            // "Set-Mailbox -Identity $u -Password 'a b'" gives Identity from variable u and
            // Password "a".
            var t = script.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var c = new Command(t[0]);
            for (int i = 1; i < t.Length; i++)
            {
                if (!t[i].StartsWith("-")) continue;
                var name = t[i].Substring(1);
                object value = true;
                if (i + 1 < t.Length && !t[i + 1].StartsWith("-"))
                {
                    var v = t[++i];
                    object x;
                    value = v.StartsWith("$") ? (variables.TryGetValue(v.Substring(1), out x) ? x : null) : v.Trim('\'', '"');
                }
                c.Parameters.Add(name, value);
            }
            return c;
        }

        internal void Run(IEnumerable<Command> commands, Collection<PSObject> output, ICollection<ErrorRecord> errors)
        {
            if (!opened) throw new InvalidOperationException("Cannot perform operation because the runspace is not in the 'Opened' state.");
            foreach (var command in commands.ToList())
            {
                var c = command.IsScript ? Parse(command.CommandText, variables) : command;
                var p = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var x in c.Parameters) p[x.Name] = x.Value;
                var name = c.CommandText.ToLowerInvariant();
                if (remote == null && name == "new-pssession")
                {
                    object uri, cred;
                    p.TryGetValue("ConnectionUri", out uri);
                    p.TryGetValue("Credential", out cred);
                    // Only ConnectionUri and Credential are read, whereas real New-PSSession
                    // applies other parameters such as ConfigurationName and Authentication.
                    try { output.Add(new PSObject(Connect(uri as Uri ?? new Uri(Convert.ToString(uri)), cred as PSCredential))); }
                    catch (Exception e) { errors.Add(new ErrorRecord(e)); }
                }
                else if (remote == null && name == "set-variable")
                    variables[Convert.ToString(Get(p, "Name"))] = Get(p, "Value");
                else if (remote == null && name == "import-pssession")
                {
                    var s = Get(p, "Session") is PSObject o ? o.BaseObject as Session : null;
                    if (s == null) errors.Add(new ErrorRecord(new RuntimeException("Cannot validate argument on parameter 'Session'. The argument is null. Provide a valid value for the argument, and then try running the command again.")));
                    else session = s;
                }
                else if (session != null && (name == "new-mailbox" || name == "set-mailbox" || name == "get-globaladdresslist"))
                    Exchange(name, p, output, errors);
                else
                    throw new CommandNotFoundException("The term '" + c.CommandText + "' is not recognized as the name of a cmdlet, function, script file, or operable program. Check the spelling of the name, or if a path was included, verify that the path is correct and try again.");
            }
        }

        static object Get(Dictionary<string, object> p, string name) { object v; return p.TryGetValue(name, out v) ? v : null; }

        static string Text(object v) { return v is SecureString s ? Store.Read(s) : v is PSObject o ? Convert.ToString(o.BaseObject) : v as string; }

        void Exchange(string name, Dictionary<string, object> p, Collection<PSObject> output, ICollection<ErrorRecord> errors)
        {
            var host = session.Host;
            if (Store.Login(host, session.User, session.Password) == null)
                throw new PSRemotingTransportException("Connecting to remote server " + host + " failed with the following error message : Access is denied. For more information, see the about_Remote_Troubleshooting Help topic.");
            if (name == "get-globaladdresslist")
            {
                foreach (var a in Store.Mailboxes(host)) output.Add(new PSObject(a));
                return;
            }
            if (name == "new-mailbox")
            {
                var address = (Text(Get(p, "PrimarySmtpAddress")) ?? Text(Get(p, "UserPrincipalName")) ?? Text(Get(p, "Name")) ?? "").Trim().ToLowerInvariant();
                var password = Text(Get(p, "Password"));
                if (!address.Contains("@") || string.IsNullOrEmpty(password))
                    errors.Add(new ErrorRecord(new RuntimeException("New-Mailbox needs PrimarySmtpAddress (or UserPrincipalName) and Password.")));
                else if (Store.Exists(host, address))
                    errors.Add(new ErrorRecord(new RuntimeException("The proxy address \"SMTP:" + address + "\" is already being used by the proxy addresses or LegacyExchangeDN. Please choose another proxy address.")));
                else
                {
                    Store.SetPassword(host, address, password);
                    output.Add(new PSObject(address));
                }
                return;
            }
            var identity = Text(Get(p, "Identity"));
            var mailbox = Store.Find(host, identity);
            var newPassword = Text(Get(p, "Password") ?? Get(p, "NewPassword"));
            if (mailbox == null)
                errors.Add(new ErrorRecord(new RuntimeException("The operation couldn't be performed because object '" + identity + "' couldn't be found on '" + host + "'.")));
            else if (p.ContainsKey("OldPassword") && !Store.CheckPassword(host, mailbox, Text(p["OldPassword"])))
                errors.Add(new ErrorRecord(new RuntimeException("The password couldn't be changed for '" + identity + "': the old password is incorrect.")));
            else if (newPassword != null)
                Store.SetPassword(host, mailbox, newPassword);
        }
    }
}

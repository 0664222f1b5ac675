namespace Migrator3.Classes
{
    /// <summary>
    /// A domain's OAuth sign-in settings for its source or target server.
    /// </summary>
    public class OAuth
    {
        public int DomainId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string DiscoveryDocumentUri { get; set; }
        public string AdditionalScopes { get; set; }
        public string Server { get; set; }
        public int? ServerPort { get; set; }
        public string ServerPortType { get; set; }
    }
}

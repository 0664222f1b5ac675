using System;

namespace Migrator.Tests
{
    public partial class WebApp
    {
        /// <summary>The OAuthProvider stand-in's port, put in the environment before the constructor runs servers.sh,
        /// which then starts the provider and lets dovecot take XOAUTH2 through its introspection.</summary>
        public readonly int OAuthPort = Export("OAUTH_PORT", FreePort());

        private static int Export(string name, int value)
        {
            Environment.SetEnvironmentVariable(name, value.ToString());
            return value;
        }
    }
}

using System;
using System.Data.SQLite;
using System.Net;
using System.Net.Http;
using Migrator3.Helpers;

namespace Migrator.Tests
{
    public partial class WebApp
    {
        /// <summary>A browser logged in as the given admin that does not follow redirects, to see where the app sends it.</summary>
        public HttpClient LoggedIn(string userName, string password)
        {
            var browser = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(Url) };
            Post(browser, "/Home/Login", "UserName", userName, "UserPassword", password);
            return browser;
        }

        /// <summary>Where the app sends the browser for a GET of path (the redirect's target), or null when it answers with a page.</summary>
        public static string RedirectOf(HttpClient browser, string path)
        {
            return browser.GetAsync(path).Result.Headers.Location?.OriginalString;
        }

        /// <summary>Runs one SQL statement with parameters (name, value, ...) on the app's database, for a state the pages cannot make.</summary>
        public static void Sql(string sql, params object[] parameters)
        {
            using (var conn = new SQLiteConnection(new AppSetting().GetConnectionString()))
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                for (var i = 0; i < parameters.Length; i += 2) cmd.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}

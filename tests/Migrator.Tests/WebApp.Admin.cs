using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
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

        /// <summary>The anti-forgery token of the page at path, which its scripts post.</summary>
        public static string Token(HttpClient browser, string path)
        {
            return Regex.Match(Get(browser, path), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        }

        /// <summary>Posts the domain configuration page's whole form, as its buttons and scripts do, with some fields changed.</summary>
        public static string PostConfiguration(HttpClient browser, string path, int id, params string[] changes)
        {
            var form = Regex.Match(Get(browser, "/Domain/EditDomainConfig/" + id), "<form[^>]*id=\"config\".*?</form>", RegexOptions.Singleline).Value;
            var fields = new List<string>();
            foreach (Match m in Regex.Matches(form, "<input([^>]*)>|<select name=\"([^\"]*)\">(.*?)</select>|<textarea name=\"([^\"]*)\">(.*?)</textarea>", RegexOptions.Singleline))
            {
                var input = m.Groups[1].Value;
                if (m.Groups[1].Success && input.Contains("type=\"checkbox\"") && !input.Contains("checked")) continue;
                var options = Regex.Matches(m.Groups[3].Value, "<option value=\"([^\"]*)\" ?(selected)?").Cast<Match>().ToList();
                fields.Add(m.Groups[1].Success ? Regex.Match(input, "name=\"([^\"]*)\"").Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Value);
                fields.Add(WebUtility.HtmlDecode(m.Groups[1].Success ? Regex.Match(input, "value=\"([^\"]*)\"").Groups[1].Value
                    : m.Groups[2].Success ? (options.FirstOrDefault(o => o.Groups[2].Success) ?? options[0]).Groups[1].Value : m.Groups[5].Value));
            }
            for (var i = 0; i < changes.Length; i += 2)
            {
                var at = Enumerable.Range(0, fields.Count / 2).Where(f => fields[2 * f] == changes[i]).Select(f => 2 * f + 1).DefaultIfEmpty(-1).First();
                if (at < 0) fields.AddRange(new[] { changes[i], changes[i + 1] });
                else fields[at] = changes[i + 1];
            }
            return Post(browser, path, fields.ToArray());
        }

        /// <summary>Runs SQL with the values @0, @1, ... on the app's database, to read what is stored or for a state
        /// the pages cannot make; returns the rows, columns joined by "|".</summary>
        public static List<string> Sql(string sql, params object[] values)
        {
            using (var conn = new SQLiteConnection(new AppSetting().GetConnectionString()))
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                for (var i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@" + i, values[i]);
                conn.Open();
                var rows = new List<string>();
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(f => r[f].ToString())));
                return rows;
            }
        }
    }
}

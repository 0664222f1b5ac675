/*
 * Looks up a message text by key in the XML file ~/Content/Msgs/Msgs.xml. Each of the three
 * methods resolves that path through the current HTTP context, loads the whole file, and returns
 * the inner text of the first msg element whose key attribute matches. They share no state, so
 * every call reads the file from disk again.
 */
using System.Linq;
using System.Web;
using System.Xml;

namespace Migrator3.BusinessLayer
{
    public class MessagesBussinessLayer
    {
        #region [ -- GET ERROR MESSAGE -- ]

        /// <summary>
        /// get error messages
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetErrorMessage(string key)
        {
            // MapPath goes through HttpContext.Current, so this only works while an HTTP request
            // is being handled; outside a request there is no context to resolve the path.
            var path = HttpContext.Current.Server.MapPath("~/Content/Msgs/Msgs.xml");
            var doc = new XmlDocument();
            doc.Load(path);
            // The //msg path matches msg elements at any depth. The key comparison is exact and
            // case-sensitive, and if keys repeat, the first match in document order wins.
            var node = doc.SelectNodes("//msg").Cast<XmlNode>().FirstOrDefault(n => n.Attributes != null && n.Attributes["key"] != null && n.Attributes["key"].Value == key);
            // A key with no match gives an empty string, not null, so callers can show the result
            // directly.
            return node != null ? node.InnerText : "";
        }

        #endregion

        #region [ -- GET SUCCESS MESSAGE -- ]

        /// <summary>
        /// -- get success messages --
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetSuccessMessage(string key)
        {
            var path = HttpContext.Current.Server.MapPath("~/Content/Msgs/Msgs.xml");
            var doc = new XmlDocument();
            doc.Load(path);
            // This uses the same file and the same lookup as GetErrorMessage, so a key returns the
            // same text whichever of the three methods is called.
            var node = doc.SelectNodes("//msg").Cast<XmlNode>().FirstOrDefault(n => n.Attributes != null && n.Attributes["key"] != null && n.Attributes["key"].Value == key);
            return node != null ? node.InnerText : "";
        }

        #endregion

        #region [ -- GET WARNING MESSAGES -- ]

        /// <summary>
        /// -- get warning messages --
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetWarningMessage(string key)
        {
            var path = HttpContext.Current.Server.MapPath("~/Content/Msgs/Msgs.xml");
            var doc = new XmlDocument();
            doc.Load(path);
            var node = doc.SelectNodes("//msg").Cast<XmlNode>().FirstOrDefault(n => n.Attributes != null && n.Attributes["key"] != null && n.Attributes["key"].Value == key);
            return node != null ? node.InnerText : "";
        }

        #endregion
    }
}

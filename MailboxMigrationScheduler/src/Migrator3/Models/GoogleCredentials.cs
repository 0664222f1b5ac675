/*
 * Holds plain string settings for three client registrations: an unprefixed set, a GoogleCalendar
 * set and a GoogleTask set, each with a client id, a secret and a redirect URI. The class has no
 * logic, and no property has an initializer, so any field that is never set reads as null.
 */
namespace Migrator3.Models
{
    /// <summary>
    /// Each credential carries its value, a *Name key and a *DN display text, kept apart so forms
    /// can bind and label each field.
    /// </summary>
    public class GoogleCredentials
    {
        public string GoogleClientIdName { get; set; }
        public string GoogleClientId { get; set; }
        public string GoogleClientSecretName { get; set; }
        public string GoogleClientSecret { get; set; }
        /// <summary>
        /// Only the unprefixed group has a base URI; the calendar and task groups have none.
        /// </summary>
        public string BaseUriName { get; set; }
        public string BaseUri { get; set; }
        public string RedirectUriName { get; set; }
        public string RedirectUri { get; set; }
        /// <summary>
        /// AppName has no matching DN property. ApplicationName has ApplicationNameDN but no *Name
        /// key, so it breaks the triple pattern the other fields follow.
        /// </summary>
        public string AppName { get; set; }
        public string ApplicationName { get; set; }
        public string GoogleClientIdDN { get; set; }
        public string GoogleClientSecretDN { get; set; }
        public string BaseUriDN { get; set; }
        public string RedirectUriDN { get; set; }
        public string ApplicationNameDN { get; set; }
        /// <summary>
        /// The calendar group lists each value first, then its Name key, then its DN text.
        /// </summary>
        public string GoogleCalendarClientId { get; set; }
        public string GoogleCalendarClientIdName { get; set; }
        public string GoogleCalendarClientIdDN { get; set; }
        public string GoogleCalendarClientSecret { get; set; }
        public string GoogleCalendarClientSecretName { get; set; }
        public string GoogleCalendarClientSecretDN { get; set; }
        public string GoogleCalendarRedirectUri { get; set; }
        public string GoogleCalendarRedirectUriName { get; set; }
        public string GoogleCalendarRedirectUriDN { get; set; }
        /// <summary>
        /// The task group mirrors the calendar group's three credentials, with no base URI of its
        /// own.
        /// </summary>
        public string GoogleTaskClientId { get; set; }
        public string GoogleTaskClientIdName { get; set; }
        public string GoogleTaskClientIdDN { get; set; }
        public string GoogleTaskClientSecret { get; set; }
        public string GoogleTaskClientSecretName { get; set; }
        public string GoogleTaskClientSecretDN { get; set; }
        public string GoogleTaskRedirectUri { get; set; }
        public string GoogleTaskRedirectUriName { get; set; }
        public string GoogleTaskRedirectUriDN { get; set; }
    }
}

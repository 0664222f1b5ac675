/*
 * Copies the signed-in Google user's contacts into the target Exchange mailbox. MigrateContacts
 * gets the connections from the People API through FetchDataFromApi, takes one value per field
 * from each person, makes one more request per person through FetchPhoneNumber for the phone, and
 * saves the result as an EWS Contact. A failure on one contact is swallowed and the loop goes on;
 * the method returns false only when the list request or its parsing fails. Every request sends
 * the access token as a Bearer header.
 */
using Google.Apis.Auth.OAuth2;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Contact = Microsoft.Exchange.WebServices.Data.Contact;
using ContactSchema = Microsoft.Exchange.WebServices.Data.ContactSchema;

namespace Migrattion_Scheduler.Helper
{
    internal class GooglContactsMigrator
    {
        //Migrate Contacts
        public bool MigrateContacts(string accessToken, string refreshToken, ExchangeService targetService)
        {
            try
            {
                // One request returns at most 2000 connections with only the listed person fields;
                // phone numbers are not among them and are fetched separately.
                string apiUrl = "https://people.googleapis.com/v1/people/me/connections?personFields=names,emailAddresses,organizations,occupations,nicknames,birthdays&pageSize=2000";

                string json = FetchDataFromApi(apiUrl, accessToken);

                JObject data = JObject.Parse(json);

                var items = data["connections"];

                foreach (var item in items)
                {
                    try
                    {
                        // Every field starts as an empty string and keeps it when the person lacks
                        // that data.
                        DateTime? bday = null;
                        string name = "";
                        string Ph = "";
                        string Ems = "";
                        string Comp = "";
                        string Dept = "";
                        string Des = "";
                        string Nick = "";
                        string Dob = "";

                        //Creatin Contact
                        Contact newitem = new Contact(targetService);

                        //Getting Name
                        var names = item["names"]?.FirstOrDefault();
                        // Only the first name and the first email address of a person are used.
                        if (names != null)
                            name = names["displayName"]?.ToString();

                        //Getting Emails
                        var emails = item["emailAddresses"]?.FirstOrDefault();
                        if (emails != null)
                            Ems = emails["value"]?.ToString();

                        //Getting Company Details
                        var companies = item["organizations"];
                        // With several organizations the loop leaves the last one's name and
                        // department; occupations and nicknames below work the same way.
                        if (companies != null && companies.HasValues)
                        {
                            foreach (var company in companies)
                            {
                                Comp = company["name"]?.ToString();
                                Dept = company["department"]?.ToString();
                            }
                        }

                        //Getting Position
                        var jobTitle = item["occupations"];
                        if (jobTitle != null && jobTitle.HasValues)
                        {
                            foreach (var jobt in jobTitle)
                            {
                                Des = jobt["value"]?.ToString();
                            }
                        }

                        //Getting NickName
                        var nickname = item["nicknames"];
                        if (nickname != null && nickname.HasValues)
                        {
                            foreach (var nick in nickname)
                            {
                                Nick = nick["value"]?.ToString();
                            }
                        }

                        //Getting BirthDay
                        var birthday = item["birthdays"];
                        if (birthday != null && birthday.HasValues)
                        {
                            foreach (var birthda in birthday)
                            {
                                // Joins year-month-day without zero padding, e.g. month 4 and day
                                // 7 of year Y give "Y-4-7"; a birthday stored without a year gives
                                // "-4-7", which fails to parse below.
                                Dob = birthda["date"]?["year"] + "-" + birthda["date"]?["month"] + "-" + birthda["date"]?["day"];
                            }
                        }

                        //Getting PhoneNumber
                        var ResourceName = item["resourceName"]?.Value<string>();
                        if (!string.IsNullOrEmpty(ResourceName))
                        {
                            // One extra People API request per contact that has a resourceName.
                            Ph = FetchPhoneNumber(ResourceName, accessToken);
                        }

                        //Giving Values
                        try
                        {
                            // Each property is set inside its own try, so one rejected value does
                            // not stop the others; an empty Ph is still written as the mobile
                            // number.
                            newitem.GivenName = name;
                        }
                        catch
                        {
                        }

                        try
                        {
                            newitem.PhoneNumbers[PhoneNumberKey.MobilePhone] = Ph;
                        }
                        catch
                        {
                        }

                        // The email is set only when non-blank and outside any inner try, so an
                        // error here skips this whole contact.
                        if (!string.IsNullOrWhiteSpace(Ems))
                        {
                            newitem.EmailAddresses[EmailAddressKey.EmailAddress1] = Ems;
                        }

                        try
                        {
                            newitem.CompanyName = Comp;
                        }
                        catch
                        {
                        }

                        try
                        {
                            newitem.Department = Dept;
                        }
                        catch
                        {
                        }

                        try
                        {
                            newitem.JobTitle = Des;
                        }
                        catch
                        {
                        }

                        try
                        {
                            newitem.NickName = Nick;
                        }
                        catch
                        {
                        }

                        try
                        {
                            // An empty or unparseable Dob throws here, bday stays null, and
                            // Birthday is then set to null.
                            bday = Convert.ToDateTime(Dob);
                        }
                        catch { }

                        try
                        {
                            // The parsed date has a time of 00:00; five hours are added before
                            // storing, so 00:00 becomes 05:00 on the same day.
                            newitem.Birthday = bday?.AddHours(5);
                        }
                        catch { }
                        // Save with no folder creates the contact in the default Contacts folder
                        // of the mailbox targetService is bound to; a failure here loses only this
                        // contact.
                        newitem.Save();
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        //Fetching Phone Numbers
        public string FetchPhoneNumber(string resourceName, string accessToken)
        {
            // Asks for only the phoneNumbers of one person, e.g. resourceName "people/c123" gives
            // .../v1/people/c123?personFields=phoneNumbers. Only the first entry is examined: its
            // value is returned, or an empty string if it has none. A response without
            // phoneNumbers, or any request error, also gives an empty string.
            string Numb = "";

            try
            {
                string apiUrl = "https://people.googleapis.com/v1/" + resourceName + "?personFields=phoneNumbers";
                string json = FetchDataFromApi(apiUrl, accessToken);
                JObject data = JObject.Parse(json);
                var items = data["phoneNumbers"];
                foreach (var item in items)
                {
                    var phone = item["value"]?.Value<string>();
                    if (!string.IsNullOrEmpty(phone))
                    {
                        Numb = phone;
                        return Numb;
                    }
                    return Numb;
                }
                return Numb;
            }
            catch { return Numb; }
        }

        //Fetching Data From Api Call
        public string FetchDataFromApi(string apiUrl, string accessToken)
        {
            // Sends one authenticated GET and returns the body as text, blocking on .Result; a new
            // HttpClient is created and disposed on each call. Network failures come out as
            // AggregateException and error statuses as HttpRequestException, and both callers here
            // catch them.
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                // Make a GET request to the People API
                HttpResponseMessage response = httpClient.GetAsync(apiUrl).Result;
                // An expired token or an API error throws here instead of its body being read as data.
                response.EnsureSuccessStatusCode();

                // Read the response content
                string responseContent = response.Content.ReadAsStringAsync().Result;
                return responseContent;
            }
        }
    }
}

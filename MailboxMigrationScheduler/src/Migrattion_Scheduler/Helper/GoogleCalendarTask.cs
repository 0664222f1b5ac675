/*
 * Copies the Google user's primary calendar events and tasks into a target Exchange mailbox
 * through EWS. MigrateCalendar and MigrateTasks take an access token that has already been
 * obtained and attach it to each Google request through OauthToken, so their Google service
 * objects are built without credentials. Each item is saved on its own; a failing item is
 * swallowed and the rest continue. The private helpers instead build authorized services from a
 * UserCredential obtained through Google's installed-application flow with a file token cache.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Tasks.v1;
using Google.Apis.Util.Store;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Mail;
using System.Threading;
using ExchangeService = Microsoft.Exchange.WebServices.Data.ExchangeService;

namespace Migrattion_Scheduler.Helper
{
    internal class GoogleCalendarTask
    {
        /// <summary>
        /// Calendar and tasks scopes requested by the credential helpers; ApplicationName names the
        /// client in services built by GetCalService and GetTaskService.
        /// </summary>
        public static string[] CalendarScope = { CalendarService.Scope.Calendar };
        public static string[] TaskScopes = { TasksService.Scope.Tasks };
        public static string ApplicationName = "Mail Data Migrator";

        //Calendar Migration
        public bool MigrateCalendar(ExchangeService targetService, string accessToken)
        {
            // Reads one page of up to 2500 events from the "primary" calendar and creates one
            // Appointment per event. It returns true whether or not any event was found or saved,
            // and false only when the list request fails.
            try
            {
                var request = new CalendarService().Events.List("primary");
                request.OauthToken = accessToken;
                request.ShowDeleted = false;
                // SingleEvents expands recurring events into separate instances, which the API
                // requires when ordering by start time; each instance becomes its own appointment.
                request.SingleEvents = true;
                request.MaxResults = 2500;
                request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
                Events events = request.Execute();
                if (events.Items != null && events.Items.Count > 0)
                {
                    foreach (var eventItem in events.Items)
                    {
                        try
                        {
                            Appointment appointment = new Appointment(targetService);

                            try
                            {
                                appointment.Subject = eventItem.Summary;
                            }
                            catch
                            {
                            }
                            // All-day events carry a date string in Date and timed events carry
                            // DateTime; Date is applied first and DateTime after it, so a timed
                            // value wins if both are present.
                            if (!string.IsNullOrEmpty(eventItem.Start.Date))
                            {
                                try
                                {
                                    appointment.Start = Convert.ToDateTime(eventItem.Start.Date);
                                }
                                catch
                                {
                                }
                            }
                            if (!string.IsNullOrEmpty(eventItem.End.Date))
                            {
                                try
                                {
                                    appointment.End = Convert.ToDateTime(eventItem.End.Date);
                                }
                                catch
                                {
                                }
                            }
                            // A DateTime without a value prints as an empty string, so all-day
                            // events skip this block and keep the Date set above.
                            if (!string.IsNullOrEmpty(eventItem.Start.DateTime.ToString()))
                            {
                                try
                                {
                                    appointment.Start = Convert.ToDateTime(eventItem.Start.DateTime);
                                }
                                catch
                                {
                                }
                            }
                            if (!string.IsNullOrEmpty(eventItem.End.DateTime.ToString()))
                            {
                                try
                                {
                                    appointment.End = Convert.ToDateTime(eventItem.End.DateTime);
                                }
                                catch
                                {
                                }
                            }

                            if (!string.IsNullOrEmpty(eventItem.Description))
                            {
                                try
                                {
                                    appointment.Body = eventItem.Description;
                                }
                                catch
                                {
                                }
                            }
                            if (!string.IsNullOrEmpty(eventItem.Location))
                            {
                                try
                                {
                                    appointment.Location = eventItem.Location;
                                }
                                catch
                                {
                                }
                            }
                            // Only the first override's minute count is copied; events without
                            // overrides get no reminder value from here.
                            if (eventItem.Reminders.Overrides != null)
                            {
                                try
                                {
                                    appointment.ReminderMinutesBeforeStart = Convert.ToInt32(eventItem.Reminders.Overrides[0].Minutes);
                                }
                                catch
                                {
                                }
                            }
                            // Save with no folder creates the appointment in the default Calendar
                            // folder of the mailbox targetService is bound to; an error here drops
                            // only this event.
                            appointment.Save();
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    return true;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Walks the Google account's task lists and creates one EWS Task per Google task in the
        /// default Tasks folder of the target mailbox. A failing task is skipped, but an error
        /// while listing the lists or one list's tasks ends the method with false, and tasks
        /// already saved stay in place.
        /// </summary>
        public bool MigrateTasks(ExchangeService targetService, string accessToken)
        {
            try
            {
                TasksService ts = new TasksService();
                var listRequest = ts.Tasklists.List();
                listRequest.OauthToken = accessToken;
                // Only this single response is read; no further pages are requested.
                listRequest.MaxResults = int.MaxValue;
                IList<Google.Apis.Tasks.v1.Data.TaskList> lists = listRequest.Execute().Items;
                if (lists != null && lists.Count > 0)
                {
                    foreach (var list in lists)
                    {
                        var listItemsRequest = ts.Tasks.List(list.Id);
                        listItemsRequest.OauthToken = accessToken;
                        // Execute runs outside the per-task try, so a failure here gives up all
                        // remaining lists.
                        foreach (var task in listItemsRequest.Execute().Items)
                        {
                            try
                            {
                                Microsoft.Exchange.WebServices.Data.Task tsk = new Microsoft.Exchange.WebServices.Data.Task(targetService);

                                if (!string.IsNullOrEmpty(task.Title))
                                {
                                    try
                                    {
                                        tsk.Subject = task.Title;
                                    }
                                    catch
                                    {
                                    }
                                }

                                if (!string.IsNullOrEmpty(task.Notes))
                                {
                                    try
                                    {
                                        tsk.Body = task.Notes;
                                    }
                                    catch
                                    {
                                    }
                                }

                                // Due arrives as an RFC 3339 timestamp string; if
                                // Convert.ToDateTime cannot parse it, DueDate stays unset.
                                if (!string.IsNullOrEmpty(task.Due))
                                {
                                    try
                                    {
                                        tsk.DueDate = Convert.ToDateTime(task.Due);
                                    }
                                    catch
                                    {
                                    }
                                }

                                tsk.Save();
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                    return true;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a Calendar client whose requests are authorized by the given credential rather
        /// than by a per-request token.
        /// </summary>
        private CalendarService GetCalService(UserCredential credential)
            => new CalendarService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = ApplicationName
            });

        /// <summary>
        /// Builds a Tasks client authorized by the given credential, in the same way as
        /// GetCalService.
        /// </summary>
        private TasksService GetTaskService(UserCredential credential)
            => new TasksService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = ApplicationName
            });

        /// <summary>
        /// Runs Google's installed-application authorization for the calendar scope and blocks on
        /// .Result until it finishes. Tokens are cached under the key "user" in a FileDataStore at
        /// dataStorePath, and the true argument marks that path as a full path.
        /// </summary>
        private UserCredential GetCalCredential(string dataStorePath, string ClientId, string ClientSecret)
        {
            var credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                new ClientSecrets
                {
                    ClientId = ClientId,
                    ClientSecret = ClientSecret
                },
                CalendarScope, "user",
                CancellationToken.None,
                new FileDataStore(dataStorePath, true)).Result;
            return credential;
        }

        /// <summary>
        /// The same flow as GetCalCredential, asking for the tasks scope instead.
        /// </summary>
        private UserCredential GetTaskCredential(string dataStorePath, string ClientId, string ClientSecret)
        {
            var credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                new ClientSecrets
                {
                    ClientId = ClientId,
                    ClientSecret = ClientSecret
                },
                TaskScopes, "user",
                CancellationToken.None,
                new FileDataStore(dataStorePath, true)).Result;
            return credential;
        }
    }
}

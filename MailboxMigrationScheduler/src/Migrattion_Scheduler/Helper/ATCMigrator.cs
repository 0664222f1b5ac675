/*
 * Copies calendar appointments, tasks and contacts from one Exchange mailbox to another through
 * the EWS Managed API, with one method for each kind of folder. Each method pages through the
 * source folder with FindItems in pages of up to 1000 items and skips items of the wrong type. It
 * loads each kept item, creates a new item of the same type bound to the target service, copies
 * properties onto it one at a time, and saves it into the matching well-known folder of the target
 * mailbox. Each property copy has its own empty catch, so a property that cannot be read or set is
 * left off the copy and the item is still saved. Errors from FindItems, Load or Save are not
 * caught and end the running method, and items already saved stay in place. The three methods
 * share no state and can be called in any order.
 */
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Threading.Tasks;

namespace Migrattion_Scheduler.Helper
{
    /// <summary>
    /// Has no fields, so one instance can run any of its methods with any pair of services, and no
    /// call changes state that another call reads.
    /// </summary>
    class ATCMigrator
    {
        /// <summary>
        /// Copies every Appointment in the Calendar of sourceAddress into the Calendar of
        /// targetAddress. sourceService must be able to read the source calendar and targetService
        /// must be able to write to the target one. The method does not look for existing items in
        /// the target, so running it twice saves a second copy of each appointment.
        /// </summary>
        public void ExchangeCalendar(ExchangeService sourceService, ExchangeService targetService, string sourceAddress, string targetAddress) 
        {
            // The page size is 1000 and the offset starts at 0, then moves forward after each
            // page. A calendar of 2500 items is read at offsets 0, 1000 and 2000, and the last
            // page holds 500 items and reports MoreAvailable as false.
            ItemView view = new ItemView(1000);
            // Names the Calendar folder of the sourceAddress mailbox, so the search runs against
            // that mailbox and not necessarily the one the service signs in as. The string
            // converts implicitly to a Mailbox here.
            FolderId sourceFolder = new FolderId(WellKnownFolderName.Calendar, sourceAddress);
            // Declared outside the loop because the while condition reads MoreAvailable from the
            // last page fetched.
            FindItemsResults<Item> results;
            do
            {
                // Runs once per page with the current offset. FindItems returns only a summary set
                // of properties for each item, which is why each kept item is loaded again below
                // before its properties are read.
                results = sourceService.FindItems(sourceFolder, view);
                foreach (Item item in results.Items)
                {
                    // The folder can return items that are not Appointment objects, and these are
                    // skipped. They still count toward the offset below, because the offset tracks
                    // position in the folder and not the number of items copied.
                    if (!(item is Appointment))
                    {
                        continue;
                    }

                    Appointment source = (Appointment)item;
                    // The copy is bound to targetService, so its Save goes to the target server;
                    // it has no link back to the source item.
                    Appointment copy = new Appointment(targetService);
                    // Load fetches the item's first-class properties from the source server. A
                    // property that is still not loaded throws when it is read, and the empty
                    // catch around that read leaves the property unset on the copy.
                    source.Load();
                    // Every property gets its own try, so one failing read or write loses only
                    // that value and the properties after it are still copied.
                    try
                    {
                        copy.Subject = source.Subject;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Body is available only because of the Load above, since FindItems alone
                        // does not return it.
                        copy.Body = source.Body;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Location = source.Location;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // ToUniversalTime converts the loaded start time to UTC before it is set
                        // on the copy. The start time zone is copied separately further down.
                        copy.Start = source.Start.ToUniversalTime();
                    }
                    catch
                    {
                    }

                    try
                    {
                        // End is converted the same way as Start, so the length of the appointment
                        // is kept: a source entry from 09:00 to 10:00 local time becomes a
                        // one-hour span in UTC.
                        copy.End = source.End.ToUniversalTime();
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.AllowNewTimeProposal = source.AllowNewTimeProposal;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.ArchiveTag = source.ArchiveTag;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Categories = source.Categories;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Culture = source.Culture;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Copied independently of End, so if this step fails the copy keeps End as
                        // a UTC instant without the source's end time zone.
                        copy.EndTimeZone = source.EndTimeZone;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.EnhancedLocation = source.EnhancedLocation;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.ConferenceType = source.ConferenceType;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Importance = source.Importance;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.InReplyTo = source.InReplyTo;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.IsAllDayEvent = source.IsAllDayEvent;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.IsReminderSet = source.IsReminderSet;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.IsResponseRequested = source.IsResponseRequested;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // If setting the source's item class throws, the copy keeps the class that
                        // its new Appointment type gives it.
                        copy.ItemClass = source.ItemClass;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.LegacyFreeBusyStatus = source.LegacyFreeBusyStatus;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.MeetingWorkspaceUrl = source.MeetingWorkspaceUrl;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // If MimeContent was not loaded by the plain Load above, the read throws
                        // and this step is skipped.
                        copy.MimeContent = source.MimeContent;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.ICalUid = source.ICalUid;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.NetShowUrl = source.NetShowUrl;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.PolicyTag = source.PolicyTag;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Recurrence = source.Recurrence;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Unlike Start and End, the reminder time is passed through as loaded,
                        // with no conversion to UTC.
                        copy.ReminderDueBy = source.ReminderDueBy;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.ReminderMinutesBeforeStart = source.ReminderMinutesBeforeStart;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Sensitivity = source.Sensitivity;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // The start time zone is applied after Start has already been set as a UTC
                        // value.
                        copy.StartTimeZone = source.StartTimeZone;
                    }
                    catch
                    {
                    }

                    // Save is outside any try, so a failure here ends the whole method and the
                    // remaining items and pages are not copied. The folder id points at the
                    // Calendar of the targetAddress mailbox.
                    copy.Save(new FolderId(WellKnownFolderName.Calendar, new Mailbox(targetAddress)));
                }

                // Advances by the number of items the page returned, including skipped ones. After
                // a full page of 1000 items the next request starts at 1000, and after a last page
                // of 500 the loop ends because MoreAvailable is false.
                view.Offset += results.Items.Count;
            }
            while (results.MoreAvailable);
        }
        /// <summary>
        /// Uses the same paging, type filter, per-property copying and uncaught Save as
        /// ExchangeCalendar, applied to Task items in the Tasks folder.
        /// </summary>
        public void ExchangeTasks(ExchangeService sourceService, ExchangeService targetService, string sourceAddress, string targetAddress)
        {
            ItemView view = new ItemView(1000);
            // Names the Tasks folder of the sourceAddress mailbox.
            FolderId sourceFolder = new FolderId(WellKnownFolderName.Tasks, sourceAddress);
            FindItemsResults<Item> results;
            do
            {
                // Fetches the next page of up to 1000 items starting at the current offset.
                results = sourceService.FindItems(sourceFolder, view);
                foreach (Item item in results.Items)
                {
                    // Task is written with its full namespace because System.Threading.Tasks is
                    // also imported and defines its own Task type, so the short name would be
                    // ambiguous.
                    if (!(item is Microsoft.Exchange.WebServices.Data.Task))
                    {
                        continue;
                    }
                    Microsoft.Exchange.WebServices.Data.Task source = (Microsoft.Exchange.WebServices.Data.Task)item;
                    // Bound to targetService, so the Save below writes to the target server.
                    Microsoft.Exchange.WebServices.Data.Task copy = new Microsoft.Exchange.WebServices.Data.Task(targetService);
                    // Loads the first-class properties before they are read. Any property still
                    // unavailable throws on read and is skipped by its catch.
                    source.Load();
                    try
                    {
                        copy.ActualWork = source.ActualWork;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.ArchiveTag = source.ArchiveTag;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.BillingInformation = source.BillingInformation;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Body = source.Body;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Categories = source.Categories;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Companies = source.Companies;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // CompleteDate, DueDate and StartDate are copied as loaded, while
                        // ReminderDueBy further down is converted to UTC first.
                        copy.CompleteDate = source.CompleteDate;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Contacts = source.Contacts;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Culture = source.Culture;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.DueDate = source.DueDate;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Importance = source.Importance;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.InReplyTo = source.InReplyTo;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.IsReminderSet = source.IsReminderSet;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.ItemClass = source.ItemClass;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Mileage = source.Mileage;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.MimeContent = source.MimeContent;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.PercentComplete = source.PercentComplete;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.PolicyTag = source.PolicyTag;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Carries over the task's recurrence pattern when the read and write
                        // succeed; if either throws, the copy is saved without one.
                        copy.Recurrence = source.Recurrence;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Converted to UTC before it is set, unlike the task's other dates.
                        copy.ReminderDueBy = source.ReminderDueBy.ToUniversalTime();
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.ReminderMinutesBeforeStart = source.ReminderMinutesBeforeStart;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Sensitivity = source.Sensitivity;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.StartDate = source.StartDate;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Subject = source.Subject;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.TotalWork = source.TotalWork;
                    }
                    catch
                    {
                    }

                    // Saves into the Tasks folder of the targetAddress mailbox. As in the calendar
                    // copy, a failing Save is not caught and stops the method.
                    copy.Save(new FolderId(WellKnownFolderName.Tasks, new Mailbox(targetAddress)));

                }
                // Counts every returned item toward the offset, including ones skipped for not
                // being Task objects.
                view.Offset += results.Items.Count;
            }
            while (results.MoreAvailable);
        }

        /// <summary>
        /// Works like the other copies but reads and writes the Contacts folder, and keeps only
        /// Contact items. Scalar fields, phone numbers and e-mail, postal and IM addresses are each
        /// copied independently, and any of them that fails is dropped.
        /// </summary>
        public void ExchangeContacts(ExchangeService sourceService, ExchangeService targetService, string sourceAddress, string targetAddress)
        {
            // Pages through the source in pages of up to 1000 items, as the other two methods do.
            ItemView view = new ItemView(1000);
            // Names the Contacts folder of the sourceAddress mailbox.
            FolderId sourceFolder = new FolderId(WellKnownFolderName.Contacts, sourceAddress);
            FindItemsResults<Item> results;
            do
            {
                // Fetches the next page starting at the current offset.
                results = sourceService.FindItems(sourceFolder, view);
                foreach (Item item in results.Items)
                {
                    if (!(item is Microsoft.Exchange.WebServices.Data.Contact))
                    {
                        continue;
                    }
                    Microsoft.Exchange.WebServices.Data.Contact source = (Microsoft.Exchange.WebServices.Data.Contact)item;
                    DateTime dateTimeCreated = source.DateTimeCreated;
                    dateTimeCreated.ToUniversalTime();
                    // Bound to targetService, so the Save at the end of the loop writes to the
                    // target server.
                    Microsoft.Exchange.WebServices.Data.Contact copy = new Microsoft.Exchange.WebServices.Data.Contact(targetService);
                    // Loads the first-class properties. Reading any property that is still
                    // unavailable throws and is caught around that single assignment.
                    source.Load();
                    try
                    {
                        copy.ArchiveTag = source.ArchiveTag;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.AssistantName = source.AssistantName;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Birthday = source.Birthday;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Body = source.Body;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.BusinessHomePage = source.BusinessHomePage;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Categories = source.Categories;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Children = source.Children;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Companies = source.Companies;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.CompanyName = source.CompanyName;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Culture = source.Culture;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Department = source.Department;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.DisplayName = source.DisplayName;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.FileAs = source.FileAs;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.FileAsMapping = source.FileAsMapping;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Generation = source.Generation;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.GivenName = source.GivenName;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Importance = source.Importance;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Initials = source.Initials;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.InReplyTo = source.InReplyTo;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.IsReminderSet = source.IsReminderSet;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.ItemClass = source.ItemClass;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.JobTitle = source.JobTitle;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Manager = source.Manager;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.MiddleName = source.MiddleName;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Mileage = source.Mileage;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // If MimeContent was not loaded, the read throws and only this step is
                        // skipped.
                        copy.MimeContent = source.MimeContent;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.NickName = source.NickName;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.OfficeLocation = source.OfficeLocation;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.PolicyTag = source.PolicyTag;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // The physical address entries this index points at are copied below.
                        copy.PostalAddressIndex = source.PostalAddressIndex;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Profession = source.Profession;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // The reminder time is converted to UTC before it is set, as in the task
                        // copy.
                        copy.ReminderDueBy = source.ReminderDueBy.ToUniversalTime();
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.ReminderMinutesBeforeStart = source.ReminderMinutesBeforeStart;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Sensitivity = source.Sensitivity;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.SpouseName = source.SpouseName;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Subject = source.Subject;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.Surname = source.Surname;
                    }
                    catch
                    {
                    }

                    try
                    {
                        copy.WeddingAnniversary = source.WeddingAnniversary;
                    }
                    catch
                    {
                    }

                    // An outer try wraps all the per-key tries. Because each phone key also has
                    // its own catch, a key whose read or write throws is skipped and the later
                    // keys are still tried.
                    try
                    {
                        try
                        {
                            // If reading this key from the source or writing it to the copy
                            // throws, the key is left off and the copy continues with the next
                            // key.
                            copy.PhoneNumbers[PhoneNumberKey.AssistantPhone] = source.PhoneNumbers[PhoneNumberKey.AssistantPhone];
                        }
                        catch
                        {
                        }
                        try 
                        {
                            copy.PhoneNumbers[PhoneNumberKey.BusinessFax] = source.PhoneNumbers[PhoneNumberKey.BusinessFax];
                        }
                        catch
                        {
                        }                  
                        try 
                        {
                            copy.PhoneNumbers[PhoneNumberKey.BusinessPhone] = source.PhoneNumbers[PhoneNumberKey.BusinessPhone];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.PhoneNumbers[PhoneNumberKey.BusinessPhone2] = source.PhoneNumbers[PhoneNumberKey.BusinessPhone2];
                        }
                        catch
                        {
                        }
                        try 
                        {
                            copy.PhoneNumbers[PhoneNumberKey.Callback] = source.PhoneNumbers[PhoneNumberKey.Callback];
                        }
                        catch
                        {
                        }
                        try
                        {
                          copy.PhoneNumbers[PhoneNumberKey.CarPhone] = source.PhoneNumbers[PhoneNumberKey.CarPhone];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.PhoneNumbers[PhoneNumberKey.CompanyMainPhone] = source.PhoneNumbers[PhoneNumberKey.CompanyMainPhone];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.PhoneNumbers[PhoneNumberKey.HomeFax] = source.PhoneNumbers[PhoneNumberKey.HomeFax];
                        }
                        catch
                        {
                        }
                        try 
                        {
                            copy.PhoneNumbers[PhoneNumberKey.HomePhone] = source.PhoneNumbers[PhoneNumberKey.HomePhone];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.PhoneNumbers[PhoneNumberKey.HomePhone2] = source.PhoneNumbers[PhoneNumberKey.HomePhone2];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.PhoneNumbers[PhoneNumberKey.Isdn] = source.PhoneNumbers[PhoneNumberKey.Isdn];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.PhoneNumbers[PhoneNumberKey.MobilePhone] = source.PhoneNumbers[PhoneNumberKey.MobilePhone];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.PhoneNumbers[PhoneNumberKey.OtherFax] = source.PhoneNumbers[PhoneNumberKey.OtherFax];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.PhoneNumbers[PhoneNumberKey.OtherTelephone] = source.PhoneNumbers[PhoneNumberKey.OtherTelephone];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.PhoneNumbers[PhoneNumberKey.Pager] = source.PhoneNumbers[PhoneNumberKey.Pager];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.PhoneNumbers[PhoneNumberKey.PrimaryPhone] = source.PhoneNumbers[PhoneNumberKey.PrimaryPhone];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.PhoneNumbers[PhoneNumberKey.RadioPhone] = source.PhoneNumbers[PhoneNumberKey.RadioPhone];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.PhoneNumbers[PhoneNumberKey.Telex] = source.PhoneNumbers[PhoneNumberKey.Telex];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.PhoneNumbers[PhoneNumberKey.TtyTddPhone] = source.PhoneNumbers[PhoneNumberKey.TtyTddPhone];
                        }
                        catch
                        {
                        }


                    }
                    catch
                    {
                    }

                    // Only the three slots from EmailAddress1 to EmailAddress3 are tried, each in
                    // its own catch, as with the phone numbers.
                    try
                    {
                        try
                        {
                            copy.EmailAddresses[EmailAddressKey.EmailAddress1] = source.EmailAddresses[EmailAddressKey.EmailAddress1];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.EmailAddresses[EmailAddressKey.EmailAddress2] = source.EmailAddresses[EmailAddressKey.EmailAddress2];
                        }
                        catch
                        {
                        }
                        try
                        {
                            copy.EmailAddresses[EmailAddressKey.EmailAddress3] = source.EmailAddresses[EmailAddressKey.EmailAddress3];
                        }
                        catch
                        {
                        }


                    }
                    catch
                    {
                    }


                    // Postal and IM addresses are copied key by key, as the phone numbers are.
                    foreach (PhysicalAddressKey key in Enum.GetValues(typeof(PhysicalAddressKey)))
                    {
                        // Each value of the enum is tried in turn, and a failure on one key moves
                        // the loop on to the next key.
                        try { copy.PhysicalAddresses[key] = source.PhysicalAddresses[key]; } catch { }
                    }
                    // Every IM address key is tried with the same per-key handling as the postal
                    // addresses.
                    foreach (ImAddressKey key in Enum.GetValues(typeof(ImAddressKey)))
                    {
                        try { copy.ImAddresses[key] = source.ImAddresses[key]; } catch { }
                    }

                    // Saves into the Contacts folder of the targetAddress mailbox. A failure here
                    // is not caught and ends the method.
                    copy.Save(new FolderId(WellKnownFolderName.Contacts, new Mailbox(targetAddress)));
                }
                // Counts every returned item toward the offset, including items that were not
                // Contact objects.
                view.Offset += results.Items.Count;
            }
            while (results.MoreAvailable);

        }
    }
}

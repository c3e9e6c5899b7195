/*
 * Runs as a Windows service that polls on a timer, reads newly uploaded contact lists, classifies
 * each contact number and writes invitation rows, then pushes a count summary to the list's owner.
 * The constructor wires the timer to ContactInvitationProcess, and OnStart and OnStop only toggle
 * it. Each tick turns the timer off, reloads the invitation config to set the next interval and,
 * when the maintenance check allows, runs GenerateInvitations. The config's LastIDRead is the
 * shared cursor: lists with an Id at or below it are skipped. It is advanced after a full pass, or
 * set to the list in hand when an exception is caught.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Configuration;
using Newtonsoft.Json;
using System.Globalization;
using System.Timers;
using Microsoft.VisualBasic;

namespace ContactInvitation
{
    /// <summary>
    /// Hosted by Program.Main; InitializeComponent gives it the same service name that
    /// ProjectInstaller registers.
    /// </summary>
    public class ContactInvitation : ServiceBase
    {
        /// <summary>
        /// Drives the whole polling loop; the handlers switch it off while they work and back on
        /// afterwards, which keeps further Elapsed events from being raised during a pass.
        /// </summary>
        System.Timers.Timer timer;
        /// <summary>
        /// Read once at construction; only a value equal to "TRUE", ignoring case, adds the extra
        /// trace log entry before GenerateInvitations.
        /// </summary>
        string isTrace = ConfigurationManager.AppSettings["isTrace"];
        /// <summary>
        /// Convert.ToInt16 limits the configured value to 32767; a larger value throws
        /// OverflowException while the service object is being built.
        /// </summary>
        private int srv_TimerDelay = Convert.ToInt16(ConfigurationManager.AppSettings["srv_TimerDelay"]);
        /// <summary>
        /// Initial interval in milliseconds, also capped at 32767 by ToInt16; it doubles as a tick
        /// counter, since each pass increments it and reuses it as the interval when there is no
        /// usable config row.
        /// </summary>
        private int timerTick = Convert.ToInt16(ConfigurationManager.AppSettings["timerTick"]);
        clsEncryption EncDec = new clsEncryption();
        Functions function = new Functions();

        /// <summary>
        /// Highest Id among the lists picked up in the current pass; it is reset to 0 at the start
        /// of each GenerateInvitations call and written to Config.LastIDRead after the loop.
        /// </summary>
        int lastIDRead = 0;
        /// <summary>
        /// Id of the list being worked on; the catch in GenerateInvitations stores it as the
        /// cursor, so the failing list and any list with a lower Id drop out of the next filter,
        /// while higher Ids are still read.
        /// </summary>
        int CurrentContactJsonID = 0;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Builds the timer with the configured interval but leaves it disabled until OnStart. Only
        /// the two timer lines are caught; failures in the field initializers happen before this
        /// body runs.
        /// </summary>
        public ContactInvitation()
        {
            InitializeComponent();
            try
            {
                // A timerTick of zero or less makes the Timer constructor throw, which lands in
                // the catch below.
                timer = new System.Timers.Timer(timerTick);
                timer.Elapsed += new ElapsedEventHandler(ContactInvitationProcess);
            }
            catch (Exception ex)
            {
                function.InsertErrorLogs("Error Log ContactInvitation Service", ex.InnerException);
            }
        }

        /// <summary>
        /// Enabling the timer is all that starting does, so the first pass runs one interval later
        /// rather than immediately.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                timer.Enabled = true;
                function.InsertLogs("ContactInvitation", "ContactInvitation Service Started");
            }
            catch (Exception ex)
            {
                timer.Enabled = false;
                function.InsertErrorLogs("Error Log OnStart ContactInvitation Service", ex.InnerException);
            }
        }

        /// <summary>
        /// Disabling stops further Elapsed events; nothing here waits for a pass that is already
        /// running.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                timer.Enabled = false;
                function.InsertLogs("ContactInvitation", "ContactInvitation Service Stoped");
            }
            catch (Exception ex)
            {
                timer.Enabled = false;
                function.InsertErrorLogs("Error Log OnStop ContactInvitation Service", ex.InnerException);
            }
        }

        /// <summary>
        /// Elapsed handler for one polling pass. It sets the next interval before doing any work:
        /// srv_MsTimeDelay when a config row has a non-zero value, otherwise the incremented
        /// timerTick. GenerateInvitations runs only with usable config and a true maintenance
        /// check.
        /// </summary>
        public void ContactInvitationProcess(object sender, System.EventArgs e)
        {
            try
            {
                bool isProcessON = false;
                // Turned off first so a long pass is not re-entered; every path below, including
                // the catch, turns it back on.
                timer.Enabled = false;
                // A fresh context for each pass, so config edits in the database are seen on the
                // next tick.
                DataContext entity = new DataContext();
                // With timerTick configured as 10000, the first pass logs tick 10001; if the
                // config row is missing, the next interval becomes 10001 ms.
                timerTick++;
                function.InsertLogs("PROCESS", "IN CURRENT TICK = " + timerTick);
                // Evaluated before the config is read; its result matters only in the
                // config-present branch and in the OUT log line.
                isProcessON = function.checkSrvMaintenanceAndProcess();

                var Config = entity.MInvitation_Config.FirstOrDefault();
                // A missing row and a zero delay both count as no usable config:
                // GenerateInvitations is skipped and the service retries after timerTick ms.
                if (Config == null || Config.srv_MsTimeDelay == 0)
                {
                    timer.Interval = timerTick;
                    function.InsertLogs("ERROR", "Couldnt get Invitation configuration-Didnt Run The Service  NEXT TICK = " + (timerTick + 1) + " IN " + timer.Interval + " ms");
                    timer.Enabled = true;
                }
                else
                {
                    // The configured milliseconds replace the interval for this and later passes,
                    // until the row goes missing or holds zero.
                    timer.Interval = Config.srv_MsTimeDelay;
                    if (isProcessON)
                    {
                        // Both branches call GenerateInvitations; tracing only adds a log entry
                        // before the call.
                        if (isTrace.ToUpper() == "TRUE")
                        {
                            function.InsertLogs("Contact Invitation ", "GenerateInvitations");
                            GenerateInvitations();
                        }
                        else
                        {
                            GenerateInvitations();
                        }
                    }
                }
                function.InsertLogs("PROCESS", "OUT isProcessON = " + isProcessON + " NEXT TICK = " + (timerTick + 1) + " IN " + timer.Interval + " ms");
                // This also restarts the timer when GenerateInvitations returned from its own
                // catch block, which leaves the timer off.
                timer.Enabled = true;
            }
            catch (Exception ex)
            {
                // Exceptions from reading the config, from logging or from inside
                // GenerateInvitations' catch block end here; the timer is restarted so the next
                // pass still runs.
                function.InsertErrorLogs("Error Log ContactInvitation Process", ex);
                timer.Enabled = true;
            }
        }
        
        /// <summary>
        /// Handles every uploaded list newer than the cursor in three stages. It classifies each
        /// contact as PENDING, ALREADYENROLLED, INVALID or DUPLICATE, writes Users_Invitations rows
        /// based on earlier invitations to the same number, then pushes a summary to the owner.
        /// Afterwards it advances the cursor and runs the reminder and send steps from Functions.
        /// </summary>
        public void GenerateInvitations()
        {
            try
            {
                // Only the success path re-enables the timer at the end; the catch block leaves it
                // off.
                timer.Enabled = false;
                DataContext entity = new DataContext();
                var Config = entity.MInvitation_Config.FirstOrDefault();

                // Template for the summary push; the placeholders {Sent}, {Pending}, {Invalid} and
                // {Enrolled} in its CurrentText are filled in or cut out for each list below.
                var Text = entity.MDynamicText.Where(o => o.Functions == "Generate Invitation -Results" && o.Event == "send Push Notification").FirstOrDefault();

                // Minimum whole-day gap before the same sender may write another invitation to a
                // number that already has a pending or sent one from them.
                int  dayToinviteAgaindSameUser = Config.DayToinviteBysameUser ;
                // Days by which another sender's invitation is pushed back after the latest
                // pending or sent invitation to that number.
                int dayToinviteAgainDifferentUser = Config.DayToinviteByDifferentUser;
                // Only lists added within this many days before now pass the date filter below.
                int LastNdays = Config.LastNdays;
                lastIDRead = 0;

                // Together with the filter below: with LastNdays = 7 and LastIDRead = 500, a list
                // with Id 501 added 3 days ago is read, while Id 499, or a list added 10 days ago,
                // is not.
                var Users_Contacts = entity.MUsers_Contacts.ToList();
                // EF cannot translate ParseExact to SQL, so the table is filtered in memory. A
                // DateAdded not in yyMMddHHmmss form leaves its list out.
                var DateUsers = Users_Contacts.Where(o => DateTime.TryParseExact(o.DateAdded, "yyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime added) && added > DateTime.Now.AddDays(-LastNdays) && o.Id > Config.LastIDRead).ToList();

                // A failure before any list is handled writes back the stored value unchanged.
                CurrentContactJsonID = Config.LastIDRead;
                // When no list qualifies, the cursor is left as it is and only the reminder and
                // send steps run.
                if (DateUsers.Count> 0)
                {

                    function.InsertLogs("ContactInvitation", "Generating Invitations");

                    // The maximum Id is taken rather than the last one in loop order, because
                    // DateUsers is not sorted; for lists 503, 501 and 502 the new cursor is 503.
                    lastIDRead = DateUsers.OrderByDescending(x => x.Id).Select(x => x.Id).First();

                    foreach (var user in DateUsers)
                    {
                        // The counters start again for each list, so each owner's notification
                        // reports only the rows written for that list.
                        int invalid = 0;
                        int pending = 0;
                        int Duplicate = 0;
                        int AlreadyEnrolled = 0;
                        // Receives the list owner from each classified entry; it stays 0 for a
                        // list with no contacts, but then every counter is 0 and no notification
                        // is sent.
                        decimal UserID = 0;
                        // Set before any work on the list so that an exception anywhere inside it
                        // is recorded against this Id.
                        CurrentContactJsonID = user.Id;

                        //Check if Reminders Already Sent Update it to false again
                        var Reminders = entity.MInvitation_Reminder.Where(o => o.UserID == user.UserID).FirstOrDefault();
                        // Only the first reminder row for the owner is reset; the change is saved
                        // by the next SaveChanges call on this context.
                        if (Reminders != null)
                        {
                            Reminders.Remind = false;
                            // DateAndTime.Now gives the same local time as DateTime.Now, written
                            // in the yyMMddHHmmss form used for every date string in these tables.
                            Reminders.DateSent = DateAndTime.Now.ToString("yyMMddHHmmss");
                        }
                        
                        // Classified contacts of this list. Entries are only ever appended, and a
                        // duplicate is found by scanning for an earlier entry with the same
                        // encrypted number and owner.
                        List <DBModel.Users_Contacts_Deserialize> withstatus = new List<DBModel.Users_Contacts_Deserialize>();
                        // ContactJson holds the list's JSON array of contacts; each element
                        // supplies a number and a name.
                        var Contactjson = JsonConvert.DeserializeObject<List<DBModel.InvitationContactJson>>(user.ContactJson);

                        foreach (var contact in Contactjson)
                        {
                                // Each contact becomes one entry that copies the list's Id, owner,
                                // SMS text and date, so later stages need not go back to the list
                                // row.
                                DBModel.Users_Contacts_Deserialize contacts = new DBModel.Users_Contacts_Deserialize();
                                contacts.Id = user.Id;
                                contacts.UserID = user.UserID;
                                contacts.SMSText = user.SMSText;
                                contacts.DateAdded = user.DateAdded;
                                // A null result sends the contact to the outer else branch, which
                                // encrypts the raw number with its spaces removed and marks it
                                // INVALID.
                                var FormattedNumber = function.FormatMobile(contact.number);
                                if (FormattedNumber != null)
                                {
                                    // Numbers are compared only in encrypted form, so the
                                    // whitelist, user and duplicate checks below match only if the
                                    // same formatted number encrypts to the same string.
                                    string Encryptednumber = EncDec.AesEncryptString(FormattedNumber, "<MOBILE_AES_KEY>");
                                        // A number that fails the whitelist check is INVALID
                                        // whether or not it belongs to a registered user.
                                        if (function.CheckWhiteList(Encryptednumber))
                                        {
                                            var User = entity.MUser_Master.Where(o => o.MobileNo == Encryptednumber).FirstOrDefault();
                                            // No user has this mobile number, so the contact is
                                            // PENDING, unless an earlier entry in this list has
                                            // the same number.
                                            if (User == null)
                                            {
                                                contacts.number = Encryptednumber;
                                                contacts.name = contact.name;
                                                // Every entry in withstatus has the same owner, so
                                                // in effect this compares the number alone.
                                                var DuplicateContact = withstatus.Where(o=> o.number == contacts.number && o.UserID==contacts.UserID).FirstOrDefault();
                                                if (DuplicateContact == null)
                                                {
                                                    contacts.Status = "PENDING";
                                                    withstatus.Add(contacts);
                                                }
                                                else
                                                {
                                                    // If a list holds the same unregistered number
                                                    // twice, the first entry is PENDING and the second
                                                    // DUPLICATE; both stay in withstatus.
                                                    contacts.Status = "DUPLICATE";
                                                    withstatus.Add(contacts);
                                                }
                                            }
                                            else
                                            {
                                                // A registered user's number is ALREADYENROLLED
                                                // unless it repeats within the list.
                                                contacts.number = Encryptednumber;
                                                contacts.name = contact.name;
                                                contacts.Status = "ALREADYENROLLED";

                                                var DuplicateContact = withstatus.Where(o => o.number == contacts.number && o.UserID == contacts.UserID).FirstOrDefault();
                                                if (DuplicateContact == null)
                                                {
                                                    withstatus.Add(contacts);
                                                }
                                                else
                                                {
                                                    contacts.Status = "DUPLICATE";
                                                    withstatus.Add(contacts);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            contacts.number = Encryptednumber;
                                            contacts.name = contact.name;
                                            contacts.Status = "INVALID";
                                            var DuplicateContact = withstatus.Where(o => o.number == contacts.number && o.UserID == contacts.UserID).FirstOrDefault();
                                            if (DuplicateContact == null)
                                            {
                                               withstatus.Add(contacts);
                                            }
                                            else
                                            {
                                                contacts.Status = "DUPLICATE";
                                                withstatus.Add(contacts);
                                            }
                                        }
                                    
                                    }
                                 else
                                 {
                                    // Removing spaces before encryption means raw copies of a
                                    // number that differ only in spacing are still caught as
                                    // duplicates.
                                    contacts.number = EncDec.AesEncryptString(contact.number.Replace(" ", ""), "<MOBILE_AES_KEY>");
                                    contacts.name = contact.name;
                                    contacts.Status = "INVALID";
                                    var DuplicateContact = withstatus.Where(o => o.number == contacts.number && o.UserID == contacts.UserID).FirstOrDefault();
                                    if (DuplicateContact == null)
                                    {
                                        withstatus.Add(contacts); 
                                    }
                                    else
                                    {
                                        contacts.Status = "DUPLICATE";
                                        withstatus.Add(contacts);
                                    }
                                }
                      }

                        // Loaded once per list, so rows added while handling this list are not in
                        // it and do not affect its later contacts.
                        var Invitations = entity.MUsers_Invitations.ToList();

                        foreach (var U in withstatus)
                        {
                            UserID = U.UserID;
                            CurrentContactJsonID = U.Id;

                            // Sender's mobile number, looked up for each entry; it is null when
                            // the owner has no user row.
                            var MobileNoFrom = entity.MUser_Master.Where(o => o.UserID == U.UserID).Select(o => o.MobileNo).FirstOrDefault();
                            // DUPLICATE and INVALID entries get a row immediately, unless the same
                            // sender already has a row to this number from a different list.
                            if (U.Status.ToUpper()=="DUPLICATE" || U.Status.ToUpper() == "INVALID")
                            {
                                var SentNonPending = Invitations.Where(o => o.InvitationTo == U.number && o.InvitationFrom == MobileNoFrom && o.ContactJsonID!=U.Id ).FirstOrDefault();
                                if (SentNonPending == null)
                                {
                                    if(U.Status.ToUpper() == "PENDING")
                                    {
                                        pending++;
                                    }
                                    // Here INVALID entries add to invalid, and DUPLICATE entries
                                    // are written without raising any counter.
                                    if (U.Status.ToUpper() == "INVALID")
                                    {
                                        invalid++;
                                    }
                                    DBModel.Users_Invitations Invitation = new DBModel.Users_Invitations();
                                    Invitation.ContactJsonID = U.Id;
                                    Invitation.UserID = U.UserID;
                                    Invitation.InvitationFrom = MobileNoFrom;
                                    Invitation.InvitationTo = U.number;
                                    Invitation.Status = U.Status;
                                    Invitation.SMSText = U.SMSText;
                                    Invitation.InviteeName = U.name;
                                    Invitation.DateCreated = DateTime.Now.ToString("yyMMddHHmmss");
                                    Invitation.DateToSent = DateTime.Now.ToString("yyMMddHHmmss");
                                    entity.MUsers_Invitations.Add(Invitation);
                                    // Each row is saved on its own, so rows written before an
                                    // exception stay saved even though the cursor is then set to
                                    // this list's Id.
                                    entity.SaveChanges();
                                }
                            }
                            else
                            {
                                // For PENDING and ALREADYENROLLED entries, earlier PENDING or SENT
                                // invitations to this number from any sender decide the outcome;
                                // yyMMddHHmmss strings sort in time order, so the first one is the
                                // latest.
                                var SentNonPending = Invitations.Where(o => o.InvitationTo == U.number && (o.Status.ToUpper()=="PENDING" || o.Status.ToUpper() == "SENT") ).OrderByDescending(x => x.DateToSent).ToList();
                                 // Without a sender number, no row is written and nothing is
                                 // counted for this entry.
                                 if (MobileNoFrom!="" && MobileNoFrom !=null)
                                 {
                                    // No earlier pending or sent invitation: a row dated now is
                                    // written and counted as pending or as already enrolled.
                                    if (SentNonPending.Count == 0)
                                    {

                                        if (U.Status.ToUpper() == "PENDING")
                                        {
                                            pending++;
                                        }
                                        if (U.Status.ToUpper() == "ALREADYENROLLED")
                                        {
                                            AlreadyEnrolled++;
                                        }
                                        DBModel.Users_Invitations Invitation = new DBModel.Users_Invitations();
                                        Invitation.ContactJsonID = U.Id;
                                        Invitation.UserID = U.UserID;
                                        Invitation.InvitationFrom = MobileNoFrom;
                                        Invitation.InvitationTo = U.number;
                                        Invitation.Status = U.Status;
                                        Invitation.SMSText = U.SMSText;
                                        Invitation.InviteeName = U.name;
                                        Invitation.DateCreated = DateTime.Now.ToString("yyMMddHHmmss");
                                        Invitation.DateToSent = DateTime.Now.ToString("yyMMddHHmmss");
                                        entity.MUsers_Invitations.Add(Invitation);
                                        entity.SaveChanges();

                                          
                                    }
                                    else
                                    {
                                        // Other senders have pending or sent invitations to this
                                        // number but this sender has none, so the new row is
                                        // delayed; otherwise the same-sender rule in the else
                                        // applies.
                                        var NonPendingSameUser = SentNonPending.Where(o => o.InvitationFrom == MobileNoFrom).FirstOrDefault();
                                        if (NonPendingSameUser==null)
                                        {
                                            // With DayToinviteByDifferentUser = 30 and another
                                            // sender's latest invitation dated 10 days ago,
                                            // DateToSent becomes that date plus 30 days, 20 days
                                            // from now; if it was 40 days ago, the row is dated
                                            // now. A stored date that is not in yyMMddHHmmss form
                                            // throws here.
                                            DateTime d1 = DateTime.ParseExact(SentNonPending.OrderByDescending(o => o.DateToSent).Select(o => o.DateToSent).First(), "yyMMddHHmmss", CultureInfo.InvariantCulture);
                                            DateTime d2 = DateTime.Now;
                                            string dateToSent = "";
                                            if (d1.AddDays(dayToinviteAgainDifferentUser) > d2)
                                            {
                                                dateToSent = d1.AddDays(dayToinviteAgainDifferentUser).ToString("yyMMddHHmmss");
                                            }
                                            else
                                            {
                                                dateToSent = DateTime.Now.ToString("yyMMddHHmmss");
                                            }
                                            // Delayed rows and same-sender repeats both add to
                                            // Duplicate, which the summary fills into {Pending}.
                                            Duplicate++;
                                            DBModel.Users_Invitations Invitation = new DBModel.Users_Invitations();
                                            Invitation.ContactJsonID = U.Id;
                                            Invitation.UserID = U.UserID;
                                            Invitation.InvitationFrom = MobileNoFrom;
                                            Invitation.InvitationTo = U.number;
                                            Invitation.Status = U.Status;
                                            Invitation.InviteeName = U.name;
                                            Invitation.DateCreated = DateTime.Now.ToString("yyMMddHHmmss");
                                            Invitation.DateToSent = dateToSent;
                                            Invitation.SMSText = U.SMSText;
                                            entity.MUsers_Invitations.Add(Invitation);
                                            entity.SaveChanges();

                                        }
                                        else 
                                        {
                                            DBModel.Users_Invitations Invitation = new DBModel.Users_Invitations();
                                            DateTime d2 = DateTime.Now;
                                            // Latest pending or sent invitation from this same
                                            // sender to this number.
                                            DateTime d1 = DateTime.ParseExact(SentNonPending.Where(o => o.InvitationFrom == MobileNoFrom).OrderByDescending(o => o.DateToSent).Select(o => o.DateToSent).First(), "yyMMddHHmmss", CultureInfo.InvariantCulture);
                                            // TimeSpan.Days truncates, so 6 days 23 hours counts
                                            // as 6; with DayToinviteBysameUser = 7, no row is
                                            // written and the entry is not counted.
                                            int DaycountDifference = (d2 - d1).Days;
                                            if (DaycountDifference >= dayToinviteAgaindSameUser)
                                            { 
                                                    Duplicate++;
                                                    Invitation.ContactJsonID = U.Id;
                                                    Invitation.UserID = U.UserID;
                                                    Invitation.InvitationFrom = MobileNoFrom;
                                                    Invitation.InvitationTo = U.number;
                                                    Invitation.Status = U.Status;
                                                    Invitation.SMSText = U.SMSText;
                                                    Invitation.InviteeName = U.name;
                                                    Invitation.DateCreated = DateTime.Now.ToString("yyMMddHHmmss");
                                                    Invitation.DateToSent = DateTime.Now.ToString("yyMMddHHmmss");
                                                    entity.MUsers_Invitations.Add(Invitation);
                                                    entity.SaveChanges();
                                            }

                                        }
                                    }
                                  
                                }

                               

                            }
                            
                        }

                        // A notification is pushed only if at least one counter moved for this
                        // list.
                        if (!(pending == 0 && Duplicate == 0 && invalid == 0 && AlreadyEnrolled == 0))
                        {
                            // Each placeholder is either replaced by its count or cut out with its
                            // surrounding words; a removal string that does not match the template
                            // exactly, leading space included, leaves the placeholder in the
                            // message.
                            string message = Text.CurrentText;
                            function.InsertLogs("ContactInvitation", "Generating Invitations For JsonID"+ user.Id+",Sent " + pending +",Pending "+Duplicate+",Invalid "+invalid +",Enrolled "+AlreadyEnrolled+".");
                            if (pending != 0)
                            {
                                // With pending 2, Duplicate 0, invalid 1 and AlreadyEnrolled 0,
                                // {Sent} becomes 2 and {Invalid} becomes 1, while the pending and
                                // enrolled phrases are cut out.
                                message = message.Replace("{Sent}", pending.ToString());
                            }
                            else
                            {
                                message = message.Replace(" {Sent} invitation(s) sent","");
                            }

                            if (Duplicate != 0)
                            {
                                message = message.Replace("{Pending}", Duplicate.ToString());
                            }
                            else
                            {
                                message = message.Replace(" {Pending} pending,", "");
                            }

                            if (invalid != 0)
                            {
                                message = message.Replace("{Invalid}", invalid.ToString());
                            }
                            else
                            {
                                message = message.Replace(" {Invalid} invalid,", "");
                            }

                            if (AlreadyEnrolled != 0)
                            {
                                message = message.Replace("{Enrolled}", AlreadyEnrolled.ToString());
                            }
                            else
                            {
                                message = message.Replace(" {Enrolled} already enrolled", "");
                            }
                            // Sent once per list to the owner, after all of that list's rows have
                            // been saved.
                            function.PushNotification(UserID, message);
                        }
                    }
                    // Moves the cursor to the highest Id read; this save also commits any reminder
                    // reset left unsaved for the last list.
                    Config.LastIDRead = lastIDRead;
                    entity.SaveChanges();
                }

                // Runs on every successful pass, even when no new lists were found; an exception
                // here still goes to the catch, which sets the cursor to CurrentContactJsonID.
                function.Reminder();
                function.SendInvitation();
                timer.Enabled = true;
            }
            catch (Exception ex)
            {
                // A new context is used, so unsaved changes from the failed pass in the first
                // context are not saved along with the cursor.
                DataContext entity = new DataContext();
                var Config = entity.MInvitation_Config.FirstOrDefault();
                // This is the Id of the list being handled when the error occurred, or the
                // previously stored value if no list was reached.
                Config.LastIDRead = CurrentContactJsonID;
                entity.SaveChanges();


                // Priority-1 back-office notification that names the list Id, in addition to the
                // two log entries below.
                DBModel.Modules_Notifications notification = new DBModel.Modules_Notifications();
                notification.subject = "Error While  Generating Invitation";
                notification.body = "Error Log on Generating Invitations ContactJsonID: " + CurrentContactJsonID + ",Exception:" + ex.InnerException;
                // This stamp uses the millisecond yyyyMMddHHmmssfff form, unlike the yyMMddHHmmss
                // strings in the invitation tables.
                notification.date = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                notification.module_name = "InvitationContact";
                notification.priority = 1;
                function.pushBOModuleNotification(notification);

                function.InsertErrorLogs("Error Log on Generating Invitations", ex);
                function.InsertLogs("Error Log on Generating Invitations", "Error Log on Generating Invitations ContactJsonID: " + CurrentContactJsonID + " ,Exception: " + ex.InnerException);
            }
        }

        /// <summary>
        /// Releases the container created in InitializeComponent, then the ServiceBase resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the same service name that ProjectInstaller registers.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "ContactInvitation";
        }

    }
}

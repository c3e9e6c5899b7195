/*
 * Runs the invitation side of a background service: it sends pending contact-invitation SMS
 * messages in one batched web-service call, sends reminder push notifications, and writes trace
 * and error rows to the shared log table. SendInvitation and Reminder are the entry points for the
 * work; checkSrvMaintenanceAndProcess decides whether this instance should do that work, by
 * recording a heartbeat in Invitation_SrvDetails and taking over from stale higher-priority
 * instances. Most methods open their own DataContext or SqlConnection, so nothing is shared
 * between calls except the configuration read into the fields when the object is built. Failures
 * are caught and logged inside each method and turned into false, null, "error" or "-1" rather
 * than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Configuration;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Data.SqlClient;
using System.Data.Entity;
using Microsoft.VisualBasic;
using ContactInvitation.Push;
using ContactInvitation.ValsanoService;
using System.Net;
using System.Net.Security;
using System.Web;

namespace ContactInvitation
{
    /// <summary>
    /// Every setting below is read once, when an instance is built; a missing DataContext
    /// connection string makes construction itself throw.
    /// </summary>
    class Functions
    {
        /// <summary>
        /// Compared with "TRUE" ignoring case, so "true" and "True" both turn logging on; a missing
        /// key leaves null, and the ToUpper calls on it then throw inside each method's try block.
        /// </summary>
        string LogTrace = ConfigurationManager.AppSettings["LogTrace"];
        string LogError = ConfigurationManager.AppSettings["LogError"];
        String srvName = ConfigurationManager.AppSettings["srvName"];
        /// <summary>
        /// Convert.ToBoolean turns a missing key into false, but any text other than a boolean word
        /// makes construction throw a FormatException.
        /// </summary>
        bool isTrace = Convert.ToBoolean(ConfigurationManager.AppSettings["isTrace"]);
        /// <summary>
        /// Used by the raw ADO.NET methods further down, while the Entity Framework methods use
        /// DataContext's own configuration.
        /// </summary>
        String conString = ConfigurationManager.ConnectionStrings["DataContext"].ConnectionString;


        /// <summary>
        /// Writes one trace row tagged "ContactsInvitation" only when LogTrace is on. It returns
        /// true whether or not a row was written, and false only when the write fails, after
        /// handing the exception to InsertErrorLogs.
        /// </summary>
        public bool InsertLogs(string Function, string Text)
        {
            try
            {
                if (LogTrace.ToUpper() == "TRUE")
                {
                    DataContext dc = new DataContext();
                    DBModel.Modules_Logs objLog = new DBModel.Modules_Logs();
                    // Two-digit year, local time and no milliseconds, so rows written in the same
                    // second carry the same Date text.
                    string Date = DateTime.Now.ToString("yyMMddHHmmss");
                    objLog.ApplicationName = "ContactsInvitation";
                    objLog.FunctionName = Function;
                    objLog.Description = Text;
                    objLog.Date = Date;
                    dc.MModules_Logs.Add(objLog);
                    dc.SaveChanges();
                }
                return true;
            }
            catch (Exception exc)
            {
                InsertErrorLogs("Error Log", exc);
                return false;
            }
        }
        /// <summary>
        /// Stores only the exception message, under the given function name, when LogError is on.
        /// The TargetSite values read first are not written to the row.
        /// </summary>
        public bool InsertErrorLogs(string FunctionName, Exception exception)
        {
            try
            {
                if (LogError.ToUpper() == "TRUE")
                {
                    string strMthodName = null;
                    var errmthod = exception.TargetSite;
                    string Classname = errmthod?.ReflectedType.Name;
                    if (errmthod != null)
                    {
                        strMthodName = errmthod.Name;
                    }

                    DataContext dc = new DataContext();
                    DBModel.Modules_Logs objLog = new DBModel.Modules_Logs();
                    string Date = DateTime.Now.ToString("yyMMddHHmmss");
                    objLog.FunctionName = FunctionName;
                    objLog.Description = exception.Message;
                    objLog.ApplicationName = "ContactsInvitation";
                    objLog.Date = Date;
                    dc.MModules_Logs.Add(objLog);
                    dc.SaveChanges();
                }
                return true;
            }
            catch (Exception exc)
            {
                // Failures here are swallowed with no further logging, so a failing log store
                // never bounces back and forth between InsertLogs and this method.
                return false;
            }
        }

        /// <summary>
        /// Sends today's pending invitations as one batched SMS. It first marks as ALREADYENROLLED
        /// every invitation whose recipient number already belongs to a user, checking both SENT
        /// invitations and today's pending ones, then re-reads the pending list so those drop out.
        /// For each remaining invitation it makes a unique code, puts the link into the text, and
        /// adds one "!#!"-separated entry to each parallel list that SendSMS expects. The status
        /// and code changes are saved only if SendSMS reports success.
        /// </summary>
        public bool SendInvitation()
        {
            try
            {
                InsertLogs("SendInvitation", "SendInvitation Function");
                clsEncryption objCryp = new clsEncryption();
                DataContext dc = new DataContext();
                // Only the first row of each configuration table is used; if either table is
                // empty, the later member access throws and the method logs and returns false.
                DBModel.SMS_Config Config = dc.MSMS_Config.FirstOrDefault();
                DBModel.Invitation_Config objInv = dc.MInvitation_Config.FirstOrDefault();

                List<DBModel.Users_Invitations> InvitationsLst = dc.MUsers_Invitations.Where(o => o.Status.ToUpper() == "PENDING").ToList();
                // Keeps invitations whose DateToSent falls on today's calendar date, whatever the
                // time: "240315093000" and "240315235959" both match on 15 March 2024. A
                // DateToSent that does not fit yyMMddHHmmss makes ParseExact throw, which aborts
                // the whole run.
                List<DBModel.Users_Invitations> lstTotalInvitations = InvitationsLst.Where(o => DateTime.ParseExact(o.DateToSent, "yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture).ToString("yyMMdd") == DateTime.Now.ToString("yyMMdd")).ToList();
                // MobileNo and InvitationTo are compared as stored, with no decrypting, so the
                // match depends on both columns holding the same form of the number.
                List<DBModel.Users_Invitations> lst = dc.MUsers_Invitations.Where(o => o.Status.ToUpper() == "SENT").ToList();
                foreach (DBModel.Users_Invitations objInvi in lst)
                {
                    var User = dc.MUser_Master.Where(o => o.MobileNo == objInvi.InvitationTo).FirstOrDefault();
                    if (User != null)
                    {
                        var lstUserIvit = dc.MUsers_Invitations.Where(o => o.InvitationTo == objInvi.InvitationTo).ToList();
                        foreach (var UserIv in lstUserIvit)
                        {
                            UserIv.Status = "ALREADYENROLLED";
                        }
                        dc.SaveChanges();
                    }
                }
                string InvitationURL = objInv.InvitationURL;
                bool sendSms = objInv.SendSMS;
                // Same enrolment check as above, applied to today's pending invitations, so that
                // numbers which enrolled after being scheduled get no SMS.
                foreach (DBModel.Users_Invitations objInvi in lstTotalInvitations)
                {
                    var User = dc.MUser_Master.Where(o => o.MobileNo == objInvi.InvitationTo).FirstOrDefault();
                    if (User != null)
                    {
                        var lstUserIvit = dc.MUsers_Invitations.Where(o => o.InvitationTo == objInvi.InvitationTo).ToList();
                        foreach (var UserIv in lstUserIvit)
                        {
                            UserIv.Status = "ALREADYENROLLED";
                        }
                        dc.SaveChanges();
                    }
                }

                // Re-queried because the loops above may have changed statuses through the same
                // context, and those invitations must not be sent.
                InvitationsLst = dc.MUsers_Invitations.Where(o => o.Status.ToUpper() == "PENDING").ToList();
                lstTotalInvitations = InvitationsLst.Where(o => DateTime.ParseExact(o.DateToSent, "yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture).ToString("yyMMdd") == DateTime.Now.ToString("yyMMdd")).ToList();


                // Parallel lists: item n of every list describes the same SMS, with "!#!" between
                // items, so an entry must be added to all of them or to none.
                string listMobile = "";
                string listText = "";
                string listtxttypeid="";
                string listtxt = "";
                string listNotify = "";
                string listPrioty = "";
                string listsenderId = "";
                string listvbApp = "";
                string listvbIdTime = "";
                string listdesport = "";
                string Ids = "";
                foreach (DBModel.Users_Invitations objInvi in lstTotalInvitations)
                {
                    string SerialNo;
                    // Draws codes until one is not already used as an invitation Code in the
                    // database. Only saved rows are checked, so two invitations in this batch are
                    // not compared with each other.
                    while (true)
                    {
                        SerialNo = GenRandomSerialAlphanum(10);
                        string UsedCode = dc.MUsers_Invitations.Where(o => o.Code == SerialNo).Select(o => o.Code).FirstOrDefault();
                        if (UsedCode == null || UsedCode == "")
                        {
                            // The code is URL-encoded and the link starts with a space, so
                            // "{InvitationURL}" in the template becomes " <url>?VAL=<code>".
                            string InvURL = " " + InvitationURL + "?VAL=" + HttpUtility.UrlEncode(SerialNo);

                            string Text = objInvi.SMSText.Replace("{InvitationURL}", InvURL);
                            // These changes stay only in the tracked context; nothing is written
                            // until dc.SaveChanges runs after a successful send.
                            objInvi.Status = "Sent";
                            objInvi.Code = SerialNo;
                            objInvi.SMSText = Text;
                            Ids = Ids + objInvi.ID + "!#!";
                            if (objInvi.InvitationTo != null && objInvi.InvitationTo != "" && Text != null && Text != "")
                            {
                                // Each stored number is decrypted before joining, because the
                                // whole joined list is encrypted again as one value once the loop
                                // ends.
                                listMobile = listMobile + objCryp.AesDecryptString(objInvi.InvitationTo, "<MOBILE_AES_KEY>") + "!#!";
                                listText = listText + Text + "!#!";
                                // Texts of up to 160 characters go as type "1" in plain form;
                                // longer ones go as type "2" with the hex form from GetLongMessage
                                // in listtxt, while listText keeps the plain text either way.
                                if (Text.Length <= 160)
                                {
                                    listtxttypeid = listtxttypeid + "1!#!";
                                    listtxt = listtxt + Text + "!#!";

                                }
                                else
                                {
                                    listtxttypeid = listtxttypeid + "2!#!";
                                    listtxt = listtxt + GetLongMessage(Text) + "!#!";
                                }

                                listNotify = listNotify + "1!#!";
                                listPrioty = listPrioty + "0!#!";
                                listsenderId = listsenderId + Config.SMSSenderID + "!#!";
                                listvbApp = listvbApp + "SoapRequest!#!";
                                listdesport = listdesport + "-1!#!";
                                // Each entry gets its own timestamp down to the millisecond, taken
                                // as the list is built.
                                listvbIdTime = listvbIdTime + DateTime.Now.ToString("yyMMddHHmmssfff") + "!#!";
                            }
                            break;
                        }
                    }
                }
                if (listMobile != "")
                {
                    // Each list ends with a separator, and Remove(Length - 3) cuts off the last
                    // "!#!"; for example "A!#!B!#!" becomes "A!#!B". This runs only when at least
                    // one mobile was added, so every list has at least one entry.
                    listMobile = listMobile.Remove(listMobile.Length - 3);
                    // The joined plaintext list is encrypted here and decrypted again in SendSMS
                    // with the same key text.
                    listMobile = objCryp.AesEncryptString(listMobile, "<MOBILE_AES_KEY>");

                    listText = listText.Remove(listText.Length - 3);
                    listtxt = listtxt.Remove(listtxt.Length - 3);
                    listtxttypeid = listtxttypeid.Remove(listtxttypeid.Length - 3);
                    listNotify = listNotify.Remove(listNotify.Length - 3);
                    listPrioty = listPrioty.Remove(listPrioty.Length - 3);
                    listsenderId = listsenderId.Remove(listsenderId.Length - 3);
                    listvbApp = listvbApp.Remove(listvbApp.Length - 3);
                    listvbIdTime = listvbIdTime.Remove(listvbIdTime.Length - 3);
                    listdesport = listdesport.Remove(listdesport.Length - 3);
                    Ids = Ids.Remove(Ids.Length - 3);
                    
                    // Only a successful send saves the Sent status and codes; on failure those
                    // changes are left unsaved, while the ALREADYENROLLED updates were already
                    // saved earlier.
                    if (SendSMS(listMobile, listText, listtxttypeid, listtxt, listNotify, listPrioty, listsenderId, listvbApp, listvbIdTime, listdesport, Config, sendSms))
                    {
                        dc.SaveChanges();
                        InsertLogs("SendInvitation","Sent Successfull SMS For InvitationsIds : " + Ids);
                    }
                    else
                    {
                        InsertLogs("SendInvitation", "Error occured in Sending SMS For InvitationIds : " + Ids);
                    }
                }

                return true;
            }
            catch (Exception exc)
            {
                InsertErrorLogs("SendInvitation", exc);
                return false;
            }
        }

        /// <summary>
        /// Turns a typed phone number into international form using the MobilesConfig rows, or
        /// returns null when it fits no row. Non-digits are dropped, along with any zeros before
        /// the first non-zero digit.
        /// </summary>
        public string FormatMobile(string strMobile)
        {
            DataContext dc = new DataContext();
            try
            {
                string Mobile = null;
                // For example "(0) 3-123 456" keeps the digits "03123456" and drops the leading
                // zero to give "3123456"; an input with no non-zero digit leaves Mobile null,
                // which is returned at once.
                for (int i = 0; i < strMobile.Length; i++)
                {
                    char x = strMobile[i];
                    if (x >= '0' && x <= '9')
                    {
                        if (Mobile != null || x != '0')
                        {
                            Mobile += x;
                        }
                    }
                }
                if (Mobile == null)
                    return Mobile;
                // Rows are tried in table order and the first match wins; each row is checked in
                // two ways, local form and international form.
                List<DBModel.MobilesConfig> Confs = dc.MMobilesConfig.ToList();
                if (Confs != null && Confs.Count > 0)
                {
                    for (int i = 0; i <= Confs.Count - 1; i++)
                    {
                        // Local form: with AreaCode 3, MobileLength 6 and InternationalCode 12,
                        // "3123456" has length 1 + 6 = 7, so "123123456" is returned.
                        if (Mobile.StartsWith(Confs[i].AreaCode.ToString()))
                        {
                            if (Mobile.Length == (Confs[i].AreaCode.ToString().Length + Confs[i].MobileLength))
                            {
                                return Confs[i].InternationalCode + Mobile;
                            }
                        }
                        // International form: a number already made of InternationalCode, AreaCode
                        // and exactly MobileLength further digits is returned unchanged, so
                        // "123123456" stays as it is under the row above.
                        if (Mobile.StartsWith(Confs[i].InternationalCode.ToString()))
                        {
                            if (Mobile.Substring(Confs[i].InternationalCode.ToString().Length, Mobile.Length - Confs[i].InternationalCode.ToString().Length)
                                .StartsWith(Confs[i].AreaCode.ToString()))
                            {
                                if (Mobile.Substring(Confs[i].InternationalCode.ToString().Length + Confs[i].AreaCode.ToString().Length, Mobile.Length- (Confs[i].InternationalCode.ToString().Length + Confs[i].AreaCode.ToString().Length)).Length == Confs[i].MobileLength)
                                {
                                    return Mobile;
                                }
                            }
                        }
                    }
                }
                // Also reached when the configuration table is empty; a null strMobile throws on
                // Length and is caught, giving null as well.
                return null;
            }
            catch (Exception exc)
            {
                return null;
            }
        }
        /// <summary>
        /// Makes a random code of intDigits characters through KeyGenerator; the result must not
        /// start with "0".
        /// </summary>
        public string GenRandomSerialAlphanum(int intDigits)
        {
            KeyGenerator keys = new KeyGenerator();
            // The letter set leaves out i, I, J, l, L, o and O, and the digit set leaves out 0 and
            // 1.
            keys.KeyLetters = "aAbBcCdDeEfFgGhHjkKmMnNpPqQrRsStTuUvVwWxXyYzZ";
            keys.KeyNumbers = "23456789";
            keys.KeyChars = intDigits;
            string Code = keys.Generate();
            // Draws again by recursion until the first character is not "0".
            if (Code.StartsWith("0"))
            {
                return GenRandomSerialAlphanum(intDigits);
            }
            else
            {
                return Code;
            }
        }

          /// <summary>
          /// Sends one batched request to the SMS web service, where each string argument holds
          /// "!#!"-separated values in the same order and strMobile is the encrypted joined number
          /// list. The SendSMS argument acts as a switch: false skips the call and reports success.
          /// The same variable is then reused to hold the result.
          /// </summary>
          public bool SendSMS(string strMobile, string Message, string smstypeid,string unicodeMessage , string listNotify, string listPrioty, string listsenderId, string listvbApp, string listvbIdTime, string listdesport , DBModel.SMS_Config Config,bool SendSMS)
        {
            clsEncryption objCryp = new clsEncryption();
            // The decryption runs before the try block, so a decryption failure is thrown to the
            // caller instead of giving false.
            string mob = objCryp.AesDecryptString(strMobile, "<MOBILE_AES_KEY>");
            try
            {
                if (LogTrace.ToUpper() == "TRUE")
                {
                    InsertLogs("ContactInvitation", "Sending SMS for MobileNo: " + strMobile);
                }
                // Config.SMSSender supplies the endpoint URL and Config.SMSUsername the user; the
                // stored password is encrypted and is decrypted just before use.
                if (SendSMS)
                {
                    ValsanoService.ValsanoService objSMS = new ValsanoService.ValsanoService();

                    objSMS.Url = Config.SMSSender;
                    // ServicePointManager's callback applies to the whole process, not just this
                    // client; the lambda accepts a certificate only when SslPolicyErrors is None.
                    if (objSMS.Url.ToUpper().Contains("HTTPS"))
                    {
                        ServicePointManager.ServerCertificateValidationCallback = (sender2, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                    }

                    ValsanoService.AuthHeader Sendauthentication = new ValsanoService.AuthHeader();

                    Sendauthentication.username = Config.SMSUsername;
                    Sendauthentication.password = objCryp.AesDecryptString(Config.SMSPassword, "<SMS_PWD_AESKEY>");
                    objSMS.AuthHeaderValue = Sendauthentication;
                    string[] strsplit = new string[] { "#!#" };
                    ValsanoService.Sms objSmsModel = new ValsanoService.Sms();
                    if (Message.Length <= 160)
                    {
                        objSmsModel.sms_type_id = "1";
                       
                    }
                    else {
                        objSmsModel.unicodeMessage = GetLongMessage(Message);
                        objSmsModel.sms_type_id = "2";
                        
                    }
                    objSmsModel.unicodeMessage = unicodeMessage;
                    objSmsModel.sms_type_id = smstypeid;
                    // The service receives the decrypted "!#!"-joined number list, one number per
                    // entry of the other lists.
                    objSmsModel.phoneNumber = mob;
                    objSmsModel.message = Message;
                    objSmsModel.priority = listPrioty;
                    objSmsModel.notify = listNotify;
                    objSmsModel.senderId = listsenderId;
                    objSmsModel.vbApp = listvbApp;
                    objSmsModel.vbIdTime = listvbIdTime;
                    objSmsModel.destinationPort = listdesport;

                    // The service returns one string; its first "#!#"-separated token is the
                    // status.
                    string result = objSMS.templateSMS(objSmsModel);

                    // Only a first token of exactly "0" counts as success; a reply with no tokens
                    // makes the [0] index throw, which is caught and gives false.
                    if (result.Split(strsplit, StringSplitOptions.RemoveEmptyEntries)[0] == "0")
                    {
                        SendSMS = true;
                    }
                    else
                    {
                        SendSMS = false;
                    }
                }
                else
                {
                    // When sending is turned off in Invitation_Config, the batch counts as sent,
                    // so SendInvitation still saves the statuses.
                    SendSMS = true;
                }
                if (LogTrace.ToUpper() == "TRUE")
                {
                    if (SendSMS == true)
                    {
                        InsertLogs("ContactInvitation", "Sent SMS for MobileNo: " + strMobile);
                    }
                    else
                    {
                        InsertLogs("ContactInvitation", "SMS Not Sent for MobileNo: " + strMobile);
                    }
                }
                return SendSMS;
            }
            catch (Exception exc)
            {
                if (LogTrace.ToUpper() == "TRUE")
                {
                    InsertLogs("ContactInvitation", "Error occured in Sending SMS " + exc.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Turns a long text into one hex string made of up to six parts of 153 characters each.
        /// Every character becomes at least two hex digits, and each part is preceded by a header
        /// that carries the part count and its own part number. It is called only for texts over
        /// 160 characters, and a failure is logged and gives "".
        /// </summary>
        public string GetLongMessage(string strMessage)
        {
            int i;
            string strTemp;
            long mChar;
            string strHex;
            string totalsms = null;
            string HexPart1 = "";
            string HexPart2 = "";
            string HexPart3 = "";
            string HexPart4 = "";
            string HexPart5 = "";
            string HexPart6 = "";

            // A fixed prefix put in front of every part's header; after it come "0", the total
            // part count and a two-digit part number.
            string concatHeader = "050003C8";

            try
            {
                // For a 400-character text, 400 / 153 ≈ 2.61 rounds up to 3 parts: characters
                // 1–153, 154–306 and 307–400, and every header then reads "…03" followed by "01",
                // "02" or "03".
                Int32 Parts = (int)Math.Ceiling(Strings.Len(strMessage) / 153.0);

                totalsms = Parts.ToString();
                // Part 1 is built only when there are at least 153 characters, and it always
                // covers exactly characters 1–153.
                if (strMessage.Length >= 153)
                {
                    for (i = 1; i <= 153; i += 1)
                    {
                        strTemp = strMessage.Substring(i - 1, 1);
                        // Strings.Asc gives the character code, and Conversion.Hex writes it
                        // without padding, so 'A' (65) gives "41" and a line feed (10) gives "A",
                        // which the next step pads to "0A".
                        mChar = Strings.Asc(strTemp);
                        strHex = Conversion.Hex(mChar);

                        if (strHex.Length < 2)
                        {
                            strHex = "0" + strHex;
                        }

                        HexPart1 = HexPart1 + strHex;
                    }
                    // Only the first part gets the extra "000040" in front of the shared header.
                    HexPart1 = "000040" + concatHeader + "0" + totalsms + "01" + HexPart1;
                }

                // Each later block covers the next 153 characters, stopping early at the end of
                // the text; parts 3, 4 and 5 below follow the same pattern with their own ranges.
                if (strMessage.Length > 153)
                {
                    long pos;
                    if (strMessage.Length >= 306)
                    {
                        pos = 306;
                    }
                    else
                    {
                        pos = strMessage.Length;
                    }
                    for (i = 154; i <= pos; i += 1)
                    {
                        strTemp = strMessage.Substring(i - 1, 1);
                        mChar = Strings.Asc(strTemp);
                        strHex = Conversion.Hex(mChar);
                        if (strHex.Length < 2)
                        {
                            strHex = "0" + strHex;
                        }

                        HexPart2 = HexPart2 + strHex;

                    }

                        HexPart2 = concatHeader + "0" + totalsms + "02" + HexPart2;
                }

                if (strMessage.Length > 306)
                {
                    long pos;
                    if (strMessage.Length >= 459)
                    {
                        pos = 459;
                    }
                    else
                    {
                        pos = strMessage.Length;
                    }
                    for (i = 307; i <= pos; i += 1)
                    {
                        strTemp = strMessage.Substring(i - 1, 1);
                        mChar = Strings.Asc(strTemp);
                        strHex = Conversion.Hex(mChar);

                        if (strHex.Length < 2)
                        {
                            strHex = "0" + strHex;
                        }


                        HexPart3 = HexPart3 + strHex;
                    }
                        HexPart3 = concatHeader + "0" + totalsms + "03" + HexPart3;
                }

                if (strMessage.Length > 459)
                {
                    long pos;
                    if (strMessage.Length >= 612)
                    {
                        pos = 612;
                    }
                    else
                    {
                        pos = strMessage.Length;
                    }
                    for (i = 460; i <= pos; i += 1)
                    {
                        strTemp = strMessage.Substring(i - 1, 1);
                        mChar = Strings.Asc(strTemp);
                        strHex = Conversion.Hex(mChar);


                        if (strHex.Length < 2)
                        {
                            strHex = "0" + strHex;
                        }

                        HexPart4 = HexPart4 + strHex;

                    }
                   

                        HexPart4 = concatHeader + "0" + totalsms + "04" + HexPart4;
                }

                if (strMessage.Length > 612)
                {
                    long pos;
                    if (strMessage.Length >= 765)
                    {
                        pos = 765;
                    }
                    else
                    {
                        pos = strMessage.Length;
                    }
                    for (i = 613; i <= pos; i += 1)
                    {
                        strTemp = strMessage.Substring(i - 1, 1);
                        mChar = Strings.Asc(strTemp);
                        strHex = Conversion.Hex(mChar);
                        if (strHex.Length < 2)
                        {
                            strHex = "0" + strHex;
                        }
                        HexPart5 = HexPart5 + strHex;

                    }
                        HexPart5 = concatHeader + "0" + totalsms + "05" + HexPart5;
                }

                // The sixth part has no upper limit, so every character past 765 goes into it.
                if (strMessage.Length > 765)
                {
                    for (i = 766; i <= strMessage.Length; i += 1)
                    {
                        strTemp = strMessage.Substring(i - 1, 1);
                        mChar = Strings.Asc(strTemp);
                        strHex = Conversion.Hex(mChar);

                        if (strHex.Length < 2)
                        {
                            strHex = "0" + strHex;
                        }

                        HexPart6 = HexPart6 + strHex;

                    }
                        HexPart6 = concatHeader + "0" + totalsms + "06" + HexPart6;
                }

                // Empty parts add nothing, so the result holds as many parts as the text's length
                // calls for, up to six.
                string strHexAll = HexPart1 +HexPart2 +HexPart3 + HexPart4 + HexPart5 + HexPart6;

                return strHexAll.TrimEnd();
            }
            catch (Exception ex)
            {
                InsertLogs("ContactInvitation", "Error occured GetLongMessage " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Sends one push message to a user chosen by the device model stored for that user, then
        /// adds the same text to that user's inbox. It returns true once a push was attempted, even
        /// if the inbox insert fails, and false when the user is missing or an exception occurs.
        /// </summary>
        public bool PushNotification(decimal userid, string Text)
        {
            try
            {
                
                InsertLogs("ContactInvitation", "SendPushNotification for UserID: " + userid);
                MP Api = new MP();

                DataContext dc = new DataContext();

                DBModel.User_Master User = dc.MUser_Master.Where(o => o.UserID == userid).FirstOrDefault();

                if (User != null)
                {
                    string Model = User.Model;
                    string Token = User.Token;
                    // A Model containing "IPHONE" in any case goes to the iPhone call and anything
                    // else to the Android call; a null Model throws here and is caught.
                    if (Model.ToUpper().Contains("IPHONE"))
                    {
                        if (Api.Url.ToUpper().Contains("HTTPS")) ServicePointManager.ServerCertificateValidationCallback = (sender2, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                        Api.SendPushMsg2iPhone("3", Token, Text, null, null);
                    }
                    else
                    {
                        Api.SendPushMsg2Android("3", Token, Text, null, null);
                    }

                    // The inbox keeps minute precision with a four-digit year, unlike the log
                    // tables.
                    string Date = DateTime.Now.ToString("yyyyMMddHHmm");
                    string query = "insert into User_Inbox(DateGenerated,isViewed,isRead,isDeleted,isArchived,UserID,Subject,Body,Generator) values(@DateGenerated,'false','false','false','false',@UserID,'Invitation',@Body,'Invitation Service')";
                    // Using SqlParameters makes this resolve to the private parameterized
                    // overload; a null Text is stored as an empty body.
                    if(ExecuteQuery(query, new SqlParameter("@DateGenerated", Date), new SqlParameter("@UserID", userid), new SqlParameter("@Body", Text ?? "")))
                    {
                        InsertLogs("ContactInvitation", "SendInbox for UserID: " + userid);
                    }
                    else
                    {
                        InsertLogs("ContactInvitation", "Error on Sending Inbox for UserID: " + userid);
                    }
                    return true;
                }
                else
                {
                    InsertLogs("ContactInvitation", "Error on Sending PushNotification for UserID: " + userid);
                    return false;
                }
            }
            catch (Exception exc)
            {
                InsertErrorLogs("Error Log Sending Notification", exc);
                return false;
            }
        }

        /// <summary>
        /// Sends one bulk push built from a list of user IDs and messages. Each user's stored token
        /// and model become one Device, iPhone models as "ios" and all others as "android". Users
        /// not found are skipped without logging. It returns "1" after the bulk call and "-1" on
        /// any exception.
        /// </summary>
        public string Push(List<DBModel.Notificationmodel> Users)
        {
            try
            {
                InsertLogs("ContactInvitation", "SendPushNotification for UserIDs: " + serializeToJSON(Users));
                MP Api = new MP();
                DataContext dc = new DataContext();

                // Array.Resize makes a new array one element longer for each user found, which
                // keeps the array exactly the size of the matched users.
                Device[] DevsTo = new Device[0];
                foreach (var item in Users)
                { 
                DBModel.User_Master User = dc.MUser_Master.Where(o => o.UserID == item.UserID).FirstOrDefault();
                if(User != null)
                {
            
                    var Model = User.Model;
                    var Token = User.Token;
                    Device objDev = new Device();
                    objDev.Token = Token;
                    if (Model.ToUpper().Contains("IPHONE"))
                    {
                        objDev.Type = "ios";
                    }
                    else
                    {
                        objDev.Type = "android";
                    }
                    objDev.Message = item.Message;
                    Array.Resize(ref DevsTo, DevsTo.Length + 1);
                    DevsTo[DevsTo.Length - 1] = objDev;
                    }
                }
                if (Api.Url.ToUpper().Contains("HTTPS")) ServicePointManager.ServerCertificateValidationCallback = (sender2, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                // Called even when no user matched, so an empty array can be sent.
                Api.SendPushMsgBulk("3", DevsTo, null);
                return "1";
            }
            catch (Exception exc)
            {
                InsertErrorLogs("Error Log", exc);
                return "-1";
            }
        }

        /// <summary>
        /// Sends reminder pushes to users who have added no contact in the last seven days. Each
        /// such user gets at most one reminder per Invitation_Reminder row: a new row is created
        /// with Remind = true at the first reminder, and an existing row is sent again only while
        /// Remind is false and seven days have passed since DateSent. The text depends on whether
        /// the user has earned invitation rewards.
        /// </summary>
        public void Reminder()
        {
            try
            {
                InsertLogs("ContactInvitation", "Invitation Reminder");
                clsEncryption objCryp = new clsEncryption();
                DataContext dc = new DataContext();
                string CurrDate = DateAndTime.Now.ToString("yyMMddHHmmss");
                // All contacts are loaded into memory and the filtering below runs in LINQ to
                // Objects, which is why TryParseExact can be used.
                List<DBModel.Users_Contacts> lst = dc.MUsers_Contacts.ToList();
                // Users with at least one contact added within the last seven days; a DateAdded
                // that does not parse is treated as not recent.
                List<decimal> ContactInvitationlst = lst.Where(o => DateTime.TryParseExact(o.DateAdded, "yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime added) && added > DateTime.Now.AddDays(-7))
                                    .Select(o => o.UserID).Distinct().ToList();
                // Every other user who has any contact, each listed once, so a user whose contacts
                // are all older than seven days or unparsable is included.
                List<decimal> lstTotal = lst.Where(m => !ContactInvitationlst.Contains(m.UserID)).Select(m => m.UserID).Distinct().ToList();
                List<DBModel.Invitation_Reminder> ReminderLstBothAll = dc.MInvitation_Reminder.ToList();

                // Only wallet transactions of exactly 3 count, so a user with two of them has
                // RewardSum 6.
                List<DBModel.Transactions> objTran = dc.MTransactions.Where(o => o.Type.ToUpper() == "INVITATIONTOWALLET" && o.Amount == 3).ToList();

                // Two stored templates: the first holds a {Sum} placeholder for users with
                // rewards, the second is for users without; if either row is missing, using it
                // throws and ends the whole run through the catch.
                DBModel.DynamicText Reminder = dc.MDynamicText.Where(o => o.Functions == "Generate Invitation -WinReminder" && o.Event == "send Push Notification").FirstOrDefault();
                DBModel.DynamicText SendReminder = dc.MDynamicText.Where(o => o.Functions == "Generate Invitation -Reminder" && o.Event == "send Push Notification").FirstOrDefault();
                List<DBModel.Notificationmodel> Sends = new List<DBModel.Notificationmodel>();
                InsertLogs("ContactInvitation", "Invitation Reminder For " + lstTotal.Count + " Users");
                foreach (decimal userID in lstTotal)
                {
                    DBModel.Invitation_Reminder ReminderLstUser = ReminderLstBothAll.Where(o => o.UserID == userID).FirstOrDefault();
                    decimal RewardSum = objTran.Where(o => o.ReceiverID == Convert.ToInt64(userID)).Select(o => o.Amount).Sum();
                    // A user who already has a reminder row with Remind true is skipped for good
                    // by this method.
                    if (ReminderLstUser != null)
                    {
                        if (ReminderLstUser.Remind == false)
                        {
                            // With DateSent "240301100000", the reminder is due from 8 March 2024
                            // 10:00 onward.
                            if (DateTime.ParseExact(ReminderLstUser.DateSent, "yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture).AddDays(7) <= DateTime.Now)
                            {
                                DBModel.Notificationmodel ObjNoti = new DBModel.Notificationmodel();
                                ObjNoti.UserID = userID;
                                string Text = "";
                                ReminderLstUser.DateSent = CurrDate;
                                ReminderLstUser.Remind = true;
                                // The row is saved before the message is built, so the seven-day
                                // clock restarts even if the later push fails.
                                dc.SaveChanges();
                                if (RewardSum != 0)
                                {
                                    Text = Reminder.CurrentText;
                                    ObjNoti.Message = Text.Replace("{Sum}", RewardSum.ToString());
                                }
                                else
                                {
                                    ObjNoti.Message = SendReminder.CurrentText;
                                }
                                Sends.Add(ObjNoti);
                            }
                        }
                    }
                    else
                    {
                        InsertLogs("ContactInvitation", "New Invitation Reminder For UserID" + userID + ".");
                        DBModel.Invitation_Reminder ObjRemin = new DBModel.Invitation_Reminder();
                        ObjRemin.UserID = userID;
                        ObjRemin.DateSent = CurrDate;
                        ObjRemin.Remind = true;
                        dc.MInvitation_Reminder.Add(ObjRemin);
                        dc.SaveChanges();
                        string Text = "";
                        DBModel.Notificationmodel ObjNoti = new DBModel.Notificationmodel();
                        ObjNoti.UserID = userID;
                        if (RewardSum != 0)
                        {
                            Text = Reminder.CurrentText;
                            // Here the sum goes through FormatAmount, so a RewardSum of 6 becomes
                            // "6.00" in the text.
                            String strAmoun = FormatAmount(RewardSum.ToString(), "EUR");
                            ObjNoti.Message = Text.Replace("{Sum}", strAmoun);

                        }
                        else
                        {
                            ObjNoti.Message = SendReminder.CurrentText;
                        }
                        Sends.Add(ObjNoti);
                    }
                }

                // All due reminders go out in one Push call, whose "1"/"-1" result is not checked.
                if (Sends.Count > 0)
                {
                    InsertLogs("ContactInvitation", "Send Notification For " + Sends.Count + " Users.");
                    Push(Sends);
                }
            }
            catch (Exception exc)
            {
                InsertErrorLogs("Error Log", exc);
            }
        }

        /// <summary>
        /// Formats a decimal text with comma thousands separators and two decimals, or none for LBP
        /// and JPY. The decimals are cut, not rounded, and the input comes back unchanged if
        /// anything throws.
        /// </summary>
        public string FormatAmount(string strAmountT, string strCurrency)
        {
            try
            {
                string strAmount = strAmountT;
                // A whole number such as "1234" first becomes "1234.00", so there is always a
                // fraction to split off.
                if (!strAmount.Contains("."))
                    strAmount = strAmount + ".00";

                string[] arrStrArray = Strings.Split(strAmount, ".", -1, CompareMethod.Binary);

                string strInteger = arrStrArray[0];
                string strIntegerNew = "";
                // Walks the integer part from the right and adds a comma after every third digit
                // when more characters remain: "1234567" becomes "1,234,567". If the character
                // just before a group is not a digit, as the sign in "-123", int.Parse throws and
                // the catch returns the input.
                for (int i = (strInteger.Length - 1); i >= 0; i += -1)
                {
                    strIntegerNew = strInteger[i].ToString() + strIntegerNew;
                    if (((strInteger.Length - i) % 3 == 0) & i > 0)
                        if (int.Parse(strInteger[i - 1].ToString()) <= 9 && int.Parse(strInteger[i - 1].ToString()) >= 0)
                            strIntegerNew = "," + strIntegerNew;
                }

                // For these two currencies the fraction is dropped, so "1234.56" gives "1,234".
                if (strCurrency == "LBP" | strCurrency == "JPY")
                    strAmount = strIntegerNew;
                else
                {
                    // The fraction is padded or cut to two digits: "5" becomes "50", and "345"
                    // becomes "34" without rounding.
                    if (Strings.Len(arrStrArray[1]) == 0)
                        arrStrArray[1] = arrStrArray[1] + "00";
                    else if (Strings.Len(arrStrArray[1]) == 1)
                        arrStrArray[1] = arrStrArray[1] + "0";
                    else if (Strings.Len(arrStrArray[1]) > 2)
                        arrStrArray[1] = arrStrArray[1].Substring(0, 2);
                    strAmount = strIntegerNew + "." + arrStrArray[1];
                }
                return strAmount;
            }
            catch (Exception ex)
            {
                InsertErrorLogs("Error Log", ex);
                return strAmountT;
            }

        }
        /// <summary>
        /// Runs a SQL text with no parameters on a new connection and reports only whether it ran
        /// without an exception; the row count is not used.
        /// </summary>
        public bool ExecuteQuery(string Query)
        {
            try
            {
                SqlConnection con = new SqlConnection(conString);
                SqlCommand cmd = new SqlCommand(Query, con);
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
                con.Open();
                int noofrows = cmd.ExecuteNonQuery();
                con.Close();
                return true;

              
            }
            catch (Exception exc)
            {
                InsertErrorLogs("Error Log", exc);
                return false;
            }
        }

        /// <summary>
        /// Parameterized form of ExecuteQuery; calls that pass SqlParameters resolve here, and the
        /// using blocks close the connection whether or not the statement succeeds.
        /// </summary>
        private bool ExecuteQuery(string Query, params SqlParameter[] Parameters)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(conString))
                using (SqlCommand cmd = new SqlCommand(Query, con))
                {
                    cmd.Parameters.AddRange(Parameters);
                    con.Open();
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception exc)
            {
                InsertErrorLogs("Error Log", exc);
                return false;
            }
        }

        /// <summary>
        /// Decides whether this instance, named by srvName, should do work on this run, and handles
        /// failover between instances listed in Invitation_SrvDetails. It first writes the current
        /// time as this instance's srv_dateProcessed, then checks every row. With autoswitch on, a
        /// row that is still ON but has not been processed within srv_minutesToNotifyMaintenance
        /// minutes can be taken over by this instance, depending on priorities. With autoswitch
        /// off, any stale row only triggers a back-office notification.
        /// </summary>
        public bool checkSrvMaintenanceAndProcess()
        {
            bool doProcess = false;
            try
            {
                DataContext dc = new DataContext();
                DBModel.Invitation_Config objConf = dc.MInvitation_Config.FirstOrDefault();
                InsertLogs("checkSrvMaintenanceAndProcess", "START service name = " + srvName);
                // The heartbeat is written before the rows are read, so this instance's own row
                // never looks stale unless this update failed.
                string updateProcessedStatus = updateService("srv_dateProcessed", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                if (updateProcessedStatus.Trim().ToLower().Equals("error") || updateProcessedStatus.Trim().ToLower().Equals("false"))
                {
                    InsertLogs("ERROR", "Couldnt update dateProcessed for " + srvName);
                }

                // A null list, from a read failure, and an empty list are handled the same way:
                // nothing runs.
                List<DBModel.WindowsServiceDescription> invitationServices = getInvitationServicesDetails();
                if (invitationServices != null && invitationServices.Count != 0)
                {
                    foreach (DBModel.WindowsServiceDescription item in invitationServices)
                    {
                        // Names are compared trimmed and ignoring case; this instance runs only if
                        // its own row's status is "ON".
                        if (item.srv_name.Trim().ToLower().Equals(srvName.Trim().ToLower()))
                        {
                            doProcess = doContinueProcess(item.srv_status);

                        }

                        if (objConf.srv_autoSwitch)
                        {
                            // Only rows still marked ON can be taken over, because those are the
                            // ones meant to be working.
                            if (item.srv_dateProcessed.AddMinutes(objConf.srv_minutesToNotifyMaintenance) <= DateTime.Now && item.srv_status.Trim().ToUpper().Equals("ON"))
                            {
                                // This lookup uses exact, case-sensitive name equality, unlike the
                                // trimmed comparison above.
                                Predicate<DBModel.WindowsServiceDescription> res = s => s.srv_name == srvName;
                                DBModel.WindowsServiceDescription service = invitationServices.Find(res);
                                string updateStatus = "";
                                if (service != null)
                                {
                                    //Since service not running=> Try to turn current Service ON
                                    if (service.priority == 1)
                                    {
                                        InsertLogs("checkSrvMaintenanceAndProcess", "Contact Invitation SERVICES STATUS BEFORE SWITCH " + serializeToJSON(invitationServices));
                                        updateStatus = updateService("srv_status", "ON", item.srv_name);
                                        if (updateStatus.Trim().ToLower().Equals("error") || updateStatus.Trim().ToLower().Equals("false"))
                                        {
                                            InsertLogs("ERROR", "Couldnt update STATUS for " + srvName + " and Down Sevice : " + item.srv_name);
                                        }
                                        doProcess = true;
                                    }
                                    else if (service.priority == 0)
                                    {
                                        // Priority 0 is treated as invalid, so no takeover is
                                        // tried.
                                        InsertLogs("Error", "ERROR Invalid Priority 0 for current service srvname = " + srvName);
                                    }
                                    else
                                    {
                                        //Since Running at a low Priority, check higher intances are running correctly.
                                        bool shouldTurnONCurrent = false;
                                        DBModel.WindowsServiceDescription tmpService = null;
                                        // A lower-priority instance takes over only if every
                                        // higher-priority instance found is stale. At priority 3,
                                        // priorities 1 and 2 are checked; if either one found is
                                        // fresh, the loop stops and no takeover happens, and a
                                        // missing priority is only logged.
                                        for (int i = 1; i < service.priority; i++)
                                        {
                                            // The lambda captures i, but Find runs it straight
                                            // away, so it always sees the current loop value.
                                            res = s => s.priority == i;
                                            tmpService = invitationServices.Find(res);
                                            if (tmpService != null)
                                            {
                                                if (tmpService.srv_dateProcessed.AddMinutes(objConf.srv_minutesToNotifyMaintenance) <= DateTime.Now)
                                                {
                                                    shouldTurnONCurrent = true;
                                                }
                                                else
                                                {
                                                    shouldTurnONCurrent = false;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                InsertLogs("checkSrvMaintenanceAndProcess", "WARNING Invalid Priority Sequence - No services with priority between 1 and " + (service.priority - 1) + " were found and current service priority is not 1 - Current service will be turned ON " + item);

                                            }
                                        }

                                        if (shouldTurnONCurrent)
                                        {
                                            updateStatus = updateService("srv_status", "ON", item.srv_name);
                                            if (updateStatus.Trim().ToLower().Equals("error") || updateStatus.Trim().ToLower().Equals("false"))
                                            {
                                                InsertLogs("ERROR", "Couldnt update STATUS for " + srvName + " and Down Service : " + item.srv_name);
                                            }
                                            doProcess = true;

                                        }
                                    }


                                    // The back office is notified only when the takeover update
                                    // reported changed rows; updateService returns "True", which
                                    // is lower-cased before the comparison.
                                    if (updateStatus.Trim().ToLower().Equals("true"))
                                    {
                                        List<DBModel.WindowsServiceDescription> invitationServicesTmp = getInvitationServicesDetails();
                                        InsertLogs("Invitation SERVICES STATUS AFTER SWITCH", invitationServicesTmp == null ? "GetInvitationServicesDetailsReturned NULL" : serializeToJSON(invitationServicesTmp));
                                        //update BO
                                        DBModel.Modules_Notifications modNoti = new DBModel.Modules_Notifications();
                                        modNoti.subject = "Service " + srvName + " Maintenance";
                                        // The downtime is split from one TimeSpan into days, hours
                                        // and minutes, for example "0 Days 2 Hours 15 minutes",
                                        // and the priority shown is this instance's.
                                        modNoti.body = "AutoSwitch Mode " + (objConf.srv_autoSwitch ? ("ON") : ("OFF")) + " : Service " + item.srv_name + " not running since " + (DateTime.Now - item.srv_dateProcessed).Days + " Days " + (DateTime.Now - item.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - item.srv_dateProcessed).Minutes + " minutes. Service " + srvName + " is turned ON instead at priority : " + service.priority;
                                        modNoti.date = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                        modNoti.module_name = "Invitation";
                                        modNoti.priority = 1;
                                        string pushBOModNotResult = pushBOModuleNotification(modNoti);
                                        if (pushBOModNotResult.ToLower().Trim().Equals("false") || pushBOModNotResult.ToLower().Equals("error"))
                                        {
                                            InsertLogs("ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (objConf.srv_autoSwitch ? ("ON") : ("OFF")) + " : Service " + item.srv_name + " not running since " + (DateTime.Now - item.srv_dateProcessed).Days + " Days " + (DateTime.Now - item.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - item.srv_dateProcessed).Minutes + " minutes. Service " + srvName + " is turned ON instead at priority : " + service.priority);
                                        }
                                        else
                                        {
                                            InsertLogs("ERROR", "NOTIFIED => AutoSwitch Mode " + (objConf.srv_autoSwitch ? ("ON") : ("OFF")) + " : Service " + item.srv_name + " not running since " + (DateTime.Now - item.srv_dateProcessed).Days + " Days " + (DateTime.Now - item.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - item.srv_dateProcessed).Minutes + " minutes. Service " + srvName + " is turned ON instead at priority : " + service.priority);

                                        }



                                    }
                                }
                                else
                                {
                                    InsertLogs("ERROR", "Couldnt find current service with srvname = " + srvName);
                                }
                            }


                        }
                        else
                        {
                            // With autoswitch off, any stale row is reported whatever its status,
                            // and no status is changed.
                            if (item.srv_dateProcessed.AddMinutes(objConf.srv_minutesToNotifyMaintenance) <= DateTime.Now)
                            {
                                DBModel.Modules_Notifications modNoti = new DBModel.Modules_Notifications();
                                modNoti.subject = "Service Maintenance";
                                modNoti.body = "AutoSwitch Mode " + (objConf.srv_autoSwitch ? ("ON") : ("OFF")) + " : Service " + item.srv_name + " not running since " + (DateTime.Now - item.srv_dateProcessed).Days + " Days " + (DateTime.Now - item.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - item.srv_dateProcessed).Minutes + " minutes. Service " + item.srv_name + " status is currently " + item.srv_status;
                                modNoti.date = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                modNoti.module_name = "Invitation";
                                modNoti.priority = 1;
                                string pushBOModNotResult = pushBOModuleNotification(modNoti);
                                if (pushBOModNotResult.ToLower().Trim().Equals("false") || pushBOModNotResult.ToLower().Equals("error"))
                                {
                                    InsertLogs("ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (objConf.srv_autoSwitch ? ("ON") : ("OFF")) + " : Service " + item.srv_name + " not running since " + (DateTime.Now - item.srv_dateProcessed).Days + " Days " + (DateTime.Now - item.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - item.srv_dateProcessed).Minutes + " minutes. Service " + item.srv_name + " status is currently " + item.srv_status);
                                }
                                else
                                {
                                    InsertLogs("ERROR", "NOTIFIED => AutoSwitch Mode " + (objConf.srv_autoSwitch ? ("ON") : ("OFF")) + " : Service " + item.srv_name + " not running since " + (DateTime.Now - item.srv_dateProcessed).Days + " Days " + (DateTime.Now - item.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - item.srv_dateProcessed).Minutes + " minutes. Service " + item.srv_name + " status is currently " + item.srv_status);

                                }
                            }
                        }
                    }
                }
                else
                {
                    InsertLogs("ERROR", "Process will not run : services list nullOrEmpty");
                }
                // On success, doProcess ends as the last value given to it: this instance's own
                // status, or true after a takeover.
                InsertLogs("END", "Is Service On = " + doProcess);

                return doProcess;
            }
            catch (Exception ex)
            {
                // On an exception, whatever doProcess held up to that point is returned.
                InsertLogs("ERROR", "Is Service On = " + doProcess + " - Exception message : " + ex.Message);
                return doProcess;

            }
        }
        /// <summary>
        /// Adds one unread pop-up notification for the back office and returns "True" or "False"
        /// depending on whether a positive new id came back, or "error" on an exception.
        /// </summary>
        public string pushBOModuleNotification(DBModel.Modules_Notifications notification)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                InsertLogs("pushBOModuleNotification", "START notification : " + serializeToJSON(notification));
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                // The OUTPUT clause makes the insert return the new row's id, which ExecuteScalar
                // reads.
                string strInsert = "insert into Modules_Notifications (module_name, subject,body,priority,date,isNotificationPopUp,isRead)  output inserted.id values (@module_name, @subject,@body,@priority,@date,@isNotificationPopUp,@isRead) ";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("pushBOModuleNotification", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = strInsert;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@module_name", notification.module_name);
                cmd.Parameters.AddWithValue("@subject", notification.subject);
                cmd.Parameters.AddWithValue("@body", notification.body);
                cmd.Parameters.AddWithValue("@priority", notification.priority);
                cmd.Parameters.AddWithValue("@date", notification.date);
                cmd.Parameters.AddWithValue("@isNotificationPopUp", true);
                cmd.Parameters.AddWithValue("@isRead", false);
                // The cast to int assumes the id column comes back as an int; any other type
                // throws and gives "error".
                int num = (int)(cmd.ExecuteScalar());
                conn.Close();
                // bool.ToString yields "True" or "False", so callers lower-case the result before
                // comparing.
                String result = (num >= 1).ToString();
                if (isTrace)
                {
                    InsertLogs("pushBOModuleNotification", "DBConnection Closed");
                }
                InsertLogs("pushBOModuleNotification", "END Notification Added :  " + result + ", GeneratedID : " + num);
                return result;
            }
            catch (Exception ex)
            {
                InsertLogs("pushBOModuleNotification", "ERROR Exception message : " + ex.Message);
                return "error";

            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Updates one column of this instance's Invitation_SrvDetails row. When downSrvName is
        /// given, the same batch also sets that instance's srv_status to OFF. The field name is
        /// joined into the SQL text rather than passed as a parameter, so it must be a real column
        /// name; the calls here pass only "srv_dateProcessed" and "srv_status". It returns "True",
        /// "False" or "error".
        /// </summary>
        private string updateService(String field, String value, String downSrvName = "")
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                InsertLogs("updateService", "START Parameters : field = " + field + ", value = " + value + ", srvName = " + srvName);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("updateService", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                // The empty-string default means a single-row update for this instance only.
                if (downSrvName.Equals(""))
                {
                    string strInsert = "update Invitation_SrvDetails set " + field + " =@value where srv_name=@srvName";
                    cmd.CommandText = strInsert;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                }
                else
                {
                    // Both statements run in one command, so turning this instance ON and the down
                    // one OFF happens in one round trip.
                    string strInsert = "update Invitation_SrvDetails set " + field + " =@value where srv_name=@srvName\r\n" +
                                        " update Invitation_SrvDetails set srv_status =@OFF where srv_name=@downSrvName ";
                    cmd.CommandText = strInsert;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@OFF", "OFF");
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                    cmd.Parameters.AddWithValue("@downSrvName", downSrvName);
                }

                


                // The affected-row count covers the whole batch, so "True" means that at least one
                // row changed, not necessarily both.
                int num = cmd.ExecuteNonQuery();
                conn.Close();
                String result = (num >= 1).ToString();
                if (isTrace)
                {
                    InsertLogs("updateService", "DBConnection Closed");
                }
                InsertLogs("updateService", "END Update Status : " + result);
                return result;
            }
            catch (Exception ex)
            {
                InsertLogs("updateService", "ERROR Exception message : " + ex.Message);
                return "error";
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Reads every row of Invitation_SrvDetails into service descriptions. It returns an empty
        /// list when there are no rows and null when anything throws, including a value that does
        /// not parse.
        /// </summary>
        private List<DBModel.WindowsServiceDescription> getInvitationServicesDetails()
        {
            List<DBModel.WindowsServiceDescription> lst = null;
            DBModel.WindowsServiceDescription temp = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                InsertLogs("getInvitationServicesDetails", "START No Parameters are available");
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                lst = new List<DBModel.WindowsServiceDescription>();
                string strSelect = "select * from Invitation_SrvDetails ";
                cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    InsertLogs("getInvitationServicesDetails", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = strSelect;
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        temp = new DBModel.WindowsServiceDescription();
                        temp.id = rdr["id"] == null ? 0 : Int32.Parse(rdr["id"].ToString());
                        // Dates are stored as yyyyMMddHHmmssfff text; an empty value becomes
                        // DateTime.MinValue, which makes that service look stale to the checks
                        // above.
                        temp.srv_dateCreated = rdr["srv_dateCreated"] == null ? DateTime.MinValue : (rdr["srv_dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["srv_dateCreated"].ToString(), "yyyyMMddHHmmssfff", null));
                        temp.srv_dateProcessed = rdr["srv_dateProcessed"] == null ? DateTime.MinValue : (rdr["srv_dateProcessed"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["srv_dateProcessed"].ToString(), "yyyyMMddHHmmssfff", null));
                        temp.srv_name = rdr["srv_name"] == null ? "" : rdr["srv_name"].ToString();
                        temp.srv_status = rdr["srv_status"] == null ? "" : rdr["srv_status"].ToString();
                        // Only this column is checked against DBNull; the other null checks
                        // compare with null, so a database NULL there goes on to parsing.
                        temp.srv_TreatedBy = rdr["srv_TreatedBy"] == DBNull.Value ? 0 : Int32.Parse(rdr["srv_TreatedBy"].ToString());
                        temp.priority = rdr["priority"] == null ? 0 : Int32.Parse(rdr["priority"].ToString());

                        lst.Add(temp);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("getInvitationServicesDetails", "DBConnection Closed");
                }
                InsertLogs("getInvitationServicesDetails", "END Returned services : " + serializeToJSON(lst));
                return lst;
            }
            catch (Exception ex)
            {
                InsertLogs("getInvitationServicesDetails", "ERROR Exception message : " + ex.Message);
                return null;

            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// A null status throws, and the exception is caught in checkSrvMaintenanceAndProcess.
        /// </summary>
        private bool doContinueProcess(string status)
        {
            return status.Trim().ToUpper().Equals("ON");
        }

        #region Util Methods
        /// <summary>
        /// Used only to put objects into log text.
        /// </summary>
        private string serializeToJSON(Object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }


        #endregion

        /// <summary>
        /// Says whether a number may be invited. When CheckAllowList is off, every number passes;
        /// otherwise the number needs a User_AllowList row with isInvitee set.
        /// </summary>
        public bool CheckWhiteList(String MobileNo)
        {
            try
            {
                DataContext dc = new DataContext();
                DBModel.SysConfig Config = dc.MSysConfig.FirstOrDefault();
                bool Chk = Config.CheckAllowList;
                if (Chk == false)
                    return true;
                // MobileNo is compared exactly as passed in, so the caller must supply the same
                // form that User_AllowList stores.
                DBModel.User_AllowList WList = dc.MUser_AllowList.Where(o => o.MobileNo == MobileNo && o.isInvitee == true).FirstOrDefault();
                if (WList == null)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                InsertErrorLogs("Error Log  CheckWhiteList ",ex);
                // Any failure, including an empty SysConfig table, counts as not allowed.
                return false;
            }
        }

     
    }
}

/*
 * Each test starts from a fresh database with user 1, whose iPhone model gets iOS pushes, uploads
 * contact lists and runs GenerateInvitations once or twice. Results are read back as the statuses
 * stored per encrypted number, LastIDRead in Invitation_Config, the log lines and the pushes
 * added.
 */
using System;
using System.Linq;
using Xunit;

namespace ContactInvitation.Tests
{
    /// <summary>Invitations from uploaded contact lists, the summary push and LastIDRead.</summary>
    public class GenerateInvitationsTests
    {
        public GenerateInvitationsTests()
        {
            Db.Reset();
            Db.AddUser(1, "9613111111", "iPhone 12");
        }

        static string StatusOf(string mobile)
        {
            // Encrypting the number matches the stored InvitationTo; statuses are joined in ID
            // order, for example "Sent,DUPLICATE".
            string number = Db.Encrypt(mobile);
            return string.Join(",", Db.All(dc => dc.MUsers_Invitations.Where(o => o.InvitationTo == number).OrderBy(o => o.ID).Select(o => o.Status)));
        }

        [Fact]
        public void EachContactGetsItsStatusAndTheUploaderItsSummary()
        {
            Db.AddUser(2, "9613222222", "Pixel");
            // With the allow list checked, only numbers listed there are invited, so 03 999 999
            // ends INVALID.
            Db.Execute("update SysConfig set CheckAllowList = true");
            foreach (var allowed in new[] { "9613123456", "9613222222" })
            {
                Db.Execute("insert into User_AllowList (MobileNo, isInvitee) values (@p0, true)", Db.Encrypt(allowed));
            }
            // Local and international forms are expected to reach the same 9613 number: "03 123
            // 456" and "03123456" give one invitation and one DUPLICATE, "+961 3 222222" matches
            // user 2, and "12" ends INVALID.
            Db.AddContactList(1, "[{\"number\":\"03 123 456\",\"name\":\"New\"},{\"number\":\"+961 3 222222\",\"name\":\"Member\"},"
                + "{\"number\":\"03123456\",\"name\":\"Again\"},{\"number\":\"12\",\"name\":\"Short\"},{\"number\":\"03 999 999\",\"name\":\"Not allowed\"}]", DateTime.Now);
            // A list added 40 days ago: the assertions expect no status from it and LastIDRead to
            // stop at 1.
            Db.AddContactList(1, "[{\"number\":\"03 123 456\",\"name\":\"Old list\"}]", DateTime.Now.AddDays(-40));
            int pushes = Db.Outbox("push").Count;

            new ContactInvitation().GenerateInvitations();

            // The new number's invitation is due now, so the same run sends it.
            Assert.Equal("Sent,DUPLICATE", StatusOf("9613123456"));
            Assert.Equal("ALREADYENROLLED", StatusOf("9613222222"));
            Assert.Equal("INVALID", StatusOf("12"));
            Assert.Equal("INVALID", StatusOf("9613999999"));
            Assert.Equal(1, Db.All(dc => dc.MInvitation_Config).Single().LastIDRead);
            // Invalid 2 counts "12" and the number missing from the allow list; the duplicate
            // falls in none of the counts.
            Assert.Contains("Generating Invitations For JsonID1,Sent 1,Pending 0,Invalid 2,Enrolled 1.", Db.Logs());
            var push = Db.NewIn("push", pushes).Single();
            Assert.Equal("ios", (string)push["platform"]);
            Assert.Equal("Your contact list: 2 invalid, 1 invitation(s) sent; 1 already enrolled", (string)push["message"]);
        }

        [Fact]
        public void OpenInvitationsDelayOtherInvitersAndStopTheSameOne()
        {
            Db.AddUser(3, "9613333333", "Pixel");
            string from1 = Db.Encrypt("9613111111");
            string from3 = Db.Encrypt("9613333333");
            string twoDaysAgo = DateTime.Now.AddDays(-2).ToString("yyMMddHHmmss");
            // ContactJsonID 0 keeps these earlier rows apart from list 1, which the assertions
            // select.
            Db.Execute("insert into Users_Invitations (ContactJsonID, UserID, InvitationFrom, InvitationTo, Status, DateCreated, DateToSent) values (0, 3, @p0, @p1, 'Sent', @p2, @p2), (0, 1, @p3, @p4, 'PENDING', @p2, @p2)",
                from3, Db.Encrypt("9613123456"), twoDaysAgo, from1, Db.Encrypt("9613654321"));
            Db.AddContactList(1, "[{\"number\":\"03123456\",\"name\":\"Theirs\"},{\"number\":\"03654321\",\"name\":\"Mine\"}]", DateTime.Now);

            new ContactInvitation().GenerateInvitations();

            var fromUser1 = Db.All(dc => dc.MUsers_Invitations.Where(o => o.InvitationFrom == from1 && o.ContactJsonID == 1));
            // Single: user 1's own pending number gets no new row; only the number another user
            // invited two days ago is added, with a delay.
            var delayed = fromUser1.Single();
            Assert.Equal(Db.Encrypt("9613123456"), delayed.InvitationTo);
            // DayToinviteByDifferentUser is 3: due one day from now.
            Assert.Equal(DateTime.Now.AddDays(1).ToString("yyMMdd"), delayed.DateToSent.Substring(0, 6));
        }

        [Fact]
        public void AListThatIsNotJsonIsPassedOverAndTheBackOfficeNotified()
        {
            Db.AddContactList(1, "[{\"number\":\"03123456\",\"name\":\"Fine\"}]", DateTime.Now);
            Db.AddContactList(1, "not json", DateTime.Now);
            Db.AddContactList(1, "[]", DateTime.Now);

            new ContactInvitation().GenerateInvitations();
            new ContactInvitation().GenerateInvitations();

            // The two runs together move LastIDRead past all three lists, including the one that
            // is not JSON, and the update finds one notification, so the bad list was reported
            // once.
            Assert.Equal(3, Db.All(dc => dc.MInvitation_Config).Single().LastIDRead);
            Assert.Equal(1, Db.Execute("update Modules_Notifications set isRead = true where module_name = 'InvitationContact' and subject = 'Error While  Generating Invitation'"));
        }

        [Fact]
        public void AListWithAnUnreadableDateStopsNeitherNewListsNorReminders()
        {
            Db.AddUser(2, "9613222222", "Pixel");
            // A DateAdded not in the twelve-digit form; LastIDRead is set to its ID so only the
            // reminder step reads it.
            Db.Execute("insert into Users_Contacts (UserID, ContactJson, SMSText, DateAdded) values (2, '[]', '', '2026-01-01')");
            Db.Execute("update Invitation_Config set LastIDRead = 1");
            Db.AddContactList(1, "[]", DateTime.Now);

            new ContactInvitation().GenerateInvitations();

            Assert.Equal(2, Db.All(dc => dc.MInvitation_Config).Single().LastIDRead);
            // User 1 uploaded a list today and gets no reminder; user 2's row shows the reminder
            // step went on past the unreadable date.
            Assert.Equal(2, Db.All(dc => dc.MInvitation_Reminder).Single().UserID);
        }
    }
}

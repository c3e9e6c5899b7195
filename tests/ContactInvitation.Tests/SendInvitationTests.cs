/*
 * Pending invitations are inserted straight into Users_Invitations with a due time, SendInvitation
 * runs, and the tests compare the stored status, code and text with the SMS lines recorded for the
 * gateway. Each test starts from a fresh database.
 */
using System;
using System.Linq;
using Xunit;

namespace ContactInvitation.Tests
{
    /// <summary>SMS for the invitations due today, through the SMS gateway stand-in.</summary>
    public class SendInvitationTests
    {
        public SendInvitationTests()
        {
            Db.Reset();
        }

        static void AddPending(string mobile, DateTime due, string text = "Join me:{InvitationURL}")
        {
            // DateCreated and DateToSent both take the due time in yyMMddHHmmss form;
            // InvitationFrom is a fixed text, not an encrypted number.
            Db.Execute("insert into Users_Invitations (ContactJsonID, UserID, InvitationFrom, InvitationTo, Status, SMSText, DateCreated, DateToSent) values (1, 1, 'from', @p0, 'PENDING', @p1, @p2, @p2)",
                Db.Encrypt(mobile), text, due.ToString("yyMMddHHmmss"));
        }

        [Fact]
        public void InvitationsDueTodayGoOutInOneBatchWithTheirCodes()
        {
            AddPending("9613123456", DateTime.Now);
            AddPending("9613654321", DateTime.Now);
            // Due tomorrow, so it stays PENDING.
            AddPending("9613777777", DateTime.Now.AddDays(1));
            AddPending("9613222222", DateTime.Now);
            // The number belongs to a registered user, so its due invitation ends ALREADYENROLLED
            // and no SMS goes to it.
            Db.AddUser(2, "9613222222", "Pixel");
            int before = Db.Outbox("sms").Count;

            Assert.True(new Functions().SendInvitation());

            var invitations = Db.All(dc => dc.MUsers_Invitations.OrderBy(o => o.ID));
            Assert.Equal(new[] { "Sent", "Sent", "PENDING", "ALREADYENROLLED" }, invitations.Select(o => o.Status));
            Assert.NotEqual(invitations[0].Code, invitations[1].Code);
            // The {InvitationURL} placeholder is replaced by a space, the invitation address and
            // the invitation's own code.
            Assert.All(invitations.Take(2), o => Assert.Equal("Join me: http://localhost/Invitation?VAL=" + o.Code, o.SMSText));
            var sms = Db.NewIn("sms", before);
            Assert.Equal(new[] { "9613123456", "9613654321" }, sms.Select(o => (string)o["number"]));
            Assert.Equal(invitations[1].SMSText, (string)sms[1]["unicodeMessage"]);
            // Type 1 for a text that fits in one SMS.
            Assert.Equal("1", (string)sms[1]["type"]);
        }

        [Fact]
        public void ATextOver160CharactersGoesAsConcatenatedHexParts()
        {
            string text = new string('a', 200) + "{InvitationURL}";
            AddPending("9613123456", DateTime.Now, text);
            int before = Db.Outbox("sms").Count;

            new Functions().SendInvitation();

            var sms = Db.NewIn("sms", before).Single();
            // Over 160 characters the type is 2 and unicodeMessage carries GetLongMessage of the
            // final text.
            Assert.Equal("2", (string)sms["type"]);
            Assert.Equal(new Functions().GetLongMessage((string)sms["text"]), (string)sms["unicodeMessage"]);
        }

        [Fact]
        public void WithSendSmsOffNothingReachesTheGateway()
        {
            Db.Execute("update Invitation_Config set SendSMS = false");
            AddPending("9613123456", DateTime.Now);
            int before = Db.Outbox("sms").Count;

            new Functions().SendInvitation();

            Assert.Empty(Db.NewIn("sms", before));
            // With SMS sending off, the invitation is still marked Sent.
            Assert.Equal("Sent", Db.All(dc => dc.MUsers_Invitations).Single().Status);
        }

        [Fact]
        public void ARefusedPasswordIsLoggedAsNotSent()
        {
            // The password is stored encrypted, so a wrong one is encrypted the same way to reach
            // the gateway and be refused.
            Db.Execute("update SMS_Config set SMSPassword = @p0", new clsEncryption().AesEncryptString("wrong", "<SMS_PWD_AESKEY>"));
            AddPending("9613123456", DateTime.Now);

            new Functions().SendInvitation();

            Assert.Contains("SMS Not Sent for MobileNo: " + Db.Encrypt("9613123456"), Db.Logs());
            var invitation = Db.All(dc => dc.MUsers_Invitations).Single();
            // A refused batch leaves the invitation PENDING with its placeholder text unchanged.
            Assert.Equal("PENDING", invitation.Status);
            Assert.Equal("Join me:{InvitationURL}", invitation.SMSText);
        }
    }
}

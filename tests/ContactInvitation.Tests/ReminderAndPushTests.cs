/*
 * Two users, one on an iPhone model and one not, receive reminders and direct pushes; the tests
 * read the platform, token and message of each recorded push and the Invitation_Reminder and
 * User_Inbox rows.
 */
using System;
using System.Linq;
using Xunit;

namespace ContactInvitation.Tests
{
    /// <summary>Weekly reminders and the push to one user, through the push stand-in.</summary>
    public class ReminderAndPushTests
    {
        public ReminderAndPushTests()
        {
            Db.Reset();
            Db.AddUser(1, "9613111111", "iPhone 12");
            Db.AddUser(2, "9613222222", "Pixel");
        }

        [Fact]
        public void UsersWithoutAListThisWeekAreRemindedOnceAWeek()
        {
            // Both lists are ten days old, so neither user uploaded one this week.
            Db.AddContactList(1, "[]", DateTime.Now.AddDays(-10));
            Db.AddContactList(2, "[]", DateTime.Now.AddDays(-10));
            // 400 transactions of 3 to user 1 add up to 1200, shown as "1,200.00" in the reminder.
            Db.Execute("insert into Transactions (Type, Amount, ReceiverID) select 'InvitationToWallet', 3, 1 from generate_series(1, 400)");
            int before = Db.Outbox("push").Count;

            new Functions().Reminder();
            // The second call in the same week adds no push.
            new Functions().Reminder();

            var pushes = Db.NewIn("push", before);
            Assert.Equal(new[] { "ios", "android" }, pushes.Select(o => (string)o["platform"]));
            Assert.Equal("You earned 1,200.00 from your invitations. Invite more friends!", (string)pushes[0]["message"]);
            Assert.Equal("You have not invited anyone this week. Invite your friends!", (string)pushes[1]["message"]);
            Assert.Equal(new decimal[] { 1, 2 }, Db.All(dc => dc.MInvitation_Reminder.Where(o => o.Remind).OrderBy(o => o.UserID).Select(o => o.UserID)));

            // A week later both are reminded again, once.
            Db.Execute("update Invitation_Reminder set Remind = false, DateSent = @p0", DateTime.Now.AddDays(-8).ToString("yyMMddHHmmss"));
            // Clearing Remind and moving DateSent back eight days makes both users due again, so
            // two calls add two pushes, four in all.
            new Functions().Reminder();
            new Functions().Reminder();
            Assert.Equal(4, Db.NewIn("push", before).Count);
        }

        [Fact]
        public void EachPlatformGetsItsPushAndAnInboxRow()
        {
            int before = Db.Outbox("push").Count;

            Assert.True(new Functions().PushNotification(1, "to iPhone"));
            Assert.True(new Functions().PushNotification(2, "to Android"));
            // User 3 does not exist: false, and the failure is logged.
            Assert.False(new Functions().PushNotification(3, "to nobody"));

            var pushes = Db.NewIn("push", before);
            Assert.Equal(new[] { "ios:token-1:to iPhone", "android:token-2:to Android" },
                pushes.Select(o => o["platform"] + ":" + o["token"] + ":" + o["message"]));
            // One inbox row per push that was sent.
            Assert.Equal(2, Db.Execute("update User_Inbox set isRead = true where Subject = 'Invitation'"));
            Assert.Contains("Error on Sending PushNotification for UserID: 3", Db.Logs());
        }
    }
}

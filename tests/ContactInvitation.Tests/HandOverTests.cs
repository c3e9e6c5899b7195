/*
 * Sets up two instances in Invitation_SrvDetails, this one OFF and another ON but idle for an
 * hour, then checks that checkSrvMaintenanceAndProcess swaps them and returns true when
 * auto-switch is on, and otherwise leaves them and returns false; both cases raise one
 * notification.
 */
using System;
using System.Linq;
using Xunit;

namespace ContactInvitation.Tests
{
    /// <summary>Hand-over between instances through Invitation_SrvDetails.</summary>
    public class HandOverTests
    {
        public HandOverTests()
        {
            Db.Reset();
            // This instance (App.config's srvName, priority 1) is OFF; a second one, ON, has been
            // silent for an hour.
            Db.Execute("update Invitation_SrvDetails set srv_status = 'OFF'");
            // srv_dateProcessed uses the yyyyMMddHHmmssfff form, down to milliseconds.
            Db.Execute("insert into Invitation_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, priority) values ('ContactInvitation2', 'ON', @p0, @p0, 2)",
                DateTime.Now.AddHours(-1).ToString("yyyyMMddHHmmssfff"));
        }

        static string Statuses()
        {
            // In id order, so this instance's status comes first.
            return string.Join(",", Db.All(dc => dc.Database.SqlQuery<string>("select srv_status from Invitation_SrvDetails order by id").AsQueryable()));
        }

        static int Notifications()
        {
            // Marks them read and returns how many matched, which counts the notifications.
            return Db.Execute("update Modules_Notifications set isRead = true where module_name = 'Invitation'");
        }

        [Fact]
        public void ASilentInstanceIsTurnedOffAndThisOneOn()
        {
            Assert.True(new Functions().checkSrvMaintenanceAndProcess());
            Assert.Equal("ON,OFF", Statuses());
            Assert.Equal(1, Notifications());
        }

        [Fact]
        public void WithoutAutoSwitchTheBackOfficeIsOnlyNotified()
        {
            Db.Execute("update Invitation_Config set srv_autoSwitch = false");
            Assert.False(new Functions().checkSrvMaintenanceAndProcess());
            Assert.Equal("OFF,ON", Statuses());
            Assert.Equal(1, Notifications());
        }
    }
}

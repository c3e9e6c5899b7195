/*
 * Runs the service class without the service host: a nested subclass calls the protected OnStart
 * and OnStop and reads the private timer by reflection, and the tick handler is called directly.
 * The tests check the timer state, the log lines, the installer's registration and what a tick
 * does with good, missing and broken configuration.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;
using Xunit;

namespace ContactInvitation.Tests
{
    /// <summary>The service's start, stop, registration and timer tick.</summary>
    public class ServiceTests
    {
        class Service : ContactInvitation
        {
            public void RunOnStart() { OnStart(null); }
            public void RunOnStop() { OnStop(); }
            /// <summary>
            /// Reads the field by its name "timer", so renaming it in ContactInvitation breaks
            /// these tests.
            /// </summary>
            public Timer Timer { get { return (Timer)typeof(ContactInvitation).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this); } }
        }

        public ServiceTests()
        {
            Db.Reset();
        }

        [Fact]
        public void StartAndStopSwitchTheTimerAndLog()
        {
            var service = new Service();
            service.RunOnStart();
            Assert.True(service.Timer.Enabled);
            service.RunOnStop();
            Assert.False(service.Timer.Enabled);
            Assert.Equal(new[] { "ContactInvitation Service Started", "ContactInvitation Service Stoped" }, Db.Logs());
        }

        [Fact]
        public void InstallerRegistersTheNameTheServiceRunsUnder()
        {
            var installer = new ProjectInstaller();
            var process = installer.Installers.OfType<ServiceProcessInstaller>().Single();
            var serviceInstaller = process.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(ServiceAccount.LocalSystem, process.Account);
            // The installer's name must equal the ServiceName set in the service class.
            Assert.Equal(new Service().ServiceName, serviceInstaller.ServiceName);
        }

        [Fact]
        public void TickGeneratesInvitationsFromANewListAndTakesTheConfiguredInterval()
        {
            Db.AddUser(1, "9613111111", "Pixel");
            Db.AddContactList(1, "[{\"number\":\"03 123 456\",\"name\":\"Ann\"}]", DateTime.Now);
            var service = new Service();

            // One tick, called directly with null sender and arguments.
            service.ContactInvitationProcess(null, null);

            var invitation = Db.All(dc => dc.MUsers_Invitations).Single();
            Assert.Equal(Db.Encrypt("9613123456"), invitation.InvitationTo);
            // After the tick the interval is 60000 ms, one minute, as configured.
            Assert.Equal(60000, service.Timer.Interval);
            Assert.True(service.Timer.Enabled);
            // Stopped so it does not fire again during later tests.
            service.Timer.Enabled = false;
        }

        [Fact]
        public void TickWithoutConfigurationLogsItAndKeepsTheTimerOn()
        {
            // With no Invitation_Config row the tick logs that and leaves the timer running.
            Db.Execute("delete from Invitation_Config");
            var service = new Service();

            service.ContactInvitationProcess(null, null);

            Assert.Contains(Db.Logs(), l => l.StartsWith("Couldnt get Invitation configuration"));
            Assert.True(service.Timer.Enabled);
            service.Timer.Enabled = false;
        }

        [Fact]
        public void ATickThatFailsLogsTheErrorAndKeepsTheTimerOn()
        {
            // -1 ms is not a valid timer interval, so taking it makes the tick fail.
            Db.Execute("update Invitation_Config set srv_MsTimeDelay = -1");
            var service = new Service();

            service.ContactInvitationProcess(null, null);

            // Exactly one error row, written under this function name.
            Assert.Single(Db.All(dc => dc.MModules_Logs.Where(o => o.FunctionName == "Error Log ContactInvitation Process")));
            Assert.True(service.Timer.Enabled);
            service.Timer.Enabled = false;
        }

        [Fact]
        public void ErrorLogRecordsTheExceptionMessage()
        {
            var functions = new Functions();
            try
            {
                throw new InvalidOperationException("broken job");
            }
            catch (Exception ex)
            {
                Assert.True(functions.InsertErrorLogs("Test", ex));
            }
            // InsertErrorLogs stores the exception's message as the log Description.
            Assert.Equal(new[] { "broken job" }, Db.Logs());
        }
    }
}

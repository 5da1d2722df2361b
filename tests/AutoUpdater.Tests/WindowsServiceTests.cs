using Pos.Ui.Classes;
using System;
using System.IO;
using Xunit;

namespace AutoUpdater.Tests
{
    // Windows service control: clsWindowsServiceAuto on the service stand-in
    public class WindowsServiceTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "pos-services-" + Guid.NewGuid().ToString("N"));
        readonly clsWindowsServiceAuto services = new clsWindowsServiceAuto();

        public WindowsServiceTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("POS_SERVICES_DIR", folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ARunningServiceIsStoppedAndRestarted()
        {
            File.WriteAllText(Path.Combine(folder, "SELSALIN_SYNC_SERVICE1"), "Running");
            Assert.True(services.serviceIsRunning("SELSALIN_SYNC_SERVICE1"));

            services.stopService("SELSALIN_SYNC_SERVICE1");
            Assert.False(services.serviceIsRunning("SELSALIN_SYNC_SERVICE1"));

            services.rebootService("SELSALIN_SYNC_SERVICE1");
            Assert.True(services.serviceIsRunning("SELSALIN_SYNC_SERVICE1"));

            services.rebootService("SELSALIN_SYNC_SERVICE1");
            Assert.False(services.serviceIsRunning("SELSALIN_SYNC_SERVICE1"));

            services.startService("SELSALIN_SYNC_SERVICE1");
            Assert.True(services.serviceIsRunning("SELSALIN_SYNC_SERVICE1"));
        }

        [Fact]
        public void AnUnknownServiceIsLogged()
        {
            string log = Path.Combine(StandIns.AppDir, "AutoupdaterLogAu.txt");
            File.Delete(log);

            Assert.False(services.serviceExists("NO_SUCH_SERVICE"));
            services.stopService("NO_SUCH_SERVICE");
            services.rebootService("NO_SUCH_SERVICE");

            Assert.Equal(2, File.ReadAllText(log).Split(new[] { "The given service doesn't exists" }, StringSplitOptions.None).Length - 1);
        }
    }
}

/*
 * Exercises clsWindowsServiceAuto against services kept as files in a temporary folder named by
 * POS_SERVICES_DIR. A test seeds a service by writing a file named after it with the text Running.
 * The field is constructed before the constructor body sets the variable, because field
 * initializers run first.
 */
using Pos.Ui.Classes;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace AutoUpdater.Tests
{
    // Windows service control: clsWindowsServiceAuto on the service stand-in
    public class WindowsServiceTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix makes the folder unique, and xUnit creates a new instance for each test,
        /// so no two tests share a folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "pos-services-" + Guid.NewGuid().ToString("N"));
        readonly clsWindowsServiceAuto services = new clsWindowsServiceAuto();

        public WindowsServiceTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("POS_SERVICES_DIR", folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes the src and dest folders and the scripts.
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

            // Rebooting a service that is already running must leave it running.
            services.rebootService("SELSALIN_SYNC_SERVICE1");
            Assert.True(services.serviceIsRunning("SELSALIN_SYNC_SERVICE1"));
        }

        // GenerateWindowsService with the service the caller names; its scripts run here as shell scripts
        [Fact]
        public void AnExistingServiceIsStoppedAndUninstalledBeforeTheInstall()
        {
            File.WriteAllText(Path.Combine(folder, "POS_SYNC"), "Running");
            Directory.CreateDirectory(Path.Combine(folder, "src"));
            File.WriteAllText(Path.Combine(folder, "src", "Sync.exe"), "");
            foreach (string script in new[] { "uninstall.bat", "install.bat" })
            {
                File.WriteAllText(Path.Combine(folder, script), "");
                // The empty scripts are made executable so that they can run as shell scripts once
                // their content is written.
                Process.Start("chmod", "+x " + Path.Combine(folder, script)).WaitForExit();
            }
            string steps = Path.Combine(folder, "dest", "steps");

            // The uninstall script sleeps a second before writing. If the install did not wait for
            // the uninstall, installed would come first and the order check would fail. The steps
            // file lies under dest, so @Path must resolve to the destination folder.
            services.GenerateWindowsService("POS_SYNC", Path.Combine(folder, "src"), Path.Combine(folder, "dest"), "Sync.exe",
                folder, "/install.bat", "#!/bin/sh\necho installed >> @Path/steps", folder, "/uninstall.bat", "#!/bin/sh\nsleep 1\necho uninstalled >> @Path/steps");
            // Polls at most 50 times, 100 ms apart, which is about five seconds, until both lines
            // are written.
            for (int i = 0; i < 50 && !(File.Exists(steps) && File.ReadAllLines(steps).Length == 2); i++) Thread.Sleep(100);

            Assert.False(services.serviceIsRunning("POS_SYNC"));
            Assert.Equal("uninstalled\ninstalled\n", File.ReadAllText(steps));
        }

        [Fact]
        public void AnUnknownServiceIsLogged()
        {
            string log = Path.Combine(StandIns.AppDir, "AutoupdaterLogAu.txt");
            File.Delete(log);

            Assert.False(services.serviceExists("NO_SUCH_SERVICE"));
            services.stopService("NO_SUCH_SERVICE");
            services.rebootService("NO_SUCH_SERVICE");

            // Splitting on the message gives one more piece than it has occurrences. Three pieces
            // mean two log entries, one each from stopService and rebootService, and none from
            // serviceExists.
            Assert.Equal(2, File.ReadAllText(log).Split(new[] { "The given service doesn't exists" }, StringSplitOptions.None).Length - 1);
        }
    }
}

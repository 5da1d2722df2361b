/*
 * Drives frmAutoDownload through its check button and its timer against the SQL and cPOS servers
 * that StandIns starts, and asserts what the user would see. Check publishes two releases and a
 * matching wpf.dll, then clicks the button. It reports the first visible frmMessage as its old
 * version and message text, or null when none opens.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AutoUpdater.Tests
{
    // The Auto Download checker (AutoUpdate.exe): frmAutoDownload's "Check for Update"
    public class AutoDownloadTests
    {
        // the versions of the popup that the check shows, if any
        static string Check(StandIns env)
        {
            env.Release("1.0.0.1");
            env.Release("1.0.0.2");
            env.WriteConfig();
            string shown = null;
            Ui.Run(ui =>
            {
                var form = new frmAutoDownload();
                form.Show();
                Ui.Find<Button>(form, "btnCheckDownload").PerformClick();
                var popup = Application.OpenForms.OfType<frmMessage>().FirstOrDefault(f => f.Visible);
                if (popup != null) shown = popup.oldVersion.VersionNo + " -> " + Ui.Find<Label>(popup, "lblVersionMsg").Text;
            });
            return shown;
        }

        [Fact]
        public void CheckForUpdateShowsThePopupWhenCposOffersAnotherExe()
        {
            using (var env = new StandIns())
                Assert.Equal("1.0.0.1 -> A new version of POS (1.0.0.2) is available for download", Check(env));
        }

        [Fact]
        public void CheckForUpdateShowsNothingWhenTheExeIsCurrent()
        {
            using (var env = new StandIns())
            {
                File.WriteAllText(Path.Combine(StandIns.AppDir, "Versioninfo.info"), "{\"DbId\":1,\"ExeId\":2,\"FileName\":\"1.0.0.2.zip\",\"Path\":\"\",\"VersionNo\":\"1.0.0.2\"}");
                Assert.Null(Check(env));
            }
        }

        [Fact]
        public void WithCposDownTheHourlyCheckIsLoggedAndCheckForUpdateSaysSo()
        {
            using (var env = new StandIns())
            {
                env.WriteConfig();
                var ui = Ui.Run(u =>
                {
                    var form = new frmAutoDownload();
                    form.Show();
                    // cPOS stops only after the form is shown, so both the timer tick and the
                    // click meet a dead server: the tick must show no message box, and the click
                    // exactly one, naming the refused connection.
                    env.StopCpos();
                    Ui.Call(form, "tmr_Tick", form, EventArgs.Empty);
                    Assert.Empty(u.Messages);
                    Ui.Find<Button>(form, "btnCheckDownload").PerformClick();
                });

                Assert.Contains("Connection refused", ui.Messages.Single());
            }
        }
    }
}

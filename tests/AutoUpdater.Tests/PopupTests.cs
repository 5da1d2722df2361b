/*
 * Covers the update popup's start-up behaviour. Each test builds a fresh environment in a using
 * block and seeds releases, config, database rows or marker files. It then drives Program's entry
 * point or the popup form and asserts on labels, database columns, a log file or collected
 * messages. Seeding must happen before the run, and assertions read state only after the run
 * returns. ShownAgain holds the hide-then-wait sequence that three tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace AutoUpdater.Tests
{
    // The update popup at start: Program.Main and frmMessage's clock
    public class PopupTests
    {
        /// <summary>
        /// Program is looked up by name in the assembly that holds frmMessage, so its static
        /// methods are invoked through reflection rather than called directly.
        /// </summary>
        static readonly Type Program = typeof(frmMessage).Assembly.GetType("AutoUpdater.Program");

        [Fact]
        public void StartShowsTheNewVersionCountsDownAndExitsFromTheTray()
        {
            using (var env = new StandIns())
            {
                env.Release("1.0.0.1");
                env.Release("1.0.0.2");
                env.WriteConfig();
                string message = null;
                var times = new List<TimeSpan>();
                Ui.Run(ui =>
                {
                    ui.OnForm = f =>
                    {
                        // Any form other than a visible frmMessage is skipped, so only the popup's
                        // own labels are read.
                        if (!(f is frmMessage) || !f.Visible) return;
                        message = Ui.Find<Label>(f, "lblVersionMsg").Text;
                        TimeSpan time = TimeSpan.Parse(Ui.Find<Label>(f, "lblTime").Text);
                        // Only distinct readings are kept, so several reads within one second
                        // still count as one tick.
                        if (!times.Contains(time)) times.Add(time);
                        // The tray exit handler runs only after three distinct clock readings;
                        // this ends the run, which would otherwise keep counting down.
                        if (times.Count == 3) Ui.Call(f, "exitToolStripMenuItem_Click", f, EventArgs.Empty);
                    };
                    Ui.Call(Program, "Main");
                });

                Assert.Equal("A new version of POS (1.0.0.2) is available for download", message);
                // The first reading must sit within six minutes below four hours, so the countdown
                // starts near its full period.
                Assert.InRange(times[0], TimeSpan.FromHours(3.9), TimeSpan.FromHours(4));
                // Sorting descending leaves the list unchanged only when each reading is smaller
                // than the one before it.
                Assert.Equal(times.OrderByDescending(t => t), times);
            }
        }

        [Fact]
        public void ClosingThePopupStartsThePOSAgain()
        {
            using (var env = new StandIns())
            {
                env.Release("1.0.0.2");
                env.WriteConfig();
                // The stopped flag is set first so that the check after the run shows closing the
                // popup cleared it.
                env.Sql("UPDATE ConfigurationMaster SET IsPOSStopped = 1");
                Ui.Run(ui => Ui.Popup().Close());

                // The query result is compared with a long literal, because a boxed int 0 would
                // not equal the boxed value returned.
                Assert.Equal(0L, env.Sql("SELECT IsPOSStopped FROM ConfigurationMaster"));
            }
        }

        /// <summary>
        /// Seeds one release, optionally inserts a popup row from raw SQL for its two times, and
        /// closes the popup. It then runs the optional action, waits up to the given seconds and
        /// reports whether the form is visible again. The clock timer is stopped through reflection
        /// so it cannot fire after the run.
        /// </summary>
        static bool ShownAgain(StandIns env, string popupRow, int seconds, Action whileHidden = null)
        {
            env.Release("1.0.0.2");
            env.WriteConfig();
            if (popupRow != null) env.Sql("INSERT INTO AutoUpdatePopup (Version, FirstPopupStart, NextPopupTime) VALUES ('1.0.0.2', " + popupRow + ")");
            bool shown = false;
            Ui.Run(ui =>
            {
                var form = Ui.Popup();
                Ui.Find<Button>(form, "btnClose").PerformClick();
                whileHidden?.Invoke();
                Ui.Pump(() => form.Visible, seconds);
                // Visibility is read after the wait, so the popup counts as shown again only if it
                // is visible at that moment.
                shown = form.Visible;
                ((Timer)typeof(frmMessage).GetField("tmrClock", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Stop();
            });
            return shown;
        }

        [Theory]
        [InlineData("0.1", true)]   // 6 minutes left: within the last 10
        [InlineData("3.05", false)] // 3 hours and 3 minutes left
        public void AHiddenPopupShowsAgainWithinTheLastMinutes(string firstPeriodHours, bool shown)
        {
            using (var env = new StandIns())
            {
                env.Sql("UPDATE ConfigurationMaster SET AU_FirstPopupHours = " + firstPeriodHours);
                Assert.Equal(shown, ShownAgain(env, null, 3));
            }
        }

        [Fact]
        public void AHiddenPopupShowsAgainAtTheNextPopupTime()
        {
            using (var env = new StandIns())
            {
                // FirstPopupStart is now and NextPopupTime is one second ahead, so the popup falls
                // due well inside the five-second wait.
                Assert.True(ShownAgain(env, "datetime('now','localtime'), datetime('now','localtime','+1 seconds')", 5));
                var next = (DateTime)env.Sql("SELECT NextPopupTime FROM AutoUpdatePopup");
                // After showing again, the next popup time must move to about thirty minutes
                // ahead; the two-minute window absorbs the test's run time.
                Assert.InRange(next, DateTime.Now.AddMinutes(29), DateTime.Now.AddMinutes(31));
            }
        }

        [Fact]
        public void WithTheServerDownAHiddenPopupStillShowsAgainAtItsTime()
        {
            // StopSql runs after the popup is hidden and before the wait, so the popup must
            // reappear without the database.
            using (var env = new StandIns())
                Assert.True(ShownAgain(env, "datetime('now','localtime'), datetime('now','localtime','+1 seconds')", 5, env.StopSql));
        }

        [Fact]
        public void WithCposDownTheStartShowsNoPopupAndEnds()
        {
            using (var env = new StandIns())
            {
                string log = Path.Combine(StandIns.AppDir, "AutoupdaterLog.txt");
                // The log is deleted first so that only this run's entries are searched.
                File.Delete(log);
                env.WriteConfig();
                env.StopCpos();
                Ui.Run(ui => Ui.Call(Program, "Main"));

                Assert.Contains("Connection refused", File.ReadAllText(log));
            }
        }

        [Theory]
        [InlineData(true, "02:00:00")]
        [InlineData(false, "00:00:00")]
        public void AfterTheFirstPeriodTheClockGivesTheSecondOnlyWithSecondPopupObe(bool secondPopup, string time)
        {
            using (var env = new StandIns())
            {
                env.Release("1.0.0.2");
                env.WriteConfig();
                // The first popup started five hours ago, so the first period is over when the
                // popup opens.
                env.Sql("INSERT INTO AutoUpdatePopup (Version, FirstPopupStart, NextPopupTime) VALUES ('1.0.0.2', datetime('now','localtime','-5 hours'), datetime('now','localtime','+1 hours'))");
                // The marker file is written empty, so only its presence differs between the two
                // cases.
                if (secondPopup) File.WriteAllText(Path.Combine(StandIns.AppDir, "SecondPopup.obe"), "");
                string shown = null;
                Ui.Run(ui => shown = Ui.Find<Label>(Ui.Popup(), "lblTime").Text);

                Assert.Equal(time, shown);
            }
        }

        [Fact]
        public void WithoutAConfigurationRowTheProgramSaysSo()
        {
            using (var env = new StandIns())
            {
                env.WriteConfig();
                env.Sql("DELETE FROM ConfigurationMaster");
                // Only GetConfig is invoked, and exactly one message, the missing-configuration
                // text, must be collected.
                var ui = Ui.Run(u => Ui.Call(Program, "GetConfig"));

                Assert.Equal(new[] { "Configuration Not Exists, Please Contact System Administrator" }, ui.Messages);
            }
        }
    }
}

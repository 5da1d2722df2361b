/*
 * Fills in frmAutoDbConfiguration as a user would and checks what Save and
 * clsAutoConfig.GetConnectionString do with the values. Ui calls OnForm about every 200 ms for
 * each open form, so each handler here guards against acting twice on the same dialog. Most tests
 * start the servers through StandIns; the empty-field theory runs without them.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AutoUpdater.Tests
{
    // Database Configuration: frmAutoDbConfiguration, which clsAutoConfig.GetConnectionString opens while there is no wpf.dll
    public class DbConfigurationTests
    {
        static void Fill(Form form, string server, string user, string password, string database)
        {
            Ui.Find<ComboBox>(form, "cmbServer").Text = server;
            Ui.Find<TextBox>(form, "txtUserName").Text = user;
            Ui.Find<TextBox>(form, "txtPassword").Text = password;
            Ui.Find<TextBox>(form, "txtDbName").Text = database;
            Ui.Find<Button>(form, "btnSave").PerformClick();
        }

        // the user fills the form once; a form still open after that is closed
        static Ui Configure(string server, string user, string password, string database, Action<Ui> steps)
        {
            int tries = 0;
            return Ui.Run(ui =>
            {
                // A failed save leaves the dialog visible, so on a later tick tries is 1 and the
                // dialog is closed. That lets a blocking ShowDialog or GetConnectionString return.
                ui.OnForm = f => { if (f is frmAutoDbConfiguration && f.Visible) { if (tries++ == 0) Fill(f, server, user, password, database); else f.Close(); } };
                steps(ui);
            });
        }

        // at the first start, the program reads its configuration through the connection the dialog tested (from the pool)
        [Fact]
        public void SaveWritesTheConfigurationThatTheProgramThenReads()
        {
            using (var env = new StandIns())
            {
                // GetConfig is private to Program, so it is found by name and called through
                // reflection. It is expected to save wpf.dll, show no message and read a CposApi
                // that points at this test's cPOS port.
                var ui = Configure(env.ServerName, "sa", "pos", "POSDB", u => Ui.Call(typeof(frmMessage).Assembly.GetType("AutoUpdater.Program"), "GetConfig"));

                Assert.True(File.Exists(Path.Combine(StandIns.AppDir, "wpf.dll")));
                Assert.Empty(ui.Messages);
                Assert.Equal("http://127.0.0.1:" + env.CposPort + "/", clsAutoUpdateGlobal.CposApi);
            }
        }

        [Fact]
        public void SaveWithAWrongPasswordShowsTheServersErrorAndWritesNothing()
        {
            using (var env = new StandIns())
            {
                // After the login error, the dialog's second appearance is closed, and
                // GetConnectionString is then expected to throw OperationCanceledException.
                var ui = Configure(env.ServerName, "sa", "wrong", "POSDB", u => Assert.Throws<OperationCanceledException>(() => clsAutoConfig.GetConnectionString()));

                Assert.Contains("Login failed for user 'sa'.", ui.Messages[0]);
                Assert.False(File.Exists(Path.Combine(StandIns.AppDir, "wpf.dll")));
            }
        }

        [Fact]
        public void ServerDropDownListsTheServersThatAnswer()
        {
            // The machine name is passed to the SQL script, so its browser answers with POS-SERVER
            // instead of this host's name.
            using (var env = new StandIns("POS-SERVER"))
            {
                // Points SqlDataSourceEnumerator at the local browser port instead of the
                // broadcast address; it is cleared again before the assertion.
                Environment.SetEnvironmentVariable("POS_SQL_BROWSER", "127.0.0.1:" + env.BrowserPort);
                string[] listed = null;
                Ui.Run(ui =>
                {
                    ui.OnForm = f =>
                    {
                        // The listed != null check makes the drop-down get read once, even though
                        // OnForm keeps firing until the dialog closes.
                        if (!(f is frmAutoDbConfiguration) || !f.Visible || listed != null) return;
                        var combo = Ui.Find<ComboBox>(f, "cmbServer");
                        // OnDropDown is protected, so reflection raises the event that opening the
                        // list would.
                        Ui.Call(combo, "OnDropDown", EventArgs.Empty);
                        listed = combo.Items.Cast<object>().Select(combo.GetItemText).ToArray();
                        f.Close();
                    };
                    new frmAutoDbConfiguration().ShowDialog();
                });
                Environment.SetEnvironmentVariable("POS_SQL_BROWSER", null);

                Assert.Equal(new[] { "POS-SERVER" }, listed);
            }
        }

        /// <summary>
        /// Each row leaves one field empty, or whitespace-only for the user name, and expects that
        /// field's message as the only message box.
        /// </summary>
        [Theory]
        [InlineData("", "sa", "POSDB", "Please Select Server Name")]
        [InlineData("127.0.0.1", " ", "POSDB", "Please Enter User Name")]
        [InlineData("127.0.0.1", "sa", "", "Please Enter Database Name")]
        public void SaveRefusesAnEmptyField(string server, string user, string database, string message)
        {
            // Configure fills the dialog once. The dialog stays open after the refusal and is
            // closed on the next tick, which ends ShowDialog.
            var ui = Configure(server, user, "pos", database, u => new frmAutoDbConfiguration().ShowDialog());

            Assert.Equal(new[] { message }, ui.Messages);
        }

        [Fact]
        public void GetConnectionStringAsksAgainWhenWpfDllIsFromAnotherPC()
        {
            using (var env = new StandIns())
            {
                // wpf.dll is recorded under another PC's name, so GetConnectionString is expected
                // to ask again and, after Fill, to store this machine's name.
                env.WriteConfig("OTHER-PC");
                bool asked = false;
                Ui.Run(ui =>
                {
                    ui.OnForm = f => { if (f is frmAutoDbConfiguration && f.Visible && !asked) { asked = true; Fill(f, env.ServerName, "sa", "pos", "POSDB"); } };
                    clsAutoConfig.GetConnectionString();
                });

                Assert.True(asked);
                Assert.Contains(Environment.MachineName, clsAutoConfig.DecrytString(File.ReadAllText(Path.Combine(StandIns.AppDir, "wpf.dll"))));
            }
        }

        [Fact]
        public void CancellingTheDialogForWpfDllFromAnotherPCAsksNoMore()
        {
            using (var env = new StandIns())
            {
                string wpf = Path.Combine(StandIns.AppDir, "wpf.dll");
                env.WriteConfig("OTHER-PC");
                int asked = 0;
                // a dialog that kept coming back would be ended by wpf.dll going after ten seconds
                using (new System.Threading.Timer(_ => File.Delete(wpf), null, 10000, System.Threading.Timeout.Infinite))
                    Ui.Run(ui =>
                    {
                        // asked grows on every tick on which the dialog is visible, not only the
                        // first, so a final count of 1 shows it was not shown again after being
                        // closed.
                        ui.OnForm = f => { if (f is frmAutoDbConfiguration && f.Visible && asked++ == 0) f.Close(); };
                        Assert.Throws<OperationCanceledException>(() => clsAutoConfig.GetConnectionString());
                    });

                Assert.Equal(1, asked);
                // Cancelling leaves wpf.dll as it was, still naming OTHER-PC.
                Assert.Contains("OTHER-PC", clsAutoConfig.DecrytString(File.ReadAllText(wpf)));
            }
        }
    }
}

/*
 * Exercises the update popup's download and apply buttons end to end, against releases published
 * through StandIns and the download folder beside the programs' folder. The download tests click
 * btnDownload, wait with Ui.Pump for a button to appear, and then check the files under
 * ../download. The apply tests lay out that folder by hand through Apply. They then check
 * services, backups, replaced files, database rows, version files and the restarted POS.
 */
using Pos.Ui.Classes;
using System;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AutoUpdater.Tests
{
    // "Click here to download" and "Apply To POS" of the update popup
    public class DownloadApplyTests
    {
        /// <summary>
        /// Two batches split by a GO line: the first adds the Loyalty column and the second sets
        /// it, so 'on' in a later query shows that both ran in order.
        /// </summary>
        const string Script = "ALTER TABLE ConfigurationMaster ADD COLUMN Loyalty TEXT;\nGO\nUPDATE ConfigurationMaster SET Loyalty = 'on';\n";
        /// <summary>
        /// The folder that holds the programs' folder; download and backup are expected inside it.
        /// </summary>
        static readonly string Parent = Path.GetDirectoryName(StandIns.AppDir);

        [Fact]
        public void DownloadFetchesThePackageAndTheScript()
        {
            using (var env = new StandIns())
            {
                env.Release("1.0.0.1");
                env.Release("1.0.0.2", Script);
                env.WriteConfig();
                bool applyShown = false;
                int progress = 0;
                Ui.Run(ui =>
                {
                    var form = Ui.Popup();
                    Ui.Find<Button>(form, "btnDownload").PerformClick();
                    var apply = Ui.Find<Button>(form, "btnApplyToPos");
                    // The apply button appears only later, so the UI thread is pumped until it
                    // does, for at most Pump's default of 120 seconds.
                    Ui.Pump(() => apply.Visible);
                    applyShown = apply.Visible;
                    progress = Ui.Find<ProgressBar>(form, "prgMain").Value;
                });

                Assert.True(applyShown);
                Assert.Equal(100, progress);
                // The package must arrive byte for byte under download/Application, and the script
                // under download/Db as <version>.sql.
                Assert.Equal(File.ReadAllBytes(Path.Combine(env.Releases, "1.0.0.2.zip")), File.ReadAllBytes(Path.Combine(Parent, "download", "Application", "1.0.0.2.zip")));
                Assert.Equal(Script, File.ReadAllText(Path.Combine(Parent, "download", "Db", "1.0.0.2.sql")));
            }
        }

        [Fact]
        public void DownloadWaitsWhileAnotherPCIsConnected()
        {
            // A second open connection with another workstation ID, which the download is expected
            // to treat as another PC still using the database.
            using (var env = new StandIns())
            using (var till = new SqlConnection(env.ConnectionString + ";Workstation ID=TILL-2"))
            {
                env.Release("1.0.0.2", Script);
                env.WriteConfig();
                till.Open();
                var ui = Ui.Run(u => Ui.Find<Button>(Ui.Popup(), "btnDownload").PerformClick());

                Assert.Equal(new[] { "Please Close POS Software from Other Network Computer.....!" }, ui.Messages);
                Assert.False(Directory.Exists(Path.Combine(Parent, "download")));
            }
        }

        [Fact]
        public void DownloadStopsWhenTheServerCannotBeChecked()
        {
            using (var env = new StandIns())
            {
                env.Release("1.0.0.2", Script);
                env.WriteConfig();
                Ui.Run(ui =>
                {
                    var form = Ui.Popup();
                    // SQL stops after the popup has been built from it, so only the download's own
                    // check meets the dead server, and nothing may be downloaded.
                    env.StopSql();
                    Ui.Find<Button>(form, "btnDownload").PerformClick();
                });

                Assert.False(Directory.Exists(Path.Combine(Parent, "download")));
            }
        }

        [Fact]
        public void AFailedScriptDownloadOffersDownloadAgainAndNoApply()
        {
            using (var env = new StandIns())
            {
                env.Release("1.0.0.1", Script);
                env.Release("1.0.0.2", Script);
                env.WriteConfig();
                bool applyShown = true, downloadShown = false;
                string status = null;
                Ui.Run(ui =>
                {
                    var form = Ui.Popup();
                    var download = Ui.Find<Button>(form, "btnDownload");
                    var apply = Ui.Find<Button>(form, "btnApplyToPos");
                    download.PerformClick();
                    File.Delete(Path.Combine(env.Releases, "1.0.0.2.sql")); // withdrawn by cPOS while the package downloads
                    // Either button ends the wait: a failed script fetch is expected to bring back
                    // Download, leave Apply hidden and put the 404 in the status label.
                    Ui.Pump(() => apply.Visible || download.Visible);
                    applyShown = apply.Visible;
                    downloadShown = download.Visible;
                    status = Ui.Find<Label>(form, "lblStatus").Text;
                });

                Assert.False(applyShown);
                Assert.True(downloadShown);
                Assert.Contains("404", status);
            }
        }

        // Apply To POS on what Download leaves: 1.0.0.2 (ExeId 2, DbId 1) in ../download
        static Ui Apply(StandIns env, string script)
        {
            env.Release("1.0.0.1");
            env.Release("1.0.0.2", script);
            env.WriteConfig();
            // The path matches POS_SERVICES_DIR as StandIns sets it, so the services controller
            // finds this service running.
            Directory.CreateDirectory(Path.Combine(env.Folder, "services"));
            File.WriteAllText(Path.Combine(env.Folder, "services", "SELSALIN_SYNC_SERVICE1"), "Running");
            // A file under Logs lets the backup test check that Logs is left out of the zip.
            Directory.CreateDirectory(Path.Combine(StandIns.AppDir, "Logs"));
            File.WriteAllText(Path.Combine(StandIns.AppDir, "Logs", "till.log"), "");
            // Copies the release files to where Download puts them, so Apply runs without a
            // download.
            Directory.CreateDirectory(Path.Combine(Parent, "download", "Application"));
            Directory.CreateDirectory(Path.Combine(Parent, "download", "Db"));
            File.Copy(Path.Combine(env.Releases, "1.0.0.2.zip"), Path.Combine(Parent, "download", "Application", "1.0.0.2.zip"));
            File.Copy(Path.Combine(env.Releases, "1.0.0.2.sql"), Path.Combine(Parent, "download", "Db", "1.0.0.2.sql"));
            return Ui.Run(ui =>
            {
                var form = Ui.Popup();
                form.newVersion.DbId = 1;
                Ui.Find<Button>(form, "btnApplyToPos").PerformClick();
            });
        }

        [Fact]
        public void ApplyBacksUpReplacesUpdatesAndStartsThePOS()
        {
            using (var env = new StandIns())
            {
                Apply(env, Script);

                Assert.False(new clsWindowsServiceAuto().serviceIsRunning("SELSALIN_SYNC_SERVICE1"));
                // The backup may sit in any subfolder of App_Bak, but there must be exactly one
                // 1.0.0.1.zip. Its entries are expected to start with the programs' folder name,
                // net48, and to leave out Logs.
                string backup = Directory.GetFiles(Path.Combine(Parent, "backup", "App_Bak"), "1.0.0.1.zip", SearchOption.AllDirectories).Single();
                using (var zip = ZipFile.OpenRead(backup))
                {
                    Assert.Contains(zip.Entries, e => e.FullName == "net48/wpf.dll");
                    Assert.DoesNotContain(zip.Entries, e => e.FullName.Contains("Logs/"));
                }
                // The database backup is gzipped. The SQL script keeps its data as an SQLite file,
                // whose header makes up the first line.
                string dbBackup = Directory.GetFiles(Path.Combine(Parent, "backup", "Db_Bak"), "1.0.0.1_*.bak.gz").Single();
                using (var gz = new StreamReader(new GZipStream(File.OpenRead(dbBackup), CompressionMode.Decompress)))
                    Assert.StartsWith("SQLite format 3", gz.ReadLine());
                Assert.Equal("POS 1.0.0.2", File.ReadAllText(Path.Combine(StandIns.AppDir, "ReadMe.txt")));
                Assert.Equal("1.0.0.2 2 1 on 0", env.Sql("SELECT CurrentVersion || ' ' || CurrentExeId || ' ' || CurrentDbId || ' ' || Loyalty || ' ' || IsPOSStopped FROM ConfigurationMaster"));
                Assert.Contains("\"ExeId\":2", File.ReadAllText(Path.Combine(StandIns.AppDir, "Versioninfo.info")));
                Assert.Contains("\"ExeId\": \"2\", \"DbId\": \"1\"", File.ReadAllText(Path.Combine(env.Folder, "cpos", "stores.json")));
                // The release's Pos.Ui.exe writes the marker when it runs, which may be after
                // Apply returns, so up to 20 seconds are allowed.
                Ui.Pump(() => File.Exists(Path.Combine(env.Folder, "Pos.Ui.started")), 20);
                Assert.True(File.Exists(Path.Combine(env.Folder, "Pos.Ui.started")));
            }
        }

        [Fact]
        public void AFailingScriptBatchShowsItsErrorAndKeepsTheVersion()
        {
            using (var env = new StandIns())
            {
                var ui = Apply(env, "UPDATE ConfigurationMaster SET CposApiKey = 'key';\nGO\nUPDATE NoSuchTable SET x = 1;\n");

                Assert.Contains(ui.Messages, m => m.Contains("NoSuchTable") && m.Contains("Error In Database Updation"));
                Assert.Equal("1.0.0.1 key", env.Sql("SELECT CurrentVersion || ' ' || CposApiKey FROM ConfigurationMaster"));
                Assert.False(File.Exists(Path.Combine(StandIns.AppDir, "Versioninfo.info")));
            }
        }

        [Fact]
        public void AFileThatCannotBeReplacedStopsApplyBeforeTheVersionIsRecorded()
        {
            using (var env = new StandIns())
            {
                string readMe = Path.Combine(StandIns.AppDir, "ReadMe.txt");
                File.WriteAllText(readMe, "POS 1.0.0.1");
                // The open handle keeps ReadMe.txt from being replaced. Apply must then stop
                // before any version is recorded in the database, in Versioninfo.info or in cPOS.
                using (new FileStream(readMe, FileMode.Open, FileAccess.Read, FileShare.Read)) // held open, as a running program's files are
                    Apply(env, Script);

                Assert.Equal("1.0.0.1", env.Sql("SELECT CurrentVersion FROM ConfigurationMaster"));
                Assert.False(File.Exists(Path.Combine(StandIns.AppDir, "Versioninfo.info")));
                Assert.False(File.Exists(Path.Combine(env.Folder, "cpos", "stores.json")));
            }
        }
    }
}

/*
 * Test plumbing shared by all the test classes. StandIns starts two Python servers on free
 * loopback ports: cPOS, and a SQL Server that also answers as the browser. It prepares releases
 * and wpf.dll, and on Dispose kills both servers and deletes what the programs and tests wrote. Ui
 * runs test steps on one STA thread, with a 200 ms timer that answers message boxes and hands
 * other forms to OnForm. Run blocks until the steps end and rethrows their exception. Tests run
 * one at a time, because both types use process-wide state: AppDir files, environment variables
 * and the static UI thread.
 */
using AutoUpdater.DataAccess;
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AutoUpdater.Tests
{
    // Starts the SQL Server and cPOS stand-ins on free ports with fresh folders, and clears what a
    // test leaves in the programs' folder (Application.StartupPath) and beside it.
    sealed class StandIns : IDisposable
    {
        public static readonly string AppDir = Application.StartupPath;
        /// <summary>
        /// A new folder for each instance, so releases, server data and service files never mix
        /// between tests.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pos-tests-" + Guid.NewGuid().ToString("N"));
        public readonly int SqlPort = FreePort(), CposPort = FreePort(), BrowserPort = FreePort();
        readonly List<Process> processes = new List<Process>();

        public StandIns(string machineName = null)
        {
            Directory.CreateDirectory(Releases);
            // cPOS starts first because the SQL script is given its URL; StopCpos and StopSql rely
            // on this order in processes.
            Start("cpos/cpos_server.py", "--port " + CposPort + " --releases " + Releases + " --data " + Path.Combine(Folder, "cpos"));
            Start("sqlserver/tds_server.py", "--port " + SqlPort + " --data " + Path.Combine(Folder, "sql") + " --cpos-api http://127.0.0.1:" + CposPort + "/ --browser-port " + BrowserPort
                + (machineName == null ? "" : " --machine-name " + machineName));
            // The services controller reads this variable, so each test gets its own service
            // files.
            Environment.SetEnvironmentVariable("POS_SERVICES_DIR", Path.Combine(Folder, "services"));
            // Clears the static Con of clsGenericDalAutoUpdate, here and in Dispose, so nothing
            // set against an earlier test's server carries over.
            clsGenericDalAutoUpdate.Con = null;
        }

        public string Releases { get { return Path.Combine(Folder, "releases"); } }
        public string ServerName { get { return "127.0.0.1," + SqlPort; } }
        /// <summary>
        /// Pooling=false keeps the tests' own queries from leaving open connections to a server
        /// that is later killed.
        /// </summary>
        public string ConnectionString { get { return "Data Source=" + ServerName + ";Initial Catalog=POSDB;User ID=sa;Password=pos;Pooling=false"; } }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port, which is read and then released for
        /// a server script to take.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        void Start(string script, string args)
        {
            string stubs = AppDir;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
            var p = Process.Start(new ProcessStartInfo("python3", Path.Combine(stubs, "stubs", script) + " " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            processes.Add(p);
            // Reading stderr asynchronously keeps a full pipe from blocking the server.
            p.BeginErrorReadLine(); // the stand-ins' request log
            // Blocks until the script prints its first line, so the server is listening before the
            // test goes on.
            p.StandardOutput.ReadLine(); // "... listening on ..."
        }

        // wpf.dll as the Database Configuration form writes it
        public void WriteConfig(string pcName = null)
        {
            // Saved with its schema and encrypted by clsAutoConfig.EncryptString. pcName defaults
            // to this machine; another name makes wpf.dll look as if it came from another PC.
            var tbl = new System.Data.DataTable("DbInfo");
            foreach (string column in new[] { "sName", "uName", "uPassword", "uDbName", "uPCName" }) tbl.Columns.Add(column);
            tbl.Rows.Add(ServerName, "sa", "pos", "POSDB", pcName ?? Environment.MachineName);
            var writer = new StringWriter();
            tbl.WriteXml(writer, System.Data.XmlWriteMode.WriteSchema);
            File.WriteAllText(Path.Combine(AppDir, "wpf.dll"), clsAutoConfig.EncryptString(writer.ToString()));
        }

        public object Sql(string text)
        {
            using (var conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                // ExecuteScalar returns the first column of the first row, so callers select a
                // single value.
                return new SqlCommand(text, conn).ExecuteScalar();
            }
        }

        // <version>.zip: POS/Pos.Ui.exe, a stand-in of the POS that writes Pos.Ui.started when it starts, and POS/ReadMe.txt
        public void Release(string version, string script = null)
        {
            string pos = Path.Combine(Folder, version, "POS");
            Directory.CreateDirectory(pos);
            var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(pos, "Pos.Ui.exe") };
            string marker = Path.Combine(Folder, "Pos.Ui.started").Replace("\\", "\\\\");
            new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options, "class P { static void Main() { System.IO.File.WriteAllText(\"" + marker + "\", \"\"); } }");
            File.WriteAllText(Path.Combine(pos, "ReadMe.txt"), "POS " + version);
            // Zipping the version folder rather than POS makes every entry start with POS/.
            ZipFile.CreateFromDirectory(Path.GetDirectoryName(pos), Path.Combine(Releases, version + ".zip"));
            if (script != null) File.WriteAllText(Path.Combine(Releases, version + ".sql"), script);
        }

        // the cPOS stand-in, or the SQL Server's, stops answering
        public void StopCpos() { Stop(processes[0]); }
        public void StopSql() { Stop(processes[1]); }

        static void Stop(Process p)
        {
            if (!p.HasExited) { p.Kill(); p.WaitForExit(); }
        }

        public void Dispose()
        {
            foreach (var p in processes) Stop(p);
            clsGenericDalAutoUpdate.Con = null;
            // Drops pooled connections to the killed SQL server, so the next test does not reach
            // its new server through stale ones.
            SqlConnection.ClearAllPools();
            foreach (string f in new[] { "wpf.dll", "Versioninfo.info", "SecondPopup.obe", "Pos.Ui.exe", "ReadMe.txt" }) File.Delete(Path.Combine(AppDir, f));
            // Path.Combine returns its second argument when that is absolute, so AppDir/Logs and
            // Folder are deleted as given, while download and backup are taken beside AppDir.
            foreach (string d in new[] { "download", "backup", Path.Combine(AppDir, "Logs"), Folder })
            {
                string dir = Path.Combine(Path.GetDirectoryName(AppDir), d);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }

    // Runs a test's steps on a UI thread of their own, as a user at the screen: it answers each message
    // box the code shows, keeping its text, and hands the other open forms to OnForm.
    sealed class Ui
    {
        public readonly List<string> Messages = new List<string>();
        public Action<Form> OnForm = f => { };
        /// <summary>
        /// answered keeps a message box that stays open across ticks from being recorded twice.
        /// seen collects every form met, so Run can dispose of them.
        /// </summary>
        readonly HashSet<Form> answered = new HashSet<Form>(), seen = new HashSet<Form>();

        // one UI thread for all tests, as in the programs: Mono's WindowsFormsSynchronizationContext
        // posts to the thread that first used it
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static readonly Thread thread = StartThread();

        static Thread StartThread()
        {
            var t = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return t;
        }

        public static Ui Run(Action<Ui> steps)
        {
            var ui = new Ui();
            ExceptionDispatchInfo error = null;
            var finished = new ManualResetEventSlim();
            // The steps run as a work item on the shared thread. The caller waits on finished and
            // rethrows any exception with its original stack.
            work.Add(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                // Modal dialogs and message boxes keep pumping messages, so this timer still fires
                // while a step is blocked in one. BeginInvoke runs Act after the tick has
                // finished.
                timer.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.BeginInvoke(new Action(() => ui.Act(f))); };
                timer.Start();
                try { steps(ui); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                timer.Dispose();
                Application.DoEvents(); // takes the quit of an Application.ExitThread, which would end the next test's dialog
                foreach (Form f in Application.OpenForms.Cast<Form>().Concat(ui.seen).ToArray()) f.Dispose(); // else Mono's finalizer fails on them
                finished.Set();
            });
            finished.Wait();
            if (error != null) error.Throw();
            return ui;
        }

        void Act(Form f)
        {
            if (f.IsDisposed) return;
            seen.Add(f);
            // Mono's message box is recognised by its type name, and its text is read from a
            // private field.
            if (f.GetType().Name != "MessageBoxForm") OnForm(f);
            else if (answered.Add(f))
            {
                Messages.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                f.Close();
            }
        }

        public static void Pump(Func<bool> until, int seconds = 120)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Gives up silently at the deadline, so callers assert on the condition afterwards.
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // the update popup as Program.Main opens it
        public static frmMessage Popup()
        {
            Type program = typeof(frmMessage).Assembly.GetType("AutoUpdater.Program");
            Call(program, "GetConfig");
            var form = new frmMessage((clsVersionInfo)Call(program, "GetCurrentVersion"), (clsVersionInfo)Call(program, "GetNewVersion"));
            form.Show();
            return form;
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            // Searches nested controls too; a name that is not found throws at the [0] index.
            return (T)form.Controls.Find(name, true)[0];
        }

        // a private handler or method of the programs' own classes
        public static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            // A Type target calls a static method with no instance; otherwise the object's own
            // type is searched, public or not.
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).Invoke(target is Type ? null : target, args);
        }
    }
}

/*
 * Shows an update prompt for a newer POS version in the screen corner, counts down to a deadline
 * taken from the database, and brings itself forward at times the server sets. Clicking Download
 * first checks whether this PC may update and stops the POS-related processes. It then runs a
 * chain in which each step starts the next: fetch the download URLs, download the application zip,
 * fetch database info, download the SQL script, then reveal Apply To POS. Applying backs up the
 * application folder and the database, unpacks the zip over the application folder, runs the
 * script batch by batch, records the new version and restarts POS.
 */
using AutoUpdater.DataAccess;
using Pos.Ui.Classes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Threading;
using System.ServiceProcess;
using AutoUpdater.ViewModel;

namespace AutoUpdater
{
    public partial class frmMessage : Form
    {
        /// <summary>
        /// Time at which the countdown next forces the form to the front. It is fetched again from
        /// the database each time it is reached.
        /// </summary>
        private DateTime NextPopupDisplayTime;
        

        public frmMessage()
        {
            InitializeComponent();

            // Sixty seconds. Each tmr tick only calls Show, so the form reappears if it was
            // hidden.
            int TimeInMilliSeconds = 1000 * 60;
            tmr.Interval = TimeInMilliSeconds * 1;
            tmr.Tick += new EventHandler(tmr_Tick);
        }

        /// <summary>
        /// Stores both versions before InitializeComponent, so Load can read newVersion.VersionNo.
        /// oldVersion names the backup files and newVersion names the downloaded files.
        /// </summary>
        public frmMessage(clsVersionInfo Para_oldVersion, clsVersionInfo Para_NewVersion)
        {
            this.oldVersion = Para_oldVersion;
            this.newVersion = Para_NewVersion;

            InitializeComponent();

            int TimeInMilliSeconds = 1000 * 60;
            tmr.Interval = TimeInMilliSeconds * 1;
            tmr.Tick += new EventHandler(tmr_Tick);
        }

        clsVersionInfo _oldVersion;
        public clsVersionInfo oldVersion
        {
            get { return _oldVersion; }
            set { _oldVersion = value; }
        }
        clsVersionInfo _newVersion;
        public clsVersionInfo newVersion
        {
            get { return _newVersion; }
            set { _newVersion = value; }
        }

        /// <summary>
        /// Set to false when the user declines to close a running POS. ApplyApplicationVersion then
        /// skips the backup, replace and database steps.
        /// </summary>
        bool isContUpdate = true;
        /// <summary>
        /// Minutes before the deadline at which one extra forced display happens. The tick compares
        /// it in seconds, as this value times 60.
        /// </summary>
        Double LastPopupDisplayTime = 0;
        /// <summary>
        /// Ensures that the last-reminder display in tmrClock_Tick fires only once.
        /// </summary>
        bool LastPopup = false;
        /// <summary>
        /// Shared by Load and tmrClock_Tick. The Version set in Load stays on this object when the
        /// tick reuses it for UpdateNextPopupTime.
        /// </summary>
        clsAutoUpdateBAL objBAL = new clsAutoUpdateBAL();
        /// <summary>
        /// True when the other-machine check found matching versions. In that case only the
        /// application files are replaced, and the database backup, script and ConfigurationMaster
        /// update are skipped.
        /// </summary>
        bool ChangeOnlyExe = false;
        System.Windows.Forms.Timer tmr = new System.Windows.Forms.Timer();
        /// <summary>
        /// One-second countdown timer. Load attaches its Tick handler and sets its interval only
        /// when the schedule query returns a row.
        /// </summary>
        System.Windows.Forms.Timer tmrClock = new System.Windows.Forms.Timer();
        /// <summary>
        /// GetDownloadURL fills this, and DownloadExe and DownloadDbFile read it. If the URL
        /// request fails or yields empty text, it keeps its previous contents.
        /// </summary>
        PosAutoUpdateDownloadURL AutoUpdateURL = new PosAutoUpdateDownloadURL();
        

        private void frmMessage_Load(object sender, EventArgs e)
        {
            lblVersionMsg.Text = "A new version of POS (" + newVersion.VersionNo + ") is available for download";

            // Places the borderless form in the bottom-right corner of the primary screen's
            // working area, above the taskbar.
            this.Top = Screen.PrimaryScreen.WorkingArea.Height - this.Height;
            this.Left = Screen.PrimaryScreen.WorkingArea.Width - this.Width;

            try
            {
                // Reads the popup schedule for the new version: next popup time, last-reminder
                // minutes, first deadline and the server's current time. The countdown is the
                // deadline minus ServerDateTime, not minus this PC's clock.
                objBAL.SP_STATUS = "GetFirstPopupStartTime";
                objBAL.Version = newVersion.VersionNo;
                DataTable dt = objBAL.GetDataTable(objBAL);
                if (dt.Rows.Count > 0)
                {
                    NextPopupDisplayTime = Convert.ToDateTime(dt.Rows[0]["AU_NextPopupTime"]);
                    LastPopupDisplayTime = Convert.ToDouble(dt.Rows[0]["AU_LastRemainderBefore"]);
                    // Once the first deadline has passed, a second countdown is shown only if
                    // SecondPopup.obe exists in the application folder. Without that file the
                    // label shows 00:00:00 and tmrClock stays off.
                    if (Convert.ToDateTime(dt.Rows[0]["FirstPopupLimit"]) < Convert.ToDateTime(dt.Rows[0]["ServerDateTime"]))
                    {
                        string strPath = Application.StartupPath + "\\SecondPopup.obe";
                        if (System.IO.File.Exists(strPath))
                        {
                            objBAL.SP_STATUS = "GetSecondPopupStartTime";
                            DataTable dt2 = objBAL.GetDataTable(objBAL);

                            // An empty SecondPopupLimit leaves lblTime blank and the clock off. If
                            // this query returns no rows, Rows[0] throws and the catch hides the
                            // countdown labels.
                            if (Convert.ToString(dt2.Rows[0]["SecondPopupLimit"]) != "")
                            {
                                if (Convert.ToDateTime(dt2.Rows[0]["SecondPopupLimit"]) < Convert.ToDateTime(dt2.Rows[0]["ServerDateTime"]))
                                {
                                    lblTime.Text = "00:00:00";
                                    tmrClock.Enabled = false;
                                }
                                else
                                {
                                    // The span is turned into h:m:s text and parsed again to get
                                    // leading zeros. For example, 1 h 5 min 9 s gives "1:5:9",
                                    // which displays as 01:05:09. Only Hours, Minutes and Seconds
                                    // are used, so whole days in the span are not shown.
                                    TimeSpan ts = Convert.ToDateTime(dt2.Rows[0]["SecondPopupLimit"]).Subtract(Convert.ToDateTime(dt2.Rows[0]["ServerDateTime"]));
                                    string strRemainingTime = String.Format("{0}:{1}:{2}", ts.Hours, ts.Minutes, ts.Seconds);
                                    lblTime.Text = Convert.ToDateTime(strRemainingTime).ToString("HH:mm:ss");
                                    tmrClock.Enabled = true;
                                }
                            }
                        }
                        else
                            lblTime.Text = "00:00:00";
                    }
                    else
                    {
                        TimeSpan ts = Convert.ToDateTime(dt.Rows[0]["FirstPopupLimit"]).Subtract(Convert.ToDateTime(dt.Rows[0]["ServerDateTime"]));
                        string strRemainingTime = String.Format("{0}:{1}:{2}", ts.Hours, ts.Minutes, ts.Seconds);
                        lblTime.Text = Convert.ToDateTime(strRemainingTime).ToString("HH:mm:ss");
                        tmrClock.Enabled = true;
                    }
                    

                    // From here on the label text itself holds the remaining time. Each tick
                    // parses it and writes it back.
                    tmrClock.Tick += new EventHandler(tmrClock_Tick);
                    tmrClock.Interval = 1000;

                }
                else
                {
                    // No schedule row exists for this version, so the countdown is hidden and
                    // never started.
                    lblTime.Visible = label2.Visible = false;
                }
            }
            catch
            {
                // Any query or conversion failure above, such as a DBNull date that
                // Convert.ToDateTime rejects, also just hides the countdown.
                lblTime.Visible = label2.Visible = false;
            }
        }
        private void tmrClock_Tick(object sender, EventArgs e)
        {


            // At 00:00:00 the tick does nothing further, so neither popup check below runs after
            // the countdown ends.
            if (lblTime.Text != "00:00:00")
            {
                DateTime newTime = Convert.ToDateTime(lblTime.Text).AddSeconds(-1);
                lblTime.Text = newTime.ToString("HH:mm:ss");

                // Compares the local clock with the stored popup time. If the UpdateNextPopupTime
                // query fails, NextPopupDisplayTime stays the same, so this branch runs and shows
                // the form again on every tick.
                if (System.DateTime.Now >= NextPopupDisplayTime && Convert.ToString(NextPopupDisplayTime).Trim() != "")
                {
                    objBAL.SP_STATUS = "UpdateNextPopupTime";
                    try
                    {
                        DataTable dt = objBAL.GetDataTable(objBAL);
                        NextPopupDisplayTime = Convert.ToDateTime(dt.Rows[0]["AU_NextPopupTime"]);
                    }
                    catch (Exception Ex)
                    {
                        WriteAutoUpdaterLog.WriteLog(Ex);
                    }
                    this.TopMost = true;
                    this.Show();
                }
                if (LastPopup == false)
                {
                    // Remaining time is converted to seconds. For example, with
                    // AU_LastRemainderBefore at 15, 00:14:59 is 899 seconds, which is not above
                    // 900, so the form is shown and LastPopup prevents a repeat.
                    if ((newTime.Hour * 3600) + (newTime.Minute * 60) + newTime.Second <= LastPopupDisplayTime * 60)
                    {
                        LastPopup = true;
                        this.TopMost = true;
                        this.Show();
                    }
                }
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Hides rather than closes the form, so FormClosing (which sends StartPOS) does not
            // run, and the tray icon and timers keep working.
            this.Hide();
        }

        private void btnDownload_Click(object sender, EventArgs e)
        {
            try
            {

                // If DbCreation is running, the updater ends its message loop instead of waiting
                // for it to close.
                if (IsCurrentRunning("DbCreation.exe", "DbCreation") == true)
                {
                    System.Windows.Forms.MessageBox.Show("DbCreation.exe is currently in use; please close it so that the version can be updated.", "POS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Application.ExitThread();
                    return;
                }
                tmrClock.Enabled = false;
                ChangeOnlyExe = false;
                clsAutoUpdateBAL Obj = new clsAutoUpdateBAL();
                // FindPCName receives the database name from the connection string;
                // SqlConnection.Database reports the configured catalog without opening a
                // connection. Table 0 holds the two names compared below. Any rows in table 2
                // block the update when the names match. Otherwise, table 1's two columns must
                // match.
                Obj.SP_STATUS = "FindPCName";
                SqlConnection DbConn = new SqlConnection(clsAutoConfig.GetConnectionString());
                Obj.Filename = DbConn.Database;
                DataSet ds = Obj.GetDataSet(Obj);

                DataTable dt = ds.Tables[0];
              
                // If table 0 has no rows, neither check runs and the full update, database
                // included, goes ahead.
                if (dt.Rows.Count > 0)
                {
                    // Both values are trimmed and upper-cased before comparing, so "pos-srv " and
                    // "POS-SRV" count as equal.
                    if (Convert.ToString(dt.Rows[0][0]).Trim().ToUpper() == Convert.ToString(dt.Rows[0][1]).Trim().ToUpper())
                    {
                        WriteAutoDownloaderLog.WriteLog("Local PC Name & Server Name are Same...!");

                        DataTable dtFromServer = ds.Tables[2];
                        if (dtFromServer.Rows.Count > 0)
                        {
                            System.Windows.Forms.MessageBox.Show("Please Close POS Software from Other Network Computer.....!", "POS", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            return;
                        }
                    }
                    else
                    {
                        
                        WriteAutoDownloaderLog.WriteLog("Local PC Name & Server Name are Diff.");

                        // On a machine whose name differs, the update continues only when table
                        // 1's first row has equal columns. An empty table 1 throws here, and the
                        // catch stops the download.
                        DataTable dtFromServer = ds.Tables[1];
                        if (Convert.ToString(dtFromServer.Rows[0][0]).Trim().ToUpper() == Convert.ToString(dtFromServer.Rows[0][1]).Trim().ToUpper())
                        {
                            WriteAutoDownloaderLog.WriteLog("Version Update Complited On Server.");

                            ChangeOnlyExe = true;
                        }
                        else
                        {
                            WriteAutoDownloaderLog.WriteLog("Please update the Software on Server Machine.");

                            System.Windows.Forms.MessageBox.Show("Please update the Software on Server Machine.....!", "POS", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            return;
                        }
                    }

                }
            }
            catch(Exception Ex)
            {
                // Any failure in these checks, such as a DataSet with fewer tables than expected,
                // is logged and stops the download.
                WriteAutoDownloaderLog.WriteLog(Ex);
                return;
            }
            try
            {
                isContUpdate = true;
                // Declining leaves POS running, sends StartPOS and clears isContUpdate, so a later
                // Apply changes no files or database.
                if (IsCurrentRunning() == true)
                {
                    if (System.Windows.Forms.MessageBox.Show("POS System is currently in use, You Want Exists", "POS", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        PrintStatus("1. POS UI is stopping...!");

                        // Process names are reported without the .exe extension, so the fallback
                        // lookup without it is the one that usually finds the processes.
                        Process[] Posprocess = Process.GetProcessesByName("Pos.Ui.exe");
                        if (Posprocess.Length == 0)
                        {
                            Posprocess = Process.GetProcessesByName("Pos.Ui");
                        }

                        foreach (Process p in Posprocess)
                        {
                            p.Kill();
                        }
                        isContUpdate = true;

                        PrintStatus("2. POS UI stopped...!");

                    }
                    else
                    {
                        clsAutoUpdateBAL objAu = new clsAutoUpdateBAL();
                        objAu.SP_STATUS = "StartPOS";
                        objAu.DataOpration(objAu);
                        isContUpdate = false;
                        return;
                    }
                }
                // The helper processes are killed without asking, in a fixed order, before
                // anything is downloaded.
                PrintStatus("3. Sync Exe is stopping...!");
                Process[] SyncExe = Process.GetProcessesByName("Pos.cPOSSync");
                if (SyncExe.Length == 0)
                {
                    SyncExe = Process.GetProcessesByName("Pos.cPOSSync");
                }
                foreach (Process p in SyncExe)
                {
                    p.Kill();
                }

                PrintStatus("4. Sync Exe Stopped...!");

                PrintStatus("5. AutoDbBackup Exe is stopping...!");
                Process[] Autobackup = Process.GetProcessesByName("Pos.AutoDbBackup.exe");
                if (Autobackup.Length == 0)
                {
                    Autobackup = Process.GetProcessesByName("Pos.AutoDbBackup");
                }
                foreach (Process p in Autobackup)
                {
                    p.Kill();
                }

                PrintStatus("6. AutoDbBackup Exe stopped...!");

                PrintStatus("7. CloudBackup Exe is stopping...!");
                Process[] CloudBackup = Process.GetProcessesByName("Pos.CloudBackup.exe");
                if (CloudBackup.Length == 0)
                {
                    CloudBackup = Process.GetProcessesByName("Pos.CloudBackup");
                }
                foreach (Process p in CloudBackup)
                {
                    p.Kill();
                }

                PrintStatus("8. CloudBackup Exe stopped...!");

                PrintStatus("9. EmailScheduler Exe is stopping...!");
                Process[] EmailSchedule = Process.GetProcessesByName("Pos.EmailScheduler.exe");
                if (EmailSchedule.Length == 0)
                {
                    EmailSchedule = Process.GetProcessesByName("Pos.EmailScheduler");
                }
                foreach (Process p in EmailSchedule)
                {
                    p.Kill();
                }

                PrintStatus("10. EmailScheduler Exe stopped...!");

                
                // Both buttons stay hidden while the downloads run. DownloadFailed brings Download
                // back, and a successful database download brings Apply back.
                btnApplyToPos.Visible = btnDownload.Visible = false;
                
                // Refresh is needed because this handler runs on the UI thread, and nothing
                // repaints until it returns.
                Thread.Sleep(1000);
                btnDownload.Refresh();
                btnApplyToPos.Refresh();
                // GetDownloadURL blocks until AutoUpdateURL is filled. DownloadExe only starts the
                // transfer, and the rest continues in the completion handlers. Exceptions from
                // GetDownloadURL, such as bad compressed data, are logged by the catch below.
                GetDownloadURL();
                DownloadExe();
               
            }
            catch (Exception Ex)
            {
                WriteAutoDownloaderLog.WriteLog(Ex);

            }
        }
        private void GetDownloadURL()
        {
            using (var httpClient = new HttpClient())
            {

                httpClient.BaseAddress = new Uri(clsAutoUpdateGlobal.CposApi);
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));




                PrintStatus("1.1 Trying to connect CPOS to download URL...!");
                // Blocks on .Result. A non-success status skips the parsing, leaving AutoUpdateURL
                // as it was for DownloadExe.
                var respones = httpClient.GetAsync("api/file/getdownloadurl?storeCode=" + clsAutoUpdateGlobal.StoreCode).Result;
                if (respones.IsSuccessStatusCode)
                {
                    var responseData = respones.Content.ReadAsStringAsync().Result;

                    APIResoponse Response = null;
                    // The text is encoded as UTF-16 bytes, and DataContractJsonSerializer detects
                    // that encoding from the stream.
                    using (MemoryStream stream1 = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(responseData)))
                    {
                        DataContractJsonSerializer ser1 = new DataContractJsonSerializer(typeof(APIResoponse));
                        Response = ser1.ReadObject(stream1) as APIResoponse;
                    }


                    // data.list carries base64-encoded gzip data whose decompressed text is the
                    // JSON for the two URLs. A null Response or data member makes this line throw.
                    var uncompressedJson = DecompressRequest(Response.data.list);

                    if (uncompressedJson != "")
                    {
                        PosAutoUpdateDownloadURL posAutoUpdateDownloadURL = null;

                        using (MemoryStream stream1 = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(uncompressedJson)))
                        {
                            DataContractJsonSerializer ser1 = new DataContractJsonSerializer(typeof(PosAutoUpdateDownloadURL));
                            posAutoUpdateDownloadURL = ser1.ReadObject(stream1) as PosAutoUpdateDownloadURL;
                        }
                        AutoUpdateURL.ExeFileURL = posAutoUpdateDownloadURL.ExeFileURL;
                        AutoUpdateURL.DbFileURL = posAutoUpdateDownloadURL.DbFileURL;
                        PrintStatus("2. URL Downloaded...!");
                    }



                }
            }
        }
        private void CheckDbInfo()
        {
            try
            {
                PrintStatus("Checking database information...!");

                using (var httpClient = new HttpClient())
                {
                    httpClient.BaseAddress = new System.Uri(clsAutoUpdateGlobal.CposApi);
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));


                    PrintStatus("Trying to Get database Info....!");
                    // Blocks on .Result. A non-success status ends this method without downloading
                    // the database file.
                    var respones = httpClient.GetAsync("api/file/getDBfiles?storeCode=" + clsAutoUpdateGlobal.StoreCode ?? "").Result;
                    if (respones.IsSuccessStatusCode)
                    {
                        var responseData = respones.Content.ReadAsStringAsync().Result;

                        ClsDbInfo dbInfo = null;
                        using (MemoryStream stream1 = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(responseData)))
                        {
                            DataContractJsonSerializer ser1 = new DataContractJsonSerializer(typeof(ClsDbInfo));
                            dbInfo = ser1.ReadObject(stream1) as ClsDbInfo;
                        }
                        // The id becomes newVersion.DbId, which is later written to
                        // ConfigurationMaster and sent to cPOS. With no dbInfo, the database
                        // download never starts and Apply To POS is never shown.
                        if(dbInfo!=null)
                        {
                            newVersion.DbId = (int)dbInfo.id;
                            PrintStatus("Trying to Download Database File...!");
                            DownloadDbFile(dbInfo.filepath, dbInfo.filename);
                        }

                    }
                }
            }
            catch (Exception Ex)
            {
                // Failures are only logged, so a failure here also leaves Apply To POS hidden.
                WriteAutoDownloaderLog.WriteLog(Ex);
            }
        }

        private void DownloadDbFile(string path,string filename)
        {
            try
            {
                prgMain.Visible = true;
                lblProgress.Visible = false;
                using (WebClient myWebClient = new WebClient())
                {
                    DirectoryInfo parent = new DirectoryInfo(Application.StartupPath);
                    // Files go to download\Db beside the application folder, that is, in its
                    // parent. ApplyApplicationVersion later reads <new version>.sql from here, so
                    // the download is only used if filename has that form.
                    string Downloadpath = parent.Parent.FullName + "\\download\\Db\\";
                    if(!Directory.Exists(Downloadpath))
                    {
                        PrintStatus("Creating Databse Directory...!");
                        Directory.CreateDirectory(Downloadpath);
                    }
                    string fn = Downloadpath + filename;
                    if (File.Exists(fn))
                    {
                        PrintStatus("Deleting Database Directory, Basic Path is "+ fn + "");
                        File.Delete(fn);
                    }
                    String fileURL = AutoUpdateURL.DbFileURL;
                    PrintStatus("Download DB File strated...!");
                    // DownloadFileAsync returns as soon as the transfer starts, so the "completed"
                    // status below appears at once. Its events are posted to this UI thread and
                    // run only after this method returns, so handlers attached afterwards still
                    // receive them. Removing each handler before adding it keeps a single
                    // subscription.
                    myWebClient.DownloadFileAsync(new Uri(fileURL), fn);
                    PrintStatus("Download DB File completed...!");
                    myWebClient.DownloadFileCompleted -= new AsyncCompletedEventHandler(httpClient_DownloadDbFileCompleted);
                    myWebClient.DownloadProgressChanged -= new DownloadProgressChangedEventHandler(httpClient_DownloadDbProgressChanged);
                    myWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(httpClient_DownloadDbFileCompleted);
                    myWebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(httpClient_DownloadDbProgressChanged);
                }
            }
            catch (Exception Ex)
            {

                prgMain.Visible = false;
                btnDownload.Enabled = true;
                lblProgress.Visible = false;
                WriteAutoDownloaderLog.WriteLog(Ex);
            }
        }

        private void DownloadExe()
        {
            try
            {
                PrintStatus("3. Downloading Exe...!");
                prgMain.Visible = true;
                lblProgress.Visible = false;
                using (WebClient myWebClient = new WebClient())
                {
                    DirectoryInfo parent = new DirectoryInfo(Application.StartupPath);
                    // The zip is saved as newVersion.FileName, but ApplyApplicationVersion unpacks
                    // <new version>.zip from this folder. FileName is therefore expected to equal
                    // that name.
                    string Downloadpath = parent.Parent.FullName + "\\download\\Application\\";
                    if (!Directory.Exists(Downloadpath))
                    {
                        PrintStatus("4. Creating Directory for Exe...!");
                        Directory.CreateDirectory(Downloadpath);
                    }

                    string fn = Downloadpath + newVersion.FileName;
                    String fileURL = AutoUpdateURL.ExeFileURL;
                    if (File.Exists(fn))
                    {
                        PrintStatus("5. Deleting Basic Path...!");
                        File.Delete(fn);
                    }
                        
                    PrintStatus("6. Downloading Exe from Cloud...!");
                    // Starts the transfer in the same way as DownloadDbFile. On success,
                    // httpClient_DownloadFileCompleted continues the chain with CheckDbInfo.
                    myWebClient.DownloadFileAsync(new Uri(fileURL), fn);
                    PrintStatus("6.1. Downloading Exe from Cloud...!");
                    myWebClient.DownloadFileCompleted -= new AsyncCompletedEventHandler(httpClient_DownloadFileCompleted);
                    myWebClient.DownloadProgressChanged -= new DownloadProgressChangedEventHandler(httpClient_DownloadProgressChanged);
                    myWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(httpClient_DownloadFileCompleted);
                    myWebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(httpClient_DownloadProgressChanged);
                }
            }
            catch (Exception Ex)
            {

                // Startup failures, such as a missing or malformed URL, hide the progress bar and
                // are logged. The Download button stays hidden, because the caller set Visible to
                // false.
                prgMain.Visible = false;
                btnDownload.Enabled = true;
                lblProgress.Visible = false;
                WriteAutoDownloaderLog.WriteLog(Ex);
            }
        }

        /// <summary>
        /// On error, DownloadFailed restores the Download button. On success, the database info
        /// request and the database file download follow.
        /// </summary>
        private void httpClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            btnDownload.Visible = false;
            btnApplyToPos.Visible = false;
            if (e.Error != null)
            {
                DownloadFailed(e.Error);
                return;
            }
            CheckDbInfo();

        }
        private void httpClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            btnDownload.Enabled = false;
            lblProgress.Visible = true;

            // ProgressPercentage runs from 0 to 100, which matches the default range of prgMain,
            // since the designer sets no Minimum or Maximum.
            prgMain.Value = e.ProgressPercentage;
            lblProgress.Text = e.ProgressPercentage.ToString();
        }

        private void httpClient_DownloadDbFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            btnDownload.Visible = false;
            if (e.Error != null)
            {
                DownloadFailed(e.Error);
                return;
            }
            // Apply To POS becomes visible only here, after both downloads have succeeded.
            btnApplyToPos.Visible = true;

            PrintStatus("Click on Apply To POS...!");
        }
        private void DownloadFailed(Exception Ex)
        {
            prgMain.Visible = false;
            lblProgress.Visible = false;
            // Makes Download visible and enabled again, so the user can restart the whole
            // sequence.
            btnDownload.Visible = btnDownload.Enabled = true;
            WriteAutoDownloaderLog.WriteLog(Ex);
            PrintStatus(Ex.Message);
        }

        private void httpClient_DownloadDbProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            btnDownload.Enabled = false;
            lblProgress.Visible = true;

            prgMain.Value = e.ProgressPercentage;
            lblProgress.Text = e.ProgressPercentage.ToString();
        }

        private void btnApplyToPos_Click(object sender, EventArgs e)
        {
            string currentPosPath = Application.StartupPath;
            string InstallerPath = currentPosPath + "\\download";
            clsAutoUpdateBAL objAu = new clsAutoUpdateBAL();

            // POS is told to stop before files and database change. ApplyApplicationVersion sends
            // StartPOS again on success or on an exception, and FormClosing sends it too.
            objAu.SP_STATUS = "StopPOS";
            objAu.DataOpration(objAu);

            ApplyApplicationVersion();
        }

        private void ApplyApplicationVersion()
        {
            bool Err = false;
            string strSQLScript = "";
            SqlConnection Dbcon = null;
            string strConn = clsAutoConfig.GetConnectionString();

            SqlCommand cmd = null;


            PrintStatus("11. Trying to Stop SELSALIN_SYNC_SERVICE1...!");

            // The sync service is stopped before the isContUpdate check, so it is stopped even
            // when the update itself is skipped.
            clsWindowsServiceAuto objService = new clsWindowsServiceAuto();
            objService.stopService("SELSALIN_SYNC_SERVICE1");
            PrintStatus("12. SELSALIN_SYNC_SERVICE1 Stopped ...!");

            // isContUpdate is false only after the user refused to close POS in btnDownload_Click.
            // Then only the SP_AUTO_UPDATE recovery check and the connection cleanup below run.
            if (isContUpdate == true)
            {
                try
                {
                    PrintStatus("13. Working on Path...!");
                    String strActual_Data_Directory = Application.StartupPath;
                    PrintStatus("13.1 " + strActual_Data_Directory);

                    DirectoryInfo parent = new DirectoryInfo(strActual_Data_Directory);
                    PrintStatus("13.2 " + parent.ToString());
                    // CurrentPath is the parent of the application folder. The backup and download
                    // folders sit there, beside the application folder.
                    string CurrentPath = parent.Parent.FullName;
                    PrintStatus("13.3 " + CurrentPath);
                    string BackUpPath = CurrentPath + "\\backup";
                    PrintStatus("13.4 " + BackUpPath);
                    if (!Directory.Exists(BackUpPath))
                    {
                        PrintStatus("13.5 Directory Not found");
                        Directory.CreateDirectory(BackUpPath);
                        PrintStatus("13.6 Directory Created");
                    }
                    #region Application Backup
                    PrintStatus("14. Old Exe's backup Process going on...!");
                    string AppDir = strActual_Data_Directory;
                    PrintStatus("14.1 " + AppDir);
                    // The folder name is the old version, ddMMyyyy and hhmmss. hh is the 12-hour
                    // clock, so 14:05:09 becomes 020509.
                    string DestPath = BackUpPath + "\\App_Bak\\" + oldVersion.VersionNo + "_" + DateTime.Now.ToString("ddMMyyyy") + "_" + DateTime.Now.ToString("hhmmss");
                    PrintStatus("14.2 " + DestPath);
                    if (!Directory.Exists(DestPath))
                    {
                        PrintStatus("14.3 Directory Not found");
                        Directory.CreateDirectory(DestPath);
                        PrintStatus("14.4 Directory Created");
                    }

                    DestPath = DestPath + "\\" + oldVersion.VersionNo + ".zip";
                    PrintStatus("14.5 " + DestPath);
                    // Zips the whole application folder, leaving out any file whose path contains
                    // \Logs\.
                    ZipHelper.CreateFromDirectory(AppDir + "\\", DestPath, CompressionLevel.Fastest, true, Encoding.UTF8, (fileName) => !fileName.Contains("\\Logs\\"));
                    PrintStatus("14.6 Zip Directory Created");
                    #endregion

                    #region Database Backup
                    if (ChangeOnlyExe == false)
                    {

                        PrintStatus("15. Creating Database Backup...!");

                        if (!Directory.Exists(BackUpPath + "\\Db_Bak"))
                        {
                            PrintStatus("15.1 Directory Not found");
                            Directory.CreateDirectory(BackUpPath + "\\Db_Bak");
                            PrintStatus("15.2 Directory Created");
                        }

                        Dbcon = new SqlConnection(strConn);
                        WriteAutoUpdaterLog.WriteLog("Start Db Backup : " + Dbcon.Database);

                        DestPath = BackUpPath + "\\Db_Bak\\" + oldVersion.VersionNo + "_" + DateTime.Now.ToString("ddMMyyyy") + "_" + DateTime.Now.ToString("hhmmss") + ".bak";
                        // Escapes the database name for brackets (a ] becomes ]]) and passes the
                        // file path as a parameter. USE master switches this connection to master.
                        strSQLScript = "USE master BACKUP DATABASE [" + Dbcon.Database.Replace("]", "]]") + "] TO DISK=@BackupPath";



                        if (Dbcon.State == ConnectionState.Closed)
                        {
                            Dbcon.Open();
                        }

                        cmd = new SqlCommand(strSQLScript, Dbcon);
                        // CommandTimeout counts seconds, so the backup may run for about 16.7
                        // minutes before the command fails.
                        cmd.CommandTimeout = 1000;
                        cmd.Parameters.AddWithValue("@BackupPath", DestPath);
                        cmd.ExecuteNonQuery();

                        FileInfo fInfo = new FileInfo(DestPath);
                        // Gzips the .bak into a .bak.gz beside it, then deletes the uncompressed
                        // file.
                        CompressDbFile(fInfo);
                        if (File.Exists(DestPath))
                        {
                            File.Delete(DestPath);
                        }

                    }
                    #endregion



                    PrintStatus("16. Replacing Exe...!");



                    // Expects download\Application\<new version>.zip with a top-level POS folder.
                    // A POS folder left by an earlier extraction is deleted first, because
                    // ExtractToDirectory throws when a file it would write already exists.
                    string Newzippath = CurrentPath + "\\download\\Application\\" + newVersion.VersionNo + ".zip";
                    string TmpDestPath = CurrentPath + "\\download\\Application\\" + newVersion.VersionNo;

                    string TmpOldExeBckUp = CurrentPath + "\\download\\Application\\" + newVersion.VersionNo + "\\POS";
                    if (Directory.Exists(TmpOldExeBckUp))
                    {
                        PrintStatus("16.1. " + TmpOldExeBckUp);
                        Directory.Delete(TmpOldExeBckUp, true);
                        PrintStatus("16.2. " + TmpOldExeBckUp);
                    }
                    System.IO.Compression.ZipFile.ExtractToDirectory(Newzippath, TmpDestPath);

                    PrintStatus("16.3. " + Newzippath + "         " + TmpDestPath);
                    WriteAutoUpdaterLog.WriteLog("Override Path");

                    TmpDestPath += "\\POS";
                    // Overwrites same-named files in the application folder; files found only in
                    // the old installation remain. A copy failure goes to the catch below, after
                    // the backups have already been made.
                    Copy(TmpDestPath, AppDir);

                    PrintStatus("16.4. " + TmpDestPath + "        " + AppDir);


                    if (ChangeOnlyExe == false)
                    {
                        PrintStatus("17. Updating Database...!");
                        // The backup batch switched the old connection to master. A new connection
                        // is therefore used, and the script is prefixed with USE for the
                        // configured database.
                        Dbcon.Close();
                        Dbcon = new SqlConnection(strConn);

                        strSQLScript = System.IO.File.ReadAllText(CurrentPath + "\\download\\Db\\" + newVersion.VersionNo + ".sql");
                        strSQLScript = "USE [" + Dbcon.Database.Replace("]", "]]") + "]" + Environment.NewLine + " GO" + Environment.NewLine + strSQLScript;


                        // Splits on lines that hold only GO, in any case and with surrounding
                        // whitespace. GO is a client-side batch separator that the server does not
                        // accept. The prefix alone becomes a first batch of "USE [db]".
                        IEnumerable<string> commandStrings = Regex.Split(strSQLScript, @"^\s*GO\s*$",
                                             RegexOptions.Multiline | RegexOptions.IgnoreCase);

                        string strLastCommand = "";
                        foreach (string commandString in commandStrings)
                        {
                            // A failing batch sets Err, shows that batch and moves on, so later
                            // batches still run against a partly updated schema.
                            try
                            {
                                if (commandString.Trim() != "")
                                {
                                    strLastCommand = commandString;
                                    if (Dbcon.State == ConnectionState.Closed)
                                    {
                                        Dbcon.Open();
                                    }

                                    cmd = new SqlCommand(commandString, Dbcon);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            catch (Exception CmdEx)
                            {
                                Err = true;
                                System.Windows.Forms.MessageBox.Show("Err : " + strLastCommand + "       Error In Database Updation...!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                WriteAutoUpdaterLog.WriteLog("Err : " + strLastCommand + "     , " + CmdEx);
                            }
                        }
                    }
                    // The UPDATE has no WHERE clause, so every ConfigurationMaster row gets the
                    // new version number and newVersion's ExeId and DbId; DbId is the value
                    // CheckDbInfo set.
                    if (Err == false && ChangeOnlyExe == false)
                    {


                        PrintStatus("18. Updating Version information in DataBase...!");
                        strSQLScript = "Update ConfigurationMaster  Set CurrentVersion=@CurrentVersion,CurrentExeId=@CurrentExeId,CurrentDbId=@CurrentDbId";
                        if (Dbcon.State == ConnectionState.Closed)
                        {
                            Dbcon.Open();
                        }

                        SqlCommand cmdAU = new SqlCommand(strSQLScript, Dbcon);
                        cmdAU.CommandType = CommandType.Text;
                        cmdAU.CommandTimeout = 1000;
                        cmdAU.Parameters.AddWithValue("@CurrentVersion", newVersion.VersionNo);
                        cmdAU.Parameters.AddWithValue("@CurrentExeId", newVersion.ExeId);
                        cmdAU.Parameters.AddWithValue("@CurrentDbId", newVersion.DbId);

                       cmdAU.ExecuteNonQuery();
                    }

                    // On success: StartPOS, rewrite Versioninfo.info, report the ids to cPOS, then
                    // launch the new Pos.Ui.exe. An exception in any of these steps skips the rest
                    // and goes to the catch.
                    if (Err == false)
                    {
                        clsAutoUpdateBAL objAu = new clsAutoUpdateBAL();
                        objAu.SP_STATUS = "StartPOS";
                        objAu.DataOpration(objAu);

                        SetNewVersion(newVersion);
                        UpdateLatestVerionTocPOS();
                        System.Diagnostics.Process.Start(strActual_Data_Directory + "\\Pos.Ui.exe");
                    }

                    // Ends the message loop whether or not Err is set. This method still runs to
                    // its end, so the recovery and connection close below still happen.
                    Application.ExitThread();
                }
                catch (Exception Ex)
                {
                    // Reports the message, sends StartPOS and logs. ExitThread was not reached, so
                    // the form stays open.
                    PrintStatus(Ex.Message);
                    clsAutoUpdateBAL objAu = new clsAutoUpdateBAL();
                    objAu.SP_STATUS = "StartPOS";
                    objAu.DataOpration(objAu);
                    WriteAutoUpdaterLog.WriteLog(Ex.Message);
                }
            }


            // After any failed batch, strSQLScript still holds the whole prefixed script. The
            // first batch that creates SP_AUTO_UPDATE is found, any existing procedure is dropped,
            // and that batch is run again on its own.
            if (Err == true)
            {
                IEnumerable<string> commandStrings = Regex.Split(strSQLScript, @"^\s*GO\s*$",
                               RegexOptions.Multiline | RegexOptions.IgnoreCase);

                foreach (string commandString in commandStrings)
                {
                    if (commandString.Contains("CREATE PROC [dbo].[SP_AUTO_UPDATE]"))
                    {
                        string sp = "IF EXISTS (SELECT * FROM sysobjects WHERE  id = object_id(N'[dbo].[SP_AUTO_UPDATE]') and OBJECTPROPERTY(id, N'IsProcedure') = 1 ) " +
                                    "BEGIN    DROP PROCEDURE[dbo].[SP_AUTO_UPDATE] END";

                        if (Dbcon.State == ConnectionState.Closed)
                        {
                            Dbcon.Open();
                        }

                        SqlCommand cmdDrop = new SqlCommand(sp, Dbcon);
                        cmdDrop.ExecuteNonQuery();


                        if (commandString.Trim() != "")
                        {
                            if (Dbcon.State == ConnectionState.Closed)
                            {
                                Dbcon.Open();
                            }


                            SqlCommand cmdCreate = new SqlCommand(commandString, Dbcon);
                            cmdCreate.ExecuteNonQuery();
                            break;
                        }
                    }
                }
            }
            // Dbcon is null when ChangeOnlyExe was set or isContUpdate was false, because it is
            // only created for the database work.
            if (Dbcon != null)
            {
                Dbcon.Close();
            }
        }

        private void PrintStatus(string Msg)
        {
            WriteAutoUpdaterLog.WriteLog(Msg);
           
            lblStatus.Text = Msg;
            // Each status pauses the UI thread for one second, then Refresh paints the label,
            // because the calling handlers block the message loop. Every status line therefore
            // adds a second to the update.
            Thread.Sleep(1000);
            lblStatus.Refresh();
        }

        /// <summary>
        /// Tries the name with the extension and then without it. By default it checks for the POS
        /// UI process.
        /// </summary>
        private bool IsCurrentRunning(string Exe = "Pos.Ui.exe", string Exe2 = "Pos.Ui")
        {
            bool posRunning = false;
            Process[] Posprocess = Process.GetProcessesByName(Exe);
            if (Posprocess.Length == 0)
            {
                Posprocess = Process.GetProcessesByName(Exe2);
            }

            if (Posprocess.Length != 0)
            {
                posRunning = true;
            }
            return posRunning;
        }

        private void ntfyUpdate_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.Show();
        }

        private void tmr_Tick(object sender, EventArgs e)
        {
            this.Show();
        }

        private void Copy(string sourceDirectory, string targetDirectory)
        {
            try
            {
                WriteAutoUpdaterLog.WriteLog("Start Copy");
                DirectoryInfo diSource = new DirectoryInfo(sourceDirectory);
                DirectoryInfo diTarget = new DirectoryInfo(targetDirectory);
                WriteAutoUpdaterLog.WriteLog("Start Copy All");
                CopyAll(diSource, diTarget);
                WriteAutoUpdaterLog.WriteLog("End Copy All");
            }
            catch (Exception Ex)
            {
                WriteAutoUpdaterLog.WriteLog(Ex);
                // Logs and rethrows, so ApplyApplicationVersion's catch ends the update.
                throw;
            }
        }

        private void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            try
            {
                Directory.CreateDirectory(target.FullName);

               // Copy each file into the new directory.
                foreach (FileInfo fi in source.GetFiles())
                {
                    fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
                }

                // Copy each subdirectory using recursion.
                foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
                {
                    DirectoryInfo nextTargetSubDir =
                        target.CreateSubdirectory(diSourceSubDir.Name);
                    CopyAll(diSourceSubDir, nextTargetSubDir);
                }

            }
            catch (Exception Ex)
            {
                // Each recursion level logs before rethrowing. A failure two folders deep is
                // therefore logged by three CopyAll frames and once more by Copy.
                WriteAutoUpdaterLog.WriteLog(Ex);
                throw;
            }


        }

        private void SetNewVersion(clsVersionInfo currentVersion)
        {
            string Path = Application.StartupPath + "\\Versioninfo.info";

            // Writes only DataMember members, so VersionNo comes from clsVersionInfo's private
            // field. The JSON holds VersionNo, ExeId, DbId, FileName and Path, and it overwrites
            // Versioninfo.info in the application folder.
            DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(clsVersionInfo));
            MemoryStream memStr = new MemoryStream();
            dataContractJsonSerializer.WriteObject(memStr, currentVersion);
            memStr.Position = 0;
            StreamReader sr = new StreamReader(memStr);
            string jsonData = sr.ReadToEnd();
            sr.Close();
            memStr.Close();

            System.IO.File.WriteAllText(Path, jsonData);
        }

        private void UpdateLatestVerionTocPOS()
        {
            using (var httpClient = new HttpClient())
            {

                httpClient.BaseAddress = new Uri(clsAutoUpdateGlobal.CposApi);
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Reports the new ExeId and DbId for this store. Either outcome is only logged,
                // but a network exception escapes to ApplyApplicationVersion's catch before
                // Pos.Ui.exe is started.
                var respones = httpClient.GetAsync("api/file/sync/store?storeCode=" + clsAutoUpdateGlobal.StoreCode + "&ExeId=" + newVersion.ExeId + "&DbId=" + newVersion.DbId).Result;
                if (respones.IsSuccessStatusCode)
                {
                    var responseData = respones.Content.ReadAsStringAsync().Result;
                    WriteAutoUpdaterLog.WriteLog("IsSuccessStatusCode=" + responseData + ":UpdateVersioncPOS():frmUpdate");

                }
                else
                {
                    WriteAutoUpdaterLog.WriteLog("IsSuccessStatusCode false: UpdateVersioncPOS():frmUpdate");

                }
            }
        }

        private string DecompressRequest(string input)
        {
            try
            {
                string CompressJsonresult = "";

                // The input is base64 text of gzip data, and the result is read as UTF-8. Bad
                // base64 or a null input throws, and the exception reaches the caller.
                byte[] data = Convert.FromBase64String(input);
                using (var stream = new MemoryStream(data))
                {
                    using (var gZipStream = new GZipStream(stream, CompressionMode.Decompress))
                    {
                        using (var ms = new MemoryStream())
                        {
                            gZipStream.CopyTo(ms);
                            byte[] arr = ms.ToArray();
                            CompressJsonresult = System.Text.Encoding.UTF8.GetString(arr);
                        }
                            
                    }
                }

                return CompressJsonresult;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void CompressDbFile(FileInfo fi)
        {
            using (FileStream inFile = fi.OpenRead())
            {

                // Skips hidden files and files already ending in .gz. Otherwise x.bak becomes
                // x.bak.gz next to it, and the caller deletes the original.
                if ((File.GetAttributes(fi.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden & fi.Extension != ".gz")
                {

                    using (FileStream outFile = File.Create(fi.FullName + ".gz"))
                    {
                        using (GZipStream Compress = new GZipStream(outFile, CompressionMode.Compress))
                        {
                            inFile.CopyTo(Compress);

                        }
                    }

                }

            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Ends the updater's message loop from the tray icon's menu.
            Application.ExitThread();
        }

        private void frmMessage_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Each time the form closes, POS is told to start again.
            clsAutoUpdateBAL objAu = new clsAutoUpdateBAL();
            objAu.SP_STATUS = "StartPOS";
            objAu.DataOpration(objAu);
        }
    }
}

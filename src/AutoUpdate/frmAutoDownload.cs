/*
 * Runs as a background updater that checks the store's web API for a newer executable. On load it
 * copies connection settings from a database query into shared global fields; then an hourly
 * timer, or the Check button, reads the local version file and requests the latest file record for
 * the store. The request is built from those globals. When the returned id differs from the local
 * executable id, the timer is stopped and a message form is shown that holds both versions.
 */
using AutoUpdater.DataAccess;
using AutoUpdater.ViewModel;
using System;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;

namespace AutoUpdater
{
    public partial class frmAutoDownload : Form
    {
        #region Timer

        Timer tmr = new Timer();

        #endregion
        /// <summary>
        /// Reloaded from the version file at the start of every check, then handed to the message
        /// form as the old version.
        /// </summary>
        public clsVersionInfo CurrentVersion;
        public frmAutoDownload()
        {
            InitializeComponent();

            // The variable holds one minute (60,000 ms), so the interval below is 60,000 × 60 =
            // 3,600,000 ms, one hour.
            int mins = 1000 * 60; // one second = 1000 milliseconds
            tmr.Interval = mins * 60; tmr.Tick += new EventHandler(tmr_Tick);
            // The countdown starts at construction, so the first automatic check fires one hour
            // later.
            tmr.Enabled = true;
            this.Hide();
            this.Visible = false;
        }

        private void tmr_Tick(object sender, EventArgs e)
        {
            try
            {
                CurrentVersion = GetCurrentVersion();
                checkLatestVersion();
            }
            catch (Exception ex)
            {
                // Timer failures are only logged, so an unattended check never opens a dialog.
                WriteAutoUpdaterLog.WriteLog(ex);
            }
        }

        /// <summary>
        /// Reads only the first returned row into the global settings. With no rows it shows an
        /// error and leaves the globals unchanged. Conversion errors are caught below, logged and
        /// shown.
        /// </summary>
        private void GetConfig()
        {
            try
            {
                clsAutoUpdateBAL objBAL = new clsAutoUpdateBAL();
                objBAL.SP_STATUS = "GET_CONFIG";
                DataTable dt = objBAL.GetDataTable(objBAL);
                if (dt.Rows.Count > 0)
                {
                    clsAutoUpdateGlobal.CposApi = Convert.ToString(dt.Rows[0]["CposApi"]);
                    clsAutoUpdateGlobal.CposApiKey = Convert.ToString(dt.Rows[0]["CposApiKey"]);
                    clsAutoUpdateGlobal.StoreCode = Convert.ToString(dt.Rows[0]["Store_Code"]);
                    clsAutoUpdateGlobal.ExeId = Convert.ToInt32(dt.Rows[0]["CurrentExeId"]);
                    clsAutoUpdateGlobal.DbId = Convert.ToInt32(dt.Rows[0]["CurrentDbId"]);
                }
                else
                {
                    clsAutoConfig.ShowErrorMessage("Configuration Not Exists, Please Contact System Administrator");
                }
            }
            catch (Exception ex)
            {
                WriteAutoUpdaterLog.WriteLog(ex);
                MessageBox.Show(ex.Message);
            }

        }

        private void btnCheckDownload_Click(object sender, EventArgs e)
        {
            try
            {
                CurrentVersion = GetCurrentVersion();
                checkLatestVersion();
            }
            catch (Exception ex)
            {
                WriteAutoUpdaterLog.WriteLog(ex);
                // Unlike the timer path, a manual check also reports errors to the user.
                MessageBox.Show(ex.Message);
            }
        }

        private bool checkLatestVersion()
        {
            bool flag = false;
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(clsAutoUpdateGlobal.CposApi);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // The store code comes from GetConfig, but ExeId and DbId are always sent as zero.
                HttpResponseMessage response = client.GetAsync("api/file/getposfiles?storeCode=" + clsAutoUpdateGlobal.StoreCode + "&ExeId=0&DbId=0").Result;  // Blocking call
                // A failed status code ends the check quietly, with nothing logged or shown.
                if (response.IsSuccessStatusCode)
                {
                    // Get the response
                    string jsonData = response.Content.ReadAsStringAsync().Result;
                    ClsFileInfo FileInfo = null;
                    // The text is encoded as UTF-16 bytes, and the JSON serializer detects that
                    // encoding from the stream.
                    using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(jsonData)))
                    {
                        DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(ClsFileInfo));
                        FileInfo = (ClsFileInfo)deserializer.ReadObject(ms);
                    }
                    if (FileInfo != null)
                    {
                        int ExeId = CurrentVersion.ExeId;
                        int Id = Convert.ToInt32(FileInfo.id);
                        // The comparison uses the id from the local version file, not the
                        // configured global ExeId. For example, local 3 and server 4 differ, so
                        // the prompt appears. Any difference triggers it, including a lower server
                        // id.
                        if (ExeId != Id)
                        {
                            //Functionality to stop the timer
                            tmr.Enabled = false;
                            // Nothing in this form re-enables the timer, so hourly checks stop
                            // here; the button can still run a check.
                            clsVersionInfo newVersion = new clsVersionInfo();
                            newVersion.VersionNo = FileInfo.version;
                            newVersion.FileName = FileInfo.filename;
                            newVersion.Path = FileInfo.filepath;
                            newVersion.ExeId = (int)FileInfo.id; //get only the Exe Id.
                            frmMessage notify = new frmMessage();
                            notify.TopMost = true;
                            notify.newVersion = newVersion;
                            notify.oldVersion = CurrentVersion;

                            notify.Show();
                        }
                    }
                }
            }
            return flag;
        }

        private void frmAutoDownload_Load(object sender, EventArgs e)
        {
            GetConfig();
        }

        /// <summary>
        /// Reads Versioninfo.info from the startup folder. Without that file it returns ExeId 1, so
        /// any server id other than 1 leads to an update prompt.
        /// </summary>
        private clsVersionInfo GetCurrentVersion()
        {
            clsVersionInfo clsver = new clsVersionInfo();
            string versionFile = Application.StartupPath + "\\Versioninfo.info";
            if (File.Exists(versionFile))
            {
                string jsonData = File.ReadAllText(versionFile);
                using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(jsonData)))
                {
                    DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(clsVersionInfo));
                    clsver = (clsVersionInfo)deserializer.ReadObject(ms);

                }
            }
            else
            {
                clsver.DbId = 1;
                clsver.ExeId = 1;
                clsver.FileName = "";
                clsver.Path = "";
                clsver.VersionNo = "1.0.0.1";
            }
            return clsver;
        }

        private void btnWriteRegistry_Click(object sender, EventArgs e)
        {
        }
    }
}

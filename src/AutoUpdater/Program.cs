/*
 * Main loads the API address, store code and ids from the database into clsAutoUpdateGlobal. It
 * then reads the installed version from Versioninfo.info beside the executable, asks the web API
 * for the latest file record, and opens frmMessage with both versions. GetConfig must run before
 * any API call, because the base address and store code come from it. A failed API request is
 * logged and ends the program without showing a window. CheckLatestVersion repeats these steps but
 * compares ExeIds and shows the form only when they differ.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using AutoUpdater.DataAccess;
using AutoUpdater.ViewModel;
using System.Runtime.Serialization.Json;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;  



namespace AutoUpdater
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Adds TLS 1.0, 1.1 and 1.2 to the protocols already enabled, so HttpClient can reach
            // an HTTPS API that requires them.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls
                | System.Net.SecurityProtocolType.Tls11
                | System.Net.SecurityProtocolType.Tls12;
            Application.SetCompatibleTextRenderingDefault(false);

            // GetConfig handles its own errors, so Main carries on even when configuration loading
            // fails. The globals then keep their earlier values, and any exception that
            // GetNewVersion throws as a result is caught just below.
            GetConfig();
            clsVersionInfo oldVersion = GetCurrentVersion();
            clsVersionInfo newVersion;
            try
            {
                newVersion = GetNewVersion();
            }
            catch (Exception ex)
            {
                WriteAutoUpdaterLog.WriteLog(ex);
                return;
            }

            Application.Run(new frmMessage(oldVersion,newVersion));
        }

        private static clsVersionInfo GetCurrentVersion()
        {
            clsVersionInfo oldVersion = new clsVersionInfo();

            string verInfoFile = Application.StartupPath + "\\Versioninfo.info";

            if (File.Exists(verInfoFile))
            {
                string content = File.ReadAllText(verInfoFile);
                if (content != "")
                {
                    using (var ms = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(content)))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(clsVersionInfo));
                        oldVersion = (clsVersionInfo)serializer.ReadObject(ms);
                    }
                }
                else
                {
                    oldVersion = null;
                }
            }
            else
            {


                oldVersion.DbId = 1;
                oldVersion.ExeId = 1;
                oldVersion.FileName = "";
                oldVersion.Path = "";
                oldVersion.VersionNo = "1.0.0.1";
            }

            return oldVersion;
        }

        /// <summary>
        /// Blocks on Result for both the request and the body. A non-success status or an empty
        /// body returns a clsVersionInfo with unset fields instead of throwing; network errors and
        /// malformed JSON throw and are caught in Main.
        /// </summary>
        private static clsVersionInfo GetNewVersion()
        {
            clsVersionInfo newVersion = new clsVersionInfo();
             
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(clsAutoUpdateGlobal.CposApi);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));  
                // ExeId and DbId are sent as literal zeros, not as the configured ids, so on the
                // client side only the store code varies the query.
                HttpResponseMessage response = client.GetAsync("api/file/getposfiles?storeCode=" + clsAutoUpdateGlobal.StoreCode + "&ExeId=" + 0 + "&DbId=" + 0).Result; 
                if (response.IsSuccessStatusCode)
                { 
                    string content = response.Content.ReadAsStringAsync().Result;
                    if (content != "")
                    {
                        ClsFileInfo upd = null;
                        using (var ms = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(content)))
                        {
                            var serializer = new DataContractJsonSerializer(typeof(ClsFileInfo));
                            upd = (ClsFileInfo)serializer.ReadObject(ms);
                        }
                        if (upd != null)
                        {
                            newVersion.VersionNo = upd.version; 
                            newVersion.FileName = upd.filename;
                            newVersion.Path = upd.filepath;
                            // Casting the long id to int keeps only its low 32 bits when the id
                            // exceeds the int range.
                            newVersion.ExeId = (int)upd.id;
                        }
                    }
                }
            }

            return newVersion;
        }

        /// <summary>
        /// Compares ids rather than version strings: an installed ExeId of 5 and a server id of 6
        /// opens the form, while equal ids show nothing. The form is shown modelessly and on top,
        /// so this method returns while the form stays open.
        /// </summary>
        private static bool CheckLatestVersion()
        {
            GetConfig();
            clsVersionInfo oldVersion = GetCurrentVersion();
            bool b = false;
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(clsAutoUpdateGlobal.CposApi);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                HttpResponseMessage response = client.GetAsync("api/file/getposfiles?storeCode=" + clsAutoUpdateGlobal.StoreCode + "&ExeId=" + 0 + "&DbId=" + 0).Result;
                if (response.IsSuccessStatusCode)
                {

                    string content = response.Content.ReadAsStringAsync().Result;
                    ClsFileInfo upd = null;
                    using (var ms = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(content)))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(ClsFileInfo));
                        upd = (ClsFileInfo)serializer.ReadObject(ms);
                    }
                    if (upd != null)
                    {
                        int currentExeVer = oldVersion.ExeId;
                        int newExeVer = Convert.ToInt32(upd.id);
                        if (newExeVer != currentExeVer)
                        {
                            clsVersionInfo newVersion = new clsVersionInfo();
                            newVersion.VersionNo = upd.version;
                            newVersion.FileName = upd.filename;
                            newVersion.Path = upd.filepath;
                            newVersion.ExeId = (int)upd.id;
                            frmMessage frm = new frmMessage();
                            frm.TopMost = true;
                            frm.newVersion = newVersion;
                            frm.oldVersion = oldVersion;
                            frm.Show();
                        }
                    }
                }
            }
          

            return b;
        }

         

        /// <summary>
        /// Reads only the first row of the GET_CONFIG result. A DBNull in CurrentExeId or
        /// CurrentDbId makes Convert.ToInt32 throw, which lands in the catch, while a DBNull in a
        /// text column becomes an empty string.
        /// </summary>
        private static void GetConfig()
        {
            try
            {
                clsAutoUpdateBAL objBal = new clsAutoUpdateBAL();
                objBal.SP_STATUS = "GET_CONFIG";
                DataTable dt = objBal.GetDataTable(objBal);
                if (dt.Rows.Count > 0)
                {
                    clsAutoUpdateGlobal.CposApi = Convert.ToString(dt.Rows[0]["CposApi"]);
                    clsAutoUpdateGlobal.CposApiKey = Convert.ToString(dt.Rows[0]["CposApiKey"]);
                    clsAutoUpdateGlobal.StoreCode= Convert.ToString(dt.Rows[0]["Store_Code"]);
                    clsAutoUpdateGlobal.ExeId= Convert.ToInt32(dt.Rows[0]["CurrentExeId"]);
                    clsAutoUpdateGlobal.DbId = Convert.ToInt32(dt.Rows[0]["CurrentDbId"]);
                }
                else
                {
                    clsAutoConfig.ShowErrorMessage("Configuration Not Exists, Please Contact System Administrator");
                    
                }
            }
            catch(Exception ex)
            {
                WriteAutoUpdaterLog.WriteLog(ex);
                // Database and conversion errors are both logged and shown, then swallowed.
                MessageBox.Show(ex.Message);
            }
        }
    }
}

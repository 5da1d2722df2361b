/*
 * Builds the SQL Server connection string for the updater from an encrypted settings file in the
 * startup folder, and loads assemblies shipped as embedded resources. GetConnectionString reads
 * that file through readConnectionstring; when the file is missing, unreadable as a table, has no
 * row, lacks the machine-name column or was saved on another machine, OpenConnectionStringPopup
 * shows frmAutoDbConfiguration, which rewrites the file, and the file is read again. The file
 * holds Base64 Triple DES ciphertext made by EncryptString and read by DecrytString, which must
 * keep the same key, mode and padding to stay compatible. EmbeddedAssembly keeps a static cache
 * filled by Load and read by Get, keyed by assembly full name.
 */
using System;
using System.Data;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace AutoUpdater
{
    public static class clsAutoConfig
    {
        /// <summary>
        /// Caption for every message box shown through ShowErrorMessage.
        /// </summary>
        public const string MessageTitle = "POS Message";

        /// <summary>
        /// Blocks the calling thread until the user closes the box.
        /// </summary>
        public static void ShowErrorMessage(string Msg)
        {
            MessageBox.Show(Msg, MessageTitle, MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }


        /// <summary>
        /// Encrypts the UTF-8 bytes of str and returns them as Base64, the form DecrytString
        /// expects. Example: a 10-byte input is padded to 16 bytes (two 8-byte blocks), giving 24
        /// Base64 characters; an empty string still yields one full padding block, 12 characters.
        /// </summary>
        public static string EncryptString(string str)
        {
            byte[] Results;
            UTF8Encoding UTF8 = new UTF8Encoding();

            // Step 2. Create a new TripleDESCryptoServiceProvider object
            TripleDESCryptoServiceProvider TDESAlgorithm = new TripleDESCryptoServiceProvider();
            // Step 3. Setup the encoder
            TDESAlgorithm.Key = UTF8.GetBytes("KEY-PLACEHOLDER1");
            // Mode and padding must match DecrytString; in ECB each 8-byte block is encrypted on
            // its own, so no IV is stored with the output.
            TDESAlgorithm.Mode = CipherMode.ECB;
            TDESAlgorithm.Padding = PaddingMode.PKCS7;
            // Step 4. Convert the input string to a byte[]
            byte[] DataToEncrypt = UTF8.GetBytes(str);
            // Step 5. Attempt to encrypt the string
            try
            {

                ICryptoTransform Encryptor = TDESAlgorithm.CreateEncryptor();
                // One TransformFinalBlock call encrypts the whole buffer and appends the PKCS7
                // padding; the finally clears the algorithm object even if this throws.
                Results = Encryptor.TransformFinalBlock(DataToEncrypt, 0, DataToEncrypt.Length);
            }
            finally
            {
                // Clear the TripleDes and Hashprovider services of any sensitive information
                TDESAlgorithm.Clear();
            }
            // Step 6. Return the encrypted string as a base64 encoded string 
            return Convert.ToBase64String(Results, 0, Results.Length);
        }

        /// <summary>
        /// Reverses EncryptString: Base64-decode, decrypt, then read the bytes as UTF-8. No
        /// exception is caught here, so errors reach readConnectionstring and from there
        /// GetConnectionString's caller.
        /// </summary>
        public static string DecrytString(string str)
        {
            Byte[] Results;
            UTF8Encoding UTF8 = new UTF8Encoding();
            // Step 2. Create a new TripleDESCryptoServiceProvider object
            TripleDESCryptoServiceProvider TDESAlgorithm =
                new TripleDESCryptoServiceProvider();
            TDESAlgorithm.Key = UTF8.GetBytes("KEY-PLACEHOLDER1");
            TDESAlgorithm.Mode = CipherMode.ECB;
            TDESAlgorithm.Padding = PaddingMode.PKCS7;
            // Decoding runs before the try, so text that is not valid Base64 throws
            // FormatException here.
            byte[] DataToDecrypt = Convert.FromBase64String(str);
            try
            {

                ICryptoTransform Decryptor = TDESAlgorithm.CreateDecryptor();

                // Step 6. Transform the encrypted string to a byte[]
                Results = Decryptor.TransformFinalBlock(DataToDecrypt, 0, DataToDecrypt.Length);


            }
            finally
            {
                // Clear the TripleDes and Hashprovider services of any sensitive information
                TDESAlgorithm.Clear();
            }
            // Ciphertext whose padding does not check out makes TransformFinalBlock throw
            // CryptographicException before this line is reached.
            return UTF8.GetString(Results);
        }


        /// <summary>
        /// Returns the filled connection string; if the settings file is absent the configuration
        /// form is shown first, and cancelling it ends in OperationCanceledException rather than an
        /// empty result.
        /// </summary>
        static public string GetConnectionString()
        {
            string connectionstring = "";


            // Same path that readConnectionstring reads and frmAutoDbConfiguration writes; all
            // three must agree.
            string ConfigFilePath = System.Windows.Forms.Application.StartupPath + "\\wpf.dll";
            if (System.IO.File.Exists(ConfigFilePath))
            {
                connectionstring = readConnectionstring();
            }
            else
            {
                OpenConnectionStringPopup();
                connectionstring = readConnectionstring();
            }


            return connectionstring;
        }

        /// <summary>
        /// Any dialog result other than OK ends the message loop on this thread and throws, so
        /// callers unwind instead of retrying a read that would fail again.
        /// </summary>
        private static void OpenConnectionStringPopup()
        {
                frmAutoDbConfiguration frmDb = new frmAutoDbConfiguration();
                if (frmDb.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    System.Windows.Forms.Application.ExitThread();
                    throw new OperationCanceledException("Database Configuration was cancelled.");
                }
            
        }

        /// <summary>
        /// Decrypts the settings file, loads its XML into a DataSet and takes row 0 of table 0.
        /// Each fallback shows the form and calls itself again to read the newly written file, so
        /// it repeats until a file passes every check or the user cancels.
        /// </summary>
        private static string readConnectionstring()
        {
            // Template whose four $ tokens are replaced from the row. Example: sName "SRV\SQL" and
            // uDbName "PosDb" give "Data Source=SRV\SQL;Initial Catalog=PosDb; ...".
            string connectionstring = "Data Source=$ServerName;Initial Catalog=$DbName; Persist Security Info=True;User ID=$UName;Password=$Password;";
            string ConfigFilePath = Application.StartupPath + "\\wpf.dll";
            string xml = System.IO.File.ReadAllText(ConfigFilePath);
            string decodedXml = DecrytString(xml);
            StringReader theReader = new StringReader(decodedXml);
            DataSet theDataSet = new DataSet();
            theDataSet.ReadXml(theReader);
            if (theDataSet.Tables.Count > 0)
            {
                DataTable tbl = theDataSet.Tables[0];
                if (tbl.Rows.Count > 0)
                {
                    // Convert.ToString turns a DBNull cell into an empty string; a missing column
                    // throws ArgumentException, which is not caught for these four.
                    string sName = Convert.ToString(tbl.Rows[0]["sName"]);
                    string uName = Convert.ToString(tbl.Rows[0]["uName"]);
                    string uPassword = Convert.ToString(tbl.Rows[0]["uPassword"]);
                    string uDbName = Convert.ToString(tbl.Rows[0]["uDbName"]);
                    string uPCName = "";
                    try
                    {
                        // Only this column is guarded: a file without uPCName throws here and
                        // sends the user back to the form.
                        uPCName = Convert.ToString(tbl.Rows[0]["uPCName"]);
                    }
                    catch (Exception)
                    {
                        OpenConnectionStringPopup();
                        return readConnectionstring();
                    }
                    // Binds the file to the machine that saved it: a name mismatch (compared
                    // case-sensitively) reopens the form, which saves the current machine name.
                    if (uPCName != System.Environment.MachineName)
                    {
                        OpenConnectionStringPopup();
                        return readConnectionstring();
                    }
                    connectionstring = connectionstring.Replace("$ServerName", sName);
                    connectionstring = connectionstring.Replace("$DbName", uDbName);
                    connectionstring = connectionstring.Replace("$UName", uName);
                    connectionstring = connectionstring.Replace("$Password", uPassword);

                }
                else
                {
                    // A table with no rows is treated like a missing file.
                    OpenConnectionStringPopup();
                    connectionstring = readConnectionstring();
                }

            }
            else
            {
                OpenConnectionStringPopup();
                connectionstring = readConnectionstring();
            }
            return connectionstring;
        }


    }
    /// <summary>
    /// Caches assemblies read from this assembly's manifest resources; Load must run for a name
    /// before Get can return it.
    /// </summary>
    public class EmbeddedAssembly
    {

        /// <summary>
        /// Created on the first Load and shared by all calls; Add throws ArgumentException if the
        /// same full name is stored twice.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, System.Reflection.Assembly> dic = null;

        public static void Load(string embeddedResource, string fileName)
        {
            if (dic == null)
                dic = new System.Collections.Generic.Dictionary<string, System.Reflection.Assembly>();
            bool tempFileMatches = false;
            byte[] ba = null;
            System.Reflection.Assembly asm = null;
            System.Reflection.Assembly curAsm = System.Reflection.Assembly.GetExecutingAssembly();
            using (System.IO.Stream stm = curAsm.GetManifestResourceStream(embeddedResource))
            {
                if (stm == null) throw new Exception(embeddedResource + " is not found in Embedded Resources.");
                // The whole resource is read into ba, which both load paths below use.
                ba = new byte[(int)stm.Length];
                stm.Read(ba, 0, (int)stm.Length);
                try
                {
                    // First tries loading straight from memory; on success it caches and returns,
                    // otherwise the empty catch falls through to the temp-file path.
                    asm = System.Reflection.Assembly.Load(ba);
                    dic.Add(asm.FullName, asm);
                    return;
                }
                catch
                {
                }
            }

            string tempFile = "";
            //Problem with native dlls. Extract it and load it again
            using (System.Security.Cryptography.SHA1CryptoServiceProvider sha = new System.Security.Cryptography.SHA1CryptoServiceProvider())
            {
                // SHA-1 as 40 uppercase hex digits without dashes, e.g. bytes 0A FF give "0A-FF"
                // and then "0AFF".
                String resourceHash = BitConverter.ToString(sha.ComputeHash(ba)).Replace("-", String.Empty).ToUpper();
                // GetTempPath ends with a separator, so plain concatenation gives a full file
                // path.
                tempFile = Path.GetTempPath() + fileName;
                if (File.Exists(tempFile))
                {
                    byte[] tempFileBytes = File.ReadAllBytes(tempFile);
                    string tempFileHash = BitConverter.ToString(sha.ComputeHash(tempFileBytes)).Replace("-", String.Empty).ToUpper();
                    // An existing temp file is reused only when its hash equals the resource hash;
                    // otherwise it is overwritten below.
                    if (resourceHash == tempFileHash)
                    {
                        tempFileMatches = true;
                    }
                    else
                    {
                        tempFileMatches = false;
                    }
                }
                else
                {
                    tempFileMatches = false;
                }
            }
            if (false == tempFileMatches)
            {
                File.WriteAllBytes(tempFile, ba);
            }
            // Loads from disk and caches under the loaded assembly's full name.
            asm = System.Reflection.Assembly.LoadFile(tempFile);
            dic.Add(asm.FullName, asm);


        }



        /// <summary>
        /// Returns null when nothing is cached or the name is unknown; the lookup needs the exact
        /// full name, compared case-sensitively.
        /// </summary>
        public static System.Reflection.Assembly Get(string assemblyFullName)
        {
            if ((dic == null) || (dic.Count == 0)) return null;
            if (dic.ContainsKey(assemblyFullName)) return dic[assemblyFullName];
            return null;
        }
    }
}

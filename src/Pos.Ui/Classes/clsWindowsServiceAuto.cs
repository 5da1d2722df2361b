/*
 * Installs, starts, stops and checks a Windows service by name through ServiceController.
 * GenerateWindowsService copies one file into a destination folder, removes an existing service by
 * running a generated uninstall batch file, then writes and launches an install batch file.
 * serviceExists enumerates the installed services, and serviceIsRunning, startService, stopService
 * and rebootService call it before acting. Failures and status messages go to
 * WriteWindowServiceLog, whose two overloads write to different files.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;


namespace Pos.Ui.Classes
{
        public class clsWindowsServiceAuto
        {
            public bool serviceExists(string ServiceName)
            {

                // Enumerates all installed services on every call and matches ServiceName exactly
                // with case-sensitive string.Equals.
                return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(ServiceName));
            }

            public bool GenerateWindowsService(string ServiceName, string WPFSource, string WPFDestination, string FileName, string InstallServicePath, string InstallServiceBatFileName, string InstallBatchFileString, string UnInstallServicePath, string UnInstallServiceBatFileName, string UnInstallBatchFileString)
            {
                try
                {
                    string sourceFile = System.IO.Path.Combine(WPFSource, FileName);
                    string destFile = System.IO.Path.Combine(WPFDestination, FileName);

                    //To copy a folder's contents to a new location:
                    //Create a new target folder, if necessary.
                    if (!System.IO.Directory.Exists(WPFDestination))
                    {
                        System.IO.Directory.CreateDirectory(WPFDestination);
                    }
                //To copy a file to another location and 
                //overwrite the destination file if it already exists.
                if (System.IO.File.Exists(destFile))

                {
                    // File.Copy without the overwrite flag throws when the target exists, so an
                    // old copy is deleted first.
                    System.IO.File.Delete(destFile);
                }
                System.IO.File.Copy(sourceFile, destFile);
                    if (serviceExists(ServiceName))
                    {
                        if (this.serviceIsRunning(ServiceName))
                        {
                            this.stopService(ServiceName);

                        }
                        // Folder and file name are concatenated directly, so UnInstallServicePath
                        // needs a trailing separator; the same holds for InstallServicePath.
                        string UnInstallBatFilePath = UnInstallServicePath + UnInstallServiceBatFileName;
                        string UnInstallString = UnInstallBatchFileString.Replace("@Path", WPFDestination);

                        StreamWriter unInstallWriter = new StreamWriter(UnInstallBatFilePath);
                        unInstallWriter.WriteLine(UnInstallString);
                        unInstallWriter.Close();
                        // Waits for the uninstall batch to finish before the install batch is
                        // written and started.
                        System.Diagnostics.Process.Start(UnInstallBatFilePath).WaitForExit();
                    }

                string InstallBatFilePath = InstallServicePath + InstallServiceBatFileName;
                    string InstallString = InstallBatchFileString.Replace("@Path", WPFDestination);
             
                    StreamWriter installWriter = new StreamWriter(InstallBatFilePath);
                    installWriter.WriteLine(InstallString);
                    installWriter.Close();
                    // Not awaited: true means the install batch was launched, not that the service
                    // is installed.
                    System.Diagnostics.Process.Start(InstallBatFilePath);
                    return true;

                }
                catch (Exception ex)
                {
                    WriteWindowServiceLog.WriteLog(ex);
                    return false;


                }
            }


            /// <summary>
            /// Starts only a Stopped service and waits with no timeout until it reports Running.
            /// Only InvalidOperationException is caught and logged; other states are logged as
            /// already running.
            /// </summary>
            public void startService(string ServiceName)
            {
                ServiceController sc = new ServiceController();
                sc.ServiceName = ServiceName;
                if (serviceExists(ServiceName))
                {
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        // Start the service if the current status is stopped.

                        try
                        {
                            // Start the service, and wait until its status is "Running".
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running);
                        }
                        catch (InvalidOperationException ex)
                        {
                            WriteWindowServiceLog.WriteLog(ex);

                        }
                    }
                    else
                    {
                        WriteWindowServiceLog.WriteLog("Service already running.");

                    }
                }
                else
                {
                    WriteWindowServiceLog.WriteLog("The given service doesn't exists");
                }
            }

            /// <summary>
            /// Mirror of startService: stops only a Running service and waits with no timeout for
            /// Stopped; any other state is logged.
            /// </summary>
            public void stopService(string ServiceName)
            {
                ServiceController sc = new ServiceController();
                sc.ServiceName = ServiceName;
                if (serviceExists(ServiceName))
                {
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        // Stop the service if the current status is running.

                        try
                        {
                            // Stop the service, and wait until its status is "Stopped".
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped);
                        }
                        catch (InvalidOperationException ex)
                        {
                            WriteWindowServiceLog.WriteLog(ex);

                        }
                    }
                    else
                    {
                        WriteWindowServiceLog.WriteLog("Cannot stop service, because it's already inactive.");

                    }
                }
                else
                {
                    WriteWindowServiceLog.WriteLog("The given service doesn't exists");
                }
            }

            /// <summary>
            /// False both when the service is not installed and for any status other than Running,
            /// such as StartPending.
            /// </summary>
            public bool serviceIsRunning(string ServiceName)
            {
                ServiceController sc = new ServiceController();
                sc.ServiceName = ServiceName;
                if (serviceExists(ServiceName))
                {
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }
                else
                {
                    return false;

                }
            }

            /// <summary>
            /// stopService waits for Stopped, so the following startService sees a Stopped service
            /// and starts it; every non-Running state goes straight to startService.
            /// </summary>
            public void rebootService(string ServiceName)
            {
                if (serviceExists(ServiceName))
                {
                    if (serviceIsRunning(ServiceName))
                    {
                        stopService(ServiceName);
                        startService(ServiceName);
                    }
                    else
                    {
                        startService(ServiceName);
                    }

                }
                else
                {
                    WriteWindowServiceLog.WriteLog("The given service doesn't exists");

                }
                
            }


        }

        /// <summary>
        /// The exception overload writes to SyncServiceLog.txt, the string overload to
        /// AutoupdaterLogAu.txt; both put "()" after the timestamp.
        /// </summary>
        public class WriteWindowServiceLog
        {
            public static void WriteLog(Exception ex)
            {
                System.Diagnostics.StackTrace stackTraceHelper = new System.Diagnostics.StackTrace(ex);
                string Exfilepath = System.Windows.Forms.Application.StartupPath + @"\SyncServiceLog.txt";
                string ExfinalString = System.Environment.NewLine;
                ExfinalString = ExfinalString + System.DateTime.Now.ToString() + "() : ";
                if (stackTraceHelper.FrameCount > 0)
                {
                    ExfinalString = ExfinalString + stackTraceHelper.GetFrame(0).GetMethod().Name + " :: ";
                }
                ExfinalString = ExfinalString + ex.Message + " ==> ";
                ExfinalString = ExfinalString + ex.StackTrace.ToString() + System.Environment.NewLine;
                System.IO.File.AppendAllText(Exfilepath, ExfinalString);
            }

            public static void WriteLog(string message)
            {
                string filepath = System.Windows.Forms.Application.StartupPath + @"\AutoupdaterLogAu.txt";
                string finalString = System.Environment.NewLine;
                finalString = finalString + System.DateTime.Now.ToString() + "() : " + message;
                System.IO.File.AppendAllText(filepath, finalString);
            }
        }
}

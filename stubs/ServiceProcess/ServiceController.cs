// Stand-in for System.ServiceProcess.ServiceController (Windows' service manager), which Mono
// does not implement on Linux. Each service is a file named after it in one folder, holding its
// status ("Running" or "Stopped"). The folder is POS_SERVICES_DIR, else <temp>/pos-services.
using System;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, Running = 4 }

    public class ServiceController
    {
        static string Folder
        {
            get { return Environment.GetEnvironmentVariable("POS_SERVICES_DIR") ?? Path.Combine(Path.GetTempPath(), "pos-services"); }
        }

        public string ServiceName { get; set; }

        string FilePath
        {
            get
            {
                string path = Path.Combine(Folder, ServiceName ?? "");
                if (!File.Exists(path)) throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                return path;
            }
        }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(FilePath).Trim()); }
        }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(Folder)) return new ServiceController[0];
            return Directory.GetFiles(Folder).Select(f => new ServiceController { ServiceName = Path.GetFileName(f) }).ToArray();
        }

        public void Start()
        {
            File.WriteAllText(FilePath, ServiceControllerStatus.Running.ToString());
        }

        public void Stop()
        {
            File.WriteAllText(FilePath, ServiceControllerStatus.Stopped.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus) System.Threading.Thread.Sleep(250);
        }
    }
}

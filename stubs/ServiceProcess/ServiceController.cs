// Stand-in for the Windows Service Control Manager, which Linux lacks: a service is installed when
// the folder named by SERVICE_CONTROL_PATH holds a file named after it, and that file holds its
// status (such as "Stopped"). Only what InstallerActions calls is here.
using System.ComponentModel;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : Component
    {
        private readonly string statusPath;

        public ServiceController(string name) {
            statusPath = Path.Combine(Environment.GetEnvironmentVariable("SERVICE_CONTROL_PATH"), name);
        }

        public ServiceControllerStatus Status {
            get {
                if (!File.Exists(statusPath)) {
                    throw new InvalidOperationException("Service " + Path.GetFileName(statusPath) + " was not found on computer '.'.");
                }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(statusPath).Trim());
            }
        }

        public void Start() {
            if (Status == ServiceControllerStatus.Stopped) {
                File.WriteAllText(statusPath, ServiceControllerStatus.Running.ToString());
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout) {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus) {
                if (DateTime.UtcNow >= deadline) {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }
    }
}

// Stand-in for the Windows Service Control Manager: the ServiceController that SetupForm calls, compiled into
// the setup in place of System.ServiceProcess's when the build is not on Windows (Mono's throws
// NotImplementedException there). It drives the service under Debian's mono-service: Start runs mono-service with
// a lock file in the program folder, Stop sends SIGTERM to the process that the lock file names, and the service
// is Running while that process lives. Only the members that SetupForm calls are here.
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess {
    internal enum ServiceControllerStatus { Stopped = 1, StopPending = 3, Running = 4 }

    internal sealed class ServiceController : IDisposable {
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string lockFile;

        public ServiceController(string name) { lockFile = Path.Combine(Root, name + ".lock"); }

        public ServiceControllerStatus Status { get { return Pid() > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; } }
        public void Refresh() { }
        /// <summary>
        /// mono-service refuses to start while its lock file exists, so one that a killed service left behind is
        /// removed first.
        /// </summary>
        public void Start() {
            if (Pid() == 0) File.Delete(lockFile);
            Run("mono-service", "-l:" + lockFile + " -d:" + Root + " " + Path.Combine(Root, "IrisViewBridgeService.exe"));
        }
        public void Stop() { int pid = Pid(); if (pid > 0) Run("kill", "-TERM " + pid); }

        public void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout) {
            for (DateTime end = DateTime.UtcNow + timeout; Status != status; Thread.Sleep(250))
                if (DateTime.UtcNow > end) throw new TimeoutException("The service did not reach " + status + " in time.");
        }

        public void Dispose() { }

        /// <summary>
        /// The pid that the lock file names, while that process is still this service's mono-service; else 0, as
        /// a lock file may outlive its process.
        /// </summary>
        private int Pid() {
            try {
                int pid;
                if (int.TryParse(File.ReadAllText(lockFile).Trim(), out pid) && File.ReadAllText("/proc/" + pid + "/cmdline").Contains("IrisViewBridgeService.exe")) return pid;
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return 0;
        }

        private static void Run(string file, string arguments) {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })) process.WaitForExit();
        }
    }
}

/*
 * Runs a bundled executable as a child process of a Windows service, stops it through its standard
 * input and kills it if it overruns. BridgeService starts one Worker in OnStart and ends the whole
 * process with exit code 1 if the child exits without a requested stop. OnStop and OnShutdown stop
 * it with 30- and 15-second waits. Given "--self-test" and an output path, Main instead checks a
 * fixture worker and writes a JSON result file; otherwise it hands control to the service runtime.
 * Any exception makes Main return 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace IrisViewBridge {
    // One bounded child process. An unexpected exit is reported through Failed;
    // a requested stop asks the worker to quit and kills it after the timeout.
    internal sealed class Worker : IDisposable {
        private Process child;
        /// <summary>
        /// Set to 1 before a requested stop so the Exited handler can tell it apart from a crash;
        /// accessed with Interlocked because Exited is raised on another thread.
        /// </summary>
        private int stopping;
        public Action Failed;

        public void Start(string arguments) {
            stopping = 0;
            child = new Process();
            child.StartInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IrisViewBridge.exe"), arguments) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            child.EnableRaisingEvents = true;
            child.Exited += delegate { if (Interlocked.CompareExchange(ref stopping, 0, 0) == 0 && Failed != null) Failed(); };
            if (!child.Start()) throw new InvalidOperationException("Worker unavailable");
            // No data handlers are attached, so these reads only keep the redirected output and
            // error pipes drained.
            child.BeginOutputReadLine();
            child.BeginErrorReadLine();
        }

        public bool Stop(int milliseconds) {
            Interlocked.Exchange(ref stopping, 1);
            if (child == null || child.HasExited) return true;
            try {
                // Sends "stop" and closes input; an IOException from a closed pipe is ignored and
                // the timed wait below decides.
                child.StandardInput.WriteLine("stop");
                child.StandardInput.Flush();
                child.StandardInput.Close();
            } catch (IOException) { }
            // Returns true for an exit within the timeout and false when Kill was needed; throws
            // if the child still runs five seconds after Kill.
            if (child.WaitForExit(milliseconds)) return true;
            child.Kill();
            if (!child.WaitForExit(5000)) throw new InvalidOperationException("Worker did not stop");
            return false;
        }

        public bool Exited { get { return child == null || child.HasExited; } }
        public void Dispose() { if (child != null) { Stop(30000); child.Dispose(); child = null; } }
    }

    internal sealed class BridgeService : ServiceBase {
        private Worker worker;
        public BridgeService() { ServiceName = "IrisViewBridge"; CanStop = true; CanShutdown = true; AutoLog = false; }

        protected override void OnStart(string[] args) {
            worker = new Worker();
            worker.Failed = delegate { Environment.Exit(1); };
            worker.Start("--run-stdin");
        }
        /// <summary>
        /// The 40 extra seconds cover the 30-second wait; Dispose then finds the child exited and
        /// only releases it.
        /// </summary>
        protected override void OnStop() { RequestAdditionalTime(40000); if (worker != null) { worker.Stop(30000); worker.Dispose(); worker = null; } }
        protected override void OnShutdown() { if (worker != null) { worker.Stop(15000); worker.Dispose(); worker = null; } }
    }

    internal static class ServiceProgram {
        [STAThread]
        private static int Main(string[] args) {
            try {
                if (args.Length == 2 && args[0] == "--self-test") {
                    bool failed = false;
                    Worker worker = new Worker();
                    try {
                        worker.Failed = delegate { failed = true; };
                        worker.Start("--fixture-worker");
                        Thread.Sleep(500);
                        // Fails if the fixture quits within 500 ms; a stop that needed Kill or an
                        // unrequested exit also fails.
                        if (worker.Exited) throw new Exception();
                        if (!worker.Stop(5000) || failed || !worker.Exited) throw new Exception();
                    } finally {
                        if (worker != null) worker.Dispose();
                    }
                    File.WriteAllText(args[1], new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { ready = true, terminated = true }));
                    return 0;
                }
                ServiceBase.Run(new BridgeService());
                return 0;
            } catch { return 1; }
        }
    }
}

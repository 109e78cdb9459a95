/*
 * Installs fresh copies of the built programs into temporary folders, starts them with redirected
 * streams, and watches them from outside. Install builds the folder that Run, Start, Ui and the
 * tests then work in. Ui sends one request to the bridge and reads its JSON answer, and Data
 * unwraps that answer. FreePort, WaitFor and Processes let tests pick ports, poll for a condition
 * and find processes by command line under /proc. StandIn starts a helper server from bin/stubs on
 * its own free port and blocks until the server reports that it is listening.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace IrisViewBridge.Tests {
    // Runs the built programs as their users do, each test in its own copy of the program folder.
    internal static class Programs {
        /// <summary>
        /// Resolved once from the test assembly's base directory, two levels up and then into bin,
        /// so every helper reads the same build output.
        /// </summary>
        public static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin"));
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// A new program folder with the three programs and NOTICES, its relay setting pointing at the given port.
        /// </summary>
        public static string Install(int relayPort) {
            // A GUID in "N" form (32 hex digits, no hyphens) gives each install its own folder, so
            // parallel tests do not share config, lock files or outputs.
            string directory = Path.Combine(Path.GetTempPath(), "irisview-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(directory, "NOTICES"));
            // Only .exe, .dll and .config files at the top of Bin are copied; subfolders such as
            // stubs stay behind, and NOTICES is copied separately below.
            foreach (string file in Directory.GetFiles(Bin).Where(f => f.EndsWith(".exe") || f.EndsWith(".dll") || f.EndsWith(".config")))
                File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
            foreach (string file in Directory.GetFiles(Path.Combine(Bin, "NOTICES"))) File.Copy(file, Path.Combine(directory, "NOTICES", Path.GetFileName(file)));
            string config = Path.Combine(directory, "IrisViewBridge.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:8282/", "http://127.0.0.1:" + relayPort + "/"));
            return directory;
        }

        public static Process Start(string file, string arguments, string directory) {
            // Redirection requires UseShellExecute to be false. The working directory is the
            // install folder, so relative paths such as IrisViewBridgeService.exe resolve there.
            return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = directory });
        }

        public static int Run(string file, string arguments, string directory) {
            using (Process process = Start(file, arguments, directory)) {
                // Closing stdin first gives the program end-of-input at once, so a program that
                // reads input does not wait on the test.
                process.StandardInput.Close();
                // Both outputs are drained, so a program that prints a lot cannot block on a full pipe.
                process.StandardOutput.ReadToEndAsync();
                process.StandardError.ReadToEndAsync();
                // Waits at most 120000 ms, which is two minutes; a program still running then
                // makes Run throw instead of returning an exit code.
                Require(process.WaitForExit(120000), file + " did not end");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// One request to IrisViewBridge.exe --ui, written as SetupForm writes it; returns its answer.
        /// </summary>
        public static Dictionary<string, object> Ui(string directory, string action, object values = null) {
            using (Process bridge = Start("mono", Path.Combine(directory, "IrisViewBridge.exe") + " --ui", directory)) {
                // The request is one JSON object with action and values, ended by a newline. Null
                // values become an empty object, so the values field is always present.
                bridge.StandardInput.Write(Json.Serialize(new { action = action, values = values ?? new Dictionary<string, object>() }) + "\n");
                bridge.StandardInput.Close();
                // ReadToEnd returns only when the bridge closes stdout, so its whole output is
                // parsed as one JSON object; the cast throws if the output is not an object.
                return (Dictionary<string, object>)Json.DeserializeObject(bridge.StandardOutput.ReadToEnd());
            }
        }

        public static Dictionary<string, object> Data(Dictionary<string, object> answer) {
            // Throws with the answer's error text, or an empty message, when ok is false, so a
            // test fails here instead of on a missing data key.
            Require((bool)answer["ok"], answer.ContainsKey("error") ? (string)answer["error"] : "");
            return (Dictionary<string, object>)answer["data"];
        }

        public static object Connection(string password, string biUrl = "http://127.0.0.1:81", string name = "Home PC", string username = "admin") {
            // The anonymous object's property names become the JSON keys name, biUrl, username and
            // password; only password has no default.
            return new { name = name, biUrl = biUrl, username = username, password = password };
        }

        public static Dictionary<string, object> Post(string url, object body) {
            // UploadData with no method argument posts the body as UTF-8 JSON, and the reply is
            // parsed as a JSON object.
            using (var client = new WebClient()) return (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(client.UploadData(url, Encoding.UTF8.GetBytes(Json.Serialize(body)))));
        }

        public static int FreePort() {
            // Port 0 asks the operating system for an unused loopback port; the port is read and
            // the listener stopped so the caller can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool WaitFor(Func<bool> condition, int seconds) {
            // The condition is checked before each 200 ms sleep. The method returns true as soon
            // as the condition holds and false only after the deadline has passed with the
            // condition still false.
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(200)) if (DateTime.UtcNow > end) return false;
            return true;
        }

        /// <summary>
        /// The live processes whose command line holds every fragment.
        /// </summary>
        public static List<int> Processes(params string[] fragments) {
            var found = new List<int>();
            // Each numeric /proc entry is a process id. Its cmdline file separates arguments with
            // NUL bytes, which become spaces so that fragments can be matched across arguments.
            foreach (string entry in Directory.GetDirectories("/proc")) {
                int pid;
                if (!int.TryParse(Path.GetFileName(entry), out pid)) continue;
                // A process can end between listing and reading, or its cmdline can be unreadable;
                // such entries are skipped and the scan goes on. With no fragments, All is true
                // and every readable process matches.
                try { string line = File.ReadAllText(Path.Combine(entry, "cmdline")).Replace('\0', ' '); if (fragments.All(line.Contains)) found.Add(pid); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return found;
        }

        private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    }

    // A stand-in server from bin/stubs, started on a free port; what it prints is collected.
    internal sealed class StandIn : IDisposable {
        /// <summary>
        /// Field initializers run before the constructor body, so Port is chosen before the server
        /// is started with it.
        /// </summary>
        public readonly int Port = Programs.FreePort();
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public StandIn(string kind, string arguments = "") {
            process = Programs.Start("mono", Path.Combine(Programs.Bin, "stubs", "StandIns.exe") + " " + kind + " " + Port + " " + arguments, Programs.Bin);
            // Output lines arrive on another thread, so appends here and reads in Output lock the
            // same builder.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // Blocks for up to 20 seconds until some output line contains "listening", and throws
            // otherwise.
            if (!Programs.WaitFor(() => Output.Contains("listening"), 20)) throw new InvalidOperationException(kind + " stand-in did not start");
        }

        public string Output { get { lock (output) return output.ToString(); } }
        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }
        public void Dispose() { process.Kill(); process.Dispose(); }
    }
}

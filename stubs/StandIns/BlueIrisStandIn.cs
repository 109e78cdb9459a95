// Stand-in for the Blue Iris web server's JSON API: login (a session challenge, then the MD5 hex of
// "user:session:password"), camlist, alertlist (alerts since startdate) and trigger, which records an alert for a
// camera now, as motion would, and needs no sign-in here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using static IrisViewBridge.StandIns.StandInProgram;

namespace IrisViewBridge.StandIns {
    internal sealed class BlueIrisStandIn {
        private readonly string user, password;
        private readonly List<KeyValuePair<string, string>> cameras = new List<KeyValuePair<string, string>>();
        private readonly HashSet<string> challenges = new HashSet<string>(), sessions = new HashSet<string>();
        private readonly List<Dictionary<string, object>> alerts = new List<Dictionary<string, object>>();

        public BlueIrisStandIn(string user, string password, IEnumerable<string> cameras) {
            this.user = user;
            this.password = password;
            foreach (string camera in cameras) {
                int split = camera.IndexOf('=');
                this.cameras.Add(new KeyValuePair<string, string>(split < 0 ? camera : camera.Substring(0, split), split < 0 ? camera : camera.Substring(split + 1)));
            }
        }

        public object Handle(string path, Dictionary<string, object> request) {
            if (path != "/json") throw new Refusal(404, "Not found");
            string command = Text(request, "cmd"), session = Text(request, "session");
            if (command == "login" && !request.ContainsKey("response")) {
                session = Guid.NewGuid().ToString("N");
                challenges.Add(session);
                return new { result = "fail", session = session };
            }
            if (command == "login") {
                if (!challenges.Remove(session) || Text(request, "response") != Md5(user + ":" + session + ":" + password)) return Fail("Invalid login");
                sessions.Add(session);
                return new { result = "success", session = session };
            }
            if (command == "trigger") {
                string camera = Text(request, "camera");
                if (!cameras.Any(c => c.Key == camera)) return Fail("No such camera");
                alerts.Add(new Dictionary<string, object> { { "camera", camera }, { "date", Now() }, { "memo", "MOTION" }, { "path", "@" + (alerts.Count + 1) } });
                Console.WriteLine("Alert recorded for " + camera);
                return new { result = "success" };
            }
            if (!sessions.Contains(session)) return Fail("Sign in first");
            if (command == "camlist") return new { result = "success", data = cameras.Select(c => new { optionValue = c.Key, optionDisplay = c.Value }).ToArray() };
            if (command == "alertlist") {
                string camera = Text(request, "camera");
                long since = request.ContainsKey("startdate") ? Convert.ToInt64(request["startdate"]) : 0;
                return new { result = "success", data = alerts.Where(a => (camera == "index" || camera == (string)a["camera"]) && (long)a["date"] >= since).ToArray() };
            }
            return Fail("Unknown command");
        }

        private static object Fail(string reason) { return new { result = "fail", data = new { reason = reason } }; }

        private static string Md5(string text) {
            using (MD5 md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
    }
}

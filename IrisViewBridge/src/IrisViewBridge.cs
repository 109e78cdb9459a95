using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using QRCoder;

namespace IrisViewBridge {
    // A short reason for the user: --ui answers it as the error text, and the worker writes it as a status.
    internal sealed class BridgeError : Exception {
        public BridgeError(string message) : base(message) {
        }
    }

    // The saved connection and the bridge's relay identity, kept beside the exe. The identity is made by the first
    // save and kept by every later one, so existing pairings are preserved.
    internal sealed class Connection {
        public string name { get; set; }
        public string biUrl { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string bridgeId { get; set; }
        public string secret { get; set; }

        public static Connection Load() { return Files.Read<Connection>("connection.json"); }
        public static Connection Saved() { Connection saved = Load(); if (saved == null) throw new BridgeError("Save the connection first."); return saved; }
    }

    internal static class Files {
        // Both callers start the bridge with its own folder as the working directory; the files lie beside the exe.
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1048576 };

        public static T Read<T>(string name) where T : class {
            string path = Path.Combine(Root, name);
            return File.Exists(path) ? Json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8)) : null;
        }
        public static void Write(string name, object value) { File.WriteAllText(Path.Combine(Root, name), Json.Serialize(value)); }
        public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        public static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        public static string Text(Dictionary<string, object> item, string key) { object value; return item.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : ""; }

        /// <summary>
        /// POSTs one JSON object and returns the JSON object that answers it. A server that cannot be reached, or
        /// that answers with something else, becomes a BridgeError with a short reason; an error status keeps the
        /// server's own "error" text.
        /// </summary>
        public static Dictionary<string, object> Post(Uri url, object body) {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST"; request.ContentType = "application/json"; request.Timeout = 10000;
            try {
                byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                return Answer(request.GetResponse());
            } catch (WebException e) {
                Dictionary<string, object> refusal = null;
                if (e.Response != null) try { refusal = Answer(e.Response); } catch (Exception unread) when (unread is ArgumentException || unread is InvalidOperationException) { }
                throw new BridgeError(refusal == null ? "Cannot be reached" : "Refused: " + Text(refusal, "error"));
            } catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) {
                throw new BridgeError("Unexpected answer");
            }
        }
        private static Dictionary<string, object> Answer(WebResponse response) {
            using (response) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                var answer = Json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                if (answer == null) throw new InvalidOperationException();
                return answer;
            }
        }
    }

    // Blue Iris's JSON API: each command is one JSON object POSTed to /json; a session is signed in by answering the
    // login challenge with the MD5 of "user:session:password".
    internal sealed class BlueIris {
        private readonly Connection connection;
        private string session;

        public BlueIris(Connection connection) { this.connection = connection; }

        /// <summary>
        /// Signs in, then returns the alerts since the given time with their cameras' names, and moves the time past
        /// the newest of them.
        /// </summary>
        public List<Dictionary<string, object>> NewAlerts(ref long since) {
            session = (string)Command("login", null)["session"];
            string response;
            using (MD5 md5 = MD5.Create()) response = Files.Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(connection.username + ":" + session + ":" + connection.password)));
            if (Files.Text(Command("login", new Dictionary<string, object> { { "response", response } }), "result") != "success") throw new BridgeError("Sign-in refused");
            var names = new Dictionary<string, string>();
            foreach (Dictionary<string, object> camera in Data("camlist", null)) names[Files.Text(camera, "optionValue")] = Files.Text(camera, "optionDisplay");
            var events = new List<Dictionary<string, object>>();
            long newest = since - 1;
            foreach (Dictionary<string, object> alert in Data("alertlist", new Dictionary<string, object> { { "camera", "index" }, { "startdate", since } })) {
                long time = Convert.ToInt64(alert["date"]);
                if (time < since) continue;
                string camera = Files.Text(alert, "camera"), name;
                events.Add(new Dictionary<string, object> { { "camera", camera }, { "cameraName", names.TryGetValue(camera, out name) ? name : camera }, { "time", time }, { "alert", alert } });
                newest = Math.Max(newest, time);
            }
            since = newest + 1;
            return events;
        }

        private object[] Data(string command, Dictionary<string, object> values) {
            Dictionary<string, object> answer = Command(command, values);
            if (Files.Text(answer, "result") != "success") throw new BridgeError("Blue Iris refused " + command);
            return answer.ContainsKey("data") && answer["data"] is object[] ? (object[])answer["data"] : new object[0];
        }
        private Dictionary<string, object> Command(string command, Dictionary<string, object> values) {
            var body = values ?? new Dictionary<string, object>();
            body["cmd"] = command;
            if (session != null) body["session"] = session;
            return Files.Post(new Uri(connection.biUrl.TrimEnd('/') + "/json"), body);
        }
    }

    // The notification relay, at the RelayUrl setting in IrisViewBridge.exe.config. Every call carries the bridge's
    // id and secret.
    internal static class Relay {
        public static Uri Address(string path) { return new Uri(new Uri(ConfigurationManager.AppSettings["RelayUrl"]), path); }

        public static Dictionary<string, object> Call(Connection connection, string path, Dictionary<string, object> values) {
            values["bridgeId"] = connection.bridgeId;
            values["secret"] = connection.secret;
            return Files.Post(Address(path), values);
        }
    }

    internal static class BridgeProgram {
        private static int Main(string[] args) {
            string mode = args.Length == 1 ? args[0] : "";
            if (mode == "--ui") { Ui(); return 0; }
            if (mode == "--run-stdin") { Run(StopRequested()); return 0; }
            if (mode == "--fixture-worker") { StopRequested().WaitOne(); return 0; }
            Console.Error.WriteLine("Usage: IrisViewBridge.exe --ui | --run-stdin | --fixture-worker");
            return 2;
        }

        /// <summary>
        /// Set when standard input gives a "stop" line or ends.
        /// </summary>
        private static ManualResetEvent StopRequested() {
            var stop = new ManualResetEvent(false);
            new Thread(delegate () { string line; while ((line = Console.ReadLine()) != null && line.Trim() != "stop") { } stop.Set(); }) { IsBackground = true }.Start();
            return stop;
        }

        /// <summary>
        /// The bridge worker: polls at start and then every five seconds until stopped. The first poll asks for the
        /// alerts since the worker started; alerts the relay did not take are sent again with the next poll.
        /// </summary>
        private static void Run(WaitHandle stop) {
            long since = Files.Now();
            var pending = new List<Dictionary<string, object>>();
            do {
                Connection connection = Connection.Load();
                string blueIris = "Not configured", relay = "Not configured";
                if (connection != null) {
                    try { pending.AddRange(new BlueIris(connection).NewAlerts(ref since)); blueIris = "Connected"; } catch (BridgeError e) { blueIris = e.Message; }
                    try { Relay.Call(connection, "events", new Dictionary<string, object> { { "events", pending.ToArray() } }); pending.Clear(); relay = "Connected"; } catch (BridgeError e) { relay = e.Message; }
                }
                Files.Write("status.json", new { blueIris = blueIris, relay = relay, time = Files.Now() });
            } while (!stop.WaitOne(5000));
        }

        /// <summary>
        /// Reads one request line {"action":A,"values":{...}} and writes one answer line; only a BridgeError's text
        /// reaches the user as written.
        /// </summary>
        private static void Ui() {
            object reply;
            try {
                var request = Files.Json.DeserializeObject(new StreamReader(Console.OpenStandardInput(), Encoding.UTF8).ReadLine() ?? "") as Dictionary<string, object>;
                if (request == null) throw new BridgeError("The request could not be read.");
                object values;
                request.TryGetValue("values", out values);
                reply = new { ok = true, data = Answer(Files.Text(request, "action"), values as Dictionary<string, object> ?? new Dictionary<string, object>()) };
            } catch (BridgeError e) {
                reply = new { ok = false, error = e.Message };
            } catch (Exception) {
                reply = new { ok = false, error = "The bridge could not complete the request. Check its files and try again." };
            }
            using (var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))) output.WriteLine(Files.Json.Serialize(reply));
        }

        private static object Answer(string action, Dictionary<string, object> values) {
            switch (action) {
                case "load": {
                    Connection saved = Connection.Load() ?? new Connection();
                    return new { name = saved.name ?? "", biUrl = saved.biUrl ?? "", username = saved.username ?? "", configured = saved.bridgeId != null };
                }
                case "save": {
                    Connection saved = Connection.Load() ?? new Connection { bridgeId = Guid.NewGuid().ToString("N"), secret = Secret() };
                    string name = Files.Text(values, "name").Trim(), biUrl = Files.Text(values, "biUrl").Trim(), username = Files.Text(values, "username").Trim(), password = Files.Text(values, "password");
                    Uri uri;
                    if (name.Length == 0) throw new BridgeError("Enter a bridge name.");
                    if (!Uri.TryCreate(biUrl, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) throw new BridgeError("Enter the Blue Iris web server as an http or https address, for example http://127.0.0.1:81.");
                    if (username.Length == 0) throw new BridgeError("Enter the Blue Iris username.");
                    if (password.Length == 0 && saved.password == null) throw new BridgeError("Enter the Blue Iris password.");
                    saved.name = name; saved.biUrl = biUrl; saved.username = username;
                    if (password.Length > 0) saved.password = password;
                    Files.Write("connection.json", saved);
                    return new { };
                }
                case "pair": {
                    Dictionary<string, object> code = Relay.Call(Connection.Saved(), "pair", new Dictionary<string, object> { { "role", Files.Text(values, "role") } });
                    // The QR holds the relay's address for claiming this code, which is what a phone scans.
                    string qr = Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(Relay.Address("claim/" + Files.Text(code, "code")).AbsoluteUri, QRCodeGenerator.ECCLevel.Q, 10));
                    return new { code = Files.Text(code, "code"), expiresAt = Convert.ToInt64(code["expiresAt"]), qr = qr };
                }
                case "devices":
                    return new { devices = Relay.Call(Connection.Saved(), "devices", new Dictionary<string, object>())["devices"] };
                case "revoke":
                    Relay.Call(Connection.Saved(), "revoke", new Dictionary<string, object> { { "id", Files.Text(values, "id") } });
                    return new { };
                case "health": {
                    var status = Files.Read<Dictionary<string, object>>("status.json");
                    if (status == null) return new { blueIris = "Not checked yet", relay = "Not checked yet", ageSeconds = (long?)null };
                    return new { blueIris = Files.Text(status, "blueIris"), relay = Files.Text(status, "relay"), ageSeconds = Math.Max(0, Files.Now() - Convert.ToInt64(status["time"])) };
                }
                default:
                    throw new BridgeError("Unknown request: " + action);
            }
        }

        private static string Secret() {
            var bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Files.Hex(bytes);
        }
    }
}

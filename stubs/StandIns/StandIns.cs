// Stand-ins for the two servers that IrisView Bridge talks to, for machines that have neither: "blueiris" is a
// small Blue Iris web server (its JSON API at POST /json), "relay" a small notification relay with the phones'
// claim call. Each serves one JSON request at a time on 127.0.0.1 and prints what it is told.
//   mono bin/stubs/StandIns.exe blueiris PORT USER PASSWORD SHORT="Display name" [SHORT="Display name" ...]
//   mono bin/stubs/StandIns.exe relay PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace IrisViewBridge.StandIns {
    // Answers a request with an HTTP error status and {"error": message}.
    internal sealed class Refusal : Exception {
        public readonly int Status;
        public Refusal(int status, string message) : base(message) { Status = status; }
    }

    internal static class StandInProgram {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        private static int Main(string[] args) {
            Func<string, Dictionary<string, object>, object> handler;
            if (args.Length >= 4 && args[0] == "blueiris") handler = new BlueIrisStandIn(args[2], args[3], args.Skip(4)).Handle;
            else if (args.Length == 2 && args[0] == "relay") handler = new RelayStandIn().Handle;
            else {
                Console.Error.WriteLine("Usage: StandIns.exe blueiris PORT USER PASSWORD SHORT=\"Display name\"... | relay PORT");
                return 2;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[1]) + "/");
            listener.Start();
            Console.WriteLine(args[0] + " stand-in listening on http://127.0.0.1:" + args[1] + "/");
            while (true) {
                HttpListenerContext context = listener.GetContext();
                object reply;
                try {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) {
                        var request = Json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                        if (request == null) throw new Refusal(400, "Send one JSON object.");
                        reply = handler(context.Request.Url.AbsolutePath, request);
                    }
                } catch (Refusal e) {
                    context.Response.StatusCode = e.Status;
                    reply = new { error = e.Message };
                } catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is InvalidCastException || e is FormatException) {
                    context.Response.StatusCode = 400;
                    reply = new { error = "Bad request" };
                }
                byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(reply));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public static string Text(Dictionary<string, object> item, string key) { object value; return item.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : ""; }
        public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
    }
}

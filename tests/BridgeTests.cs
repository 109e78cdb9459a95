using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace IrisViewBridge.Tests {
    public class BridgeTests {
        [Fact]
        public void SaveThenLoadNeverReturnsThePasswordAndABlankOneKeepsIt() {
            string directory = Programs.Install(Programs.FreePort());
            // "configured" is true only once a bridgeId exists, and only the first successful save
            // creates one.
            Assert.False((bool)Programs.Data(Programs.Ui(directory, "load"))["configured"]);
            Programs.Data(Programs.Ui(directory, "save", Programs.Connection("secret")));
            // This save sends an empty password, so the saved "secret" is kept, because save
            // overwrites the password only when the new one is not empty; name and URL are
            // replaced.
            Programs.Data(Programs.Ui(directory, "save", Programs.Connection("", "https://localhost:8443", "Cabin")));
            Dictionary<string, object> loaded = Programs.Data(Programs.Ui(directory, "load"));
            Assert.Equal(new object[] { "Cabin", "https://localhost:8443", "admin", true }, new[] { loaded["name"], loaded["biUrl"], loaded["username"], loaded["configured"] });
            Assert.False(loaded.ContainsKey("password"));
            // connection.json holds the password as plain JSON, so this proves the blank second
            // save kept it.
            Assert.Contains("\"password\":\"secret\"", File.ReadAllText(Path.Combine(directory, "connection.json")));
        }

        [Fact]
        public void SaveRefusesAnIncompleteConnection() {
            string directory = Programs.Install(Programs.FreePort());
            // Each case trips one check in save: a name that is blank after Trim, an empty
            // username, a non-http scheme, an address with no http or https scheme, and an empty
            // password with none saved.
            foreach (object values in new[] { Programs.Connection("secret", name: " "), Programs.Connection("secret", username: ""), Programs.Connection("secret", "ftp://127.0.0.1"), Programs.Connection("secret", "127.0.0.1:81"), Programs.Connection("") }) {
                Dictionary<string, object> answer = Programs.Ui(directory, "save", values);
                Assert.False((bool)answer["ok"]);
                Assert.NotEmpty((string)answer["error"]);
            }
            // Every save threw before Files.Write, so no connection.json exists and load still
            // answers unconfigured.
            Assert.False((bool)Programs.Data(Programs.Ui(directory, "load"))["configured"]);
        }

        [Fact]
        public void WorkerReportsBlueIrisHealthAndEndsOnStop() {
            using (var blueIris = new StandIn("blueiris", "admin secret front=Front")) {
                string directory = Programs.Install(Programs.FreePort());
                Dictionary<string, object> health = Programs.Data(Programs.Ui(directory, "health"));
                // No worker has written status.json yet, so health answers "Not checked yet" with
                // a null age.
                Assert.Null(health["ageSeconds"]);
                Programs.Data(Programs.Ui(directory, "save", Programs.Connection("secret", blueIris.Url)));
                using (Process worker = StartWorker(directory)) {
                    Assert.True(Programs.WaitFor(() => (health = Programs.Data(Programs.Ui(directory, "health")))["blueIris"].Equals("Connected"), 20));
                    // ageSeconds is now minus the status time, clamped at zero, and a worker
                    // polling every five seconds keeps it within ten.
                    Assert.InRange(Convert.ToInt64(health["ageSeconds"]), 0, 10);
                    // The line sets the event from StopRequested, so WaitOne in Run returns true,
                    // the loop ends and Main returns 0.
                    worker.StandardInput.WriteLine("stop");
                    Assert.True(worker.WaitForExit(15000));
                    Assert.Equal(0, worker.ExitCode);
                }
                Programs.Data(Programs.Ui(directory, "save", Programs.Connection("wrong", blueIris.Url)));
                using (Process worker = StartWorker(directory)) {
                    Assert.True(Programs.WaitFor(() => Programs.Data(Programs.Ui(directory, "health"))["blueIris"].Equals("Sign-in refused"), 20));
                    // Closing standard input makes ReadLine return null, which also sets the stop
                    // event.
                    worker.StandardInput.Close();
                    Assert.True(worker.WaitForExit(15000));
                }
            }
        }

        [Fact]
        public void TriggeredAlertReachesTheRelayWithItsCameraName() {
            using (var blueIris = new StandIn("blueiris", "admin secret front=\"Front door\""))
            using (var relay = new StandIn("relay")) {
                string directory = Programs.Install(relay.Port);
                Programs.Data(Programs.Ui(directory, "save", Programs.Connection("secret", blueIris.Url)));
                using (Process worker = StartWorker(directory)) {
                    // Waiting for "Connected" first means the worker is polling with since set to
                    // its start time. For example, a start at 100 with no alerts leaves since at
                    // 100, so a trigger at 103 is returned by the next poll.
                    Assert.True(Programs.WaitFor(() => Programs.Data(Programs.Ui(directory, "health"))["relay"].Equals("Connected"), 20));
                    Assert.Equal("success", Programs.Post(blueIris.Url + "json", new { cmd = "trigger", camera = "front" })["result"]);
                    // "Front door" comes only from the camlist optionDisplay, so this checks the
                    // name lookup in NewAlerts as well as delivery.
                    Assert.True(Programs.WaitFor(() => relay.Output.Contains("Event: Front door (front)"), 20));
                    worker.StandardInput.Close();
                    Assert.True(worker.WaitForExit(15000));
                }
            }
        }

        [Fact]
        public void PairGivesATenMinuteCodeAndItsQrForEachRole() {
            using (var relay = new StandIn("relay")) {
                string directory = Programs.Install(relay.Port);
                Programs.Data(Programs.Ui(directory, "save", Programs.Connection("secret")));
                foreach (string role in new[] { "member", "admin" }) {
                    Dictionary<string, object> pairing = Programs.Data(Programs.Ui(directory, "pair", new { role = role }));
                    Assert.NotEmpty((string)pairing["code"]);
                    // The relay sets the expiry to its Now() plus 600. The lower bound of 590
                    // leaves time between the relay's clock read and the test's.
                    Assert.InRange(Convert.ToInt64(pairing["expiresAt"]) - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 590, 600);
                    // qr is the base64 of a PNG. At 10 pixels per module, even the smallest QR
                    // code is wider than 100 pixels.
                    using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)pairing["qr"])))) Assert.True(image.Width > 100);
                }
            }
        }

        [Fact]
        public void ClaimedCodeIsListedUntilRevoked() {
            using (var relay = new StandIn("relay")) {
                string directory = Programs.Install(relay.Port);
                Programs.Data(Programs.Ui(directory, "save", Programs.Connection("secret")));
                string code = (string)Programs.Data(Programs.Ui(directory, "pair", new { role = "admin" }))["code"];
                // The phone's claim goes straight to the relay, not through the bridge, and it
                // uses the code once.
                Assert.Equal("admin", Programs.Post(relay.Url + "claim/" + code, new { name = "Test phone" })["role"]);
                // The relay lists devices per bridge, so this install's single claim makes Single
                // hold.
                var device = (Dictionary<string, object>)((object[])Programs.Data(Programs.Ui(directory, "devices"))["devices"]).Single();
                Assert.Equal("Test phone", device["name"]);
                Programs.Data(Programs.Ui(directory, "revoke", new { id = device["id"] }));
                Assert.Empty((object[])Programs.Data(Programs.Ui(directory, "devices"))["devices"]);
            }
        }

        [Fact]
        public void RelayRequestsNeedASavedConnectionAndAReachableRelay() {
            string directory = Programs.Install(Programs.FreePort());
            // Connection.Saved throws before any relay call, so every action gets this text
            // without touching the network.
            foreach (string action in new[] { "pair", "devices", "revoke" }) Assert.Equal("Save the connection first.", Programs.Ui(directory, action, new { role = "member", id = "x" })["error"]);
            Programs.Data(Programs.Ui(directory, "save", Programs.Connection("secret")));
            // Nothing listens on the free port, so the WebException carries no response and Post
            // reports "Cannot be reached".
            Assert.Equal("Cannot be reached", Programs.Ui(directory, "pair", new { role = "member" })["error"]);
        }

        /// <summary>
        /// The worker runs under mono in --run-stdin mode with the install folder as working
        /// directory, so each test stops it through its standard input.
        /// </summary>
        private static Process StartWorker(string directory) {
            return Programs.Start("mono", Path.Combine(directory, "IrisViewBridge.exe") + " --run-stdin", directory);
        }
    }
}

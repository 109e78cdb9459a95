// Stand-in for the notification relay and the phones behind it. It knows a bridge by its id and secret (first
// contact registers it, a wrong secret is refused), prints each event it takes, makes single-use ten-minute pairing
// codes with a role, lets a phone claim a code (POST /claim/CODE {"name": ...}), and lists and revokes devices.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using static IrisViewBridge.StandIns.StandInProgram;

namespace IrisViewBridge.StandIns {
    internal sealed class RelayStandIn {
        private sealed class Code { public string Bridge, Role; public long Expires; }
        private sealed class Device { public string Bridge, Id, Name, Role; }

        private readonly Dictionary<string, string> bridges = new Dictionary<string, string>();
        private readonly Dictionary<string, Code> codes = new Dictionary<string, Code>();
        private readonly List<Device> devices = new List<Device>();

        public object Handle(string path, Dictionary<string, object> request) {
            if (path.StartsWith("/claim/")) {
                Code code;
                string key = path.Substring("/claim/".Length);
                if (!codes.TryGetValue(key, out code) || code.Expires <= Now()) throw new Refusal(410, "This pairing code is unknown, used or expired.");
                codes.Remove(key);
                var device = new Device { Bridge = code.Bridge, Id = Guid.NewGuid().ToString("N"), Name = Text(request, "name").Length > 0 ? Text(request, "name") : "Phone", Role = code.Role };
                devices.Add(device);
                Console.WriteLine("Paired " + device.Name + " as " + device.Role);
                return new { id = device.Id, role = device.Role };
            }
            string bridge = Text(request, "bridgeId"), secret = Text(request, "secret"), known;
            if (bridge.Length == 0 || secret.Length == 0 || (bridges.TryGetValue(bridge, out known) && known != secret)) throw new Refusal(403, "Unknown bridge or wrong secret.");
            bridges[bridge] = secret;
            switch (path) {
                case "/events":
                    foreach (Dictionary<string, object> item in (object[])request["events"]) Console.WriteLine("Event: " + Text(item, "cameraName") + " (" + Text(item, "camera") + ") at " + DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(item["time"])).ToString("u"));
                    return new { };
                case "/pair":
                    string role = Text(request, "role");
                    if (role != "member" && role != "admin") throw new Refusal(400, "Unknown role.");
                    string value = NewCode();
                    codes[value] = new Code { Bridge = bridge, Role = role, Expires = Now() + 600 };
                    return new { code = value, expiresAt = codes[value].Expires };
                case "/devices":
                    return new { devices = devices.Where(d => d.Bridge == bridge).Select(d => new { id = d.Id, name = d.Name }).ToArray() };
                case "/revoke":
                    if (devices.RemoveAll(d => d.Bridge == bridge && d.Id == Text(request, "id")) == 0) throw new Refusal(404, "No such device.");
                    return new { };
            }
            throw new Refusal(404, "Not found");
        }

        // Eight characters from an alphabet without look-alikes, such as "K7QM-2XPD".
        private static string NewCode() {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var bytes = new byte[8];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            string code = new string(bytes.Select(b => alphabet[b % alphabet.Length]).ToArray());
            return code.Substring(0, 4) + "-" + code.Substring(4);
        }
    }
}

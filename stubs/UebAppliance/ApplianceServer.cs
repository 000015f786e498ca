// Stand-in for the backup appliance's REST API (the appliance itself commands hypervisors and is not
// rebuilt here). It answers, from an in-memory state seeded from a JSON file, every path UebWrapper calls.
// Its licence endpoint always refuses: the licence it returns grants no RDR feature.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace zenmerio.stubs.ueb
{
    public class ApplianceServer : IDisposable
    {
        // Fixed: no state, setting or key adds an RDR feature.
        private const string FeatureString = "BASE,REPLICATION,ARCHIVE";

        private readonly JObject _state;
        private readonly object _lock = new object();
        private HttpListener _listener;
        private int _next = 1000;

        public ApplianceServer(string stateFile)
        {
            _state = JObject.Parse(File.ReadAllText(stateFile));
        }

        /// <summary>
        /// Serves plain http, or https with the certificate (which holds its private key) when one is
        /// given, as a remote appliance does.
        /// </summary>
        public void Start(int port, X509Certificate2 certificate = null)
        {
            // Mono's listener takes a certificate through Mono.Security, which is not among the net48
            // reference assemblies, so it is bound when the stand-in runs.
            _listener = certificate == null ? new HttpListener() : (HttpListener)Type.GetType("Mono.Security.Interface.MonoTlsProviderFactory, Mono.Security", true)
                .GetMethod("CreateHttpListener").Invoke(null, new object[] { certificate, null, null });
            string scheme = certificate == null ? "http" : "https";
            _listener.Prefixes.Add(string.Format("{0}://127.0.0.1:{1}/", scheme, port));
            _listener.Prefixes.Add(string.Format("{0}://localhost:{1}/", scheme, port));
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            if (_listener != null)
            {
                _listener.Close();
                _listener = null;
            }
        }

        private void Serve()
        {
            HttpListener listener = _listener;
            while (listener != null && listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            int status = 200;
            string reason = null;
            object body;
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    text = reader.ReadToEnd();
                JObject request = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                lock (_lock)
                    body = Route(context.Request.HttpMethod, context.Request.Url.AbsolutePath.TrimEnd('/'), context.Request.QueryString, request);
            }
            catch (Refusal refusal)
            {
                status = refusal.Status;
                body = new JObject { ["result"] = new JArray(new JObject { ["code"] = refusal.Code, ["message"] = refusal.Message }) };
                reason = refusal.Message;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.StatusCode = status;
            if (reason != null)
                context.Response.StatusDescription = reason;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private object Route(string method, string path, System.Collections.Specialized.NameValueCollection query, JObject request)
        {
            Match m;
            if (method == "POST" && path == "/api/login")
                return Login(request);
            if (method == "GET" && path == "/api/settings")
                return Data(_state["settings"]);
            if (method == "GET" && path == "/api/hostname")
                return Data(_state["hostname"]);
            if (method == "GET" && path == "/api/backups/latest")
                return LatestBackup(int.Parse(query["iid"] ?? "0"));
            if (method == "POST" && path == "/api/backups/certify")
                return Certify(request);
            if (method == "GET" && path == "/api/credentials/vmware")
                return Data(Find("vmware_credentials", "uuid", query["uuid"], "VMware credential"));
            if (method == "GET" && (m = Regex.Match(path, @"^/api/credentials/full/(\d+)$")).Success)
                return Data(Find("credentials", "credential_id", m.Groups[1].Value, "Credential"));
            if (method == "GET" && path == "/api/networks")
                return new JObject { ["networks"] = _state["networks"] };
            if (method == "GET" && path == "/api/networks/ir")
                return new JObject { ["networks"] = Find("instances", "id", query["iid"], "Instance")["networks"] };
            if (method == "GET" && path == "/api/clients")
                return Data(_state["clients"]);
            if (method == "GET" && path == "/api/mail-config")
                return Data(_state["mail_config"]);
            if (method == "GET" && path == "/api/license")
                return License();
            if (method == "POST" && path == "/api/restore/instant")
                return StartInstantRecovery(request);
            if (method == "GET" && path == "/api/virtual_clients")
                return VirtualClients();
            if (method == "GET" && (m = Regex.Match(path, @"^/api/virtual_clients/(\d+)\.wir/backup_history$")).Success)
                return new JObject { ["last"] = Find("wir", "id", m.Groups[1].Value, "Windows replica")["backup_history"] };
            if (method == "DELETE" && (m = Regex.Match(path, @"^/api/virtual_clients/(\d+)$")).Success)
                return StopInstantRecovery(int.Parse(m.Groups[1].Value));
            if (method == "PUT" && (m = Regex.Match(path, @"^/api/virtual_clients/audit/(start|stop)/(\d+)$")).Success)
                return WirAudit(m.Groups[1].Value == "start", m.Groups[2].Value);
            if (method == "GET" && path == "/api/replicas")
                return Systems("replicas", new JArray(_state["replicas"].Select(r => Without((JObject)r, "recovery_points"))));
            if (method == "GET" && (m = Regex.Match(path, @"^/api/replicas/(\d+)/recovery_points$")).Success)
                return new JObject { ["recovery_points"] = Find("replicas", "replica_id", m.Groups[1].Value, "Replica")["recovery_points"], ["timestamp"] = Now() };
            if (method == "PUT" && (m = Regex.Match(path, @"^/api/replicas/audit/(start|stop)/(\d+)$")).Success)
                return ReplicaAudit(m.Groups[1].Value == "start", m.Groups[2].Value, request);
            throw new Refusal(404, 404, "No such path: " + method + " " + path);
        }

        private JObject Login(JObject request)
        {
            bool known = _state["users"].Any(u => (string)u["username"] == (string)request["username"] && (string)u["password"] == (string)request["password"]);
            if (!known)
                throw new Refusal(401, 1001, "Invalid username or password");
            return new JObject { ["id"] = 1, ["superuser"] = true, ["administrator"] = true, ["auth_token"] = Guid.NewGuid().ToString("N"), ["timestamp"] = Now() };
        }

        private JObject LatestBackup(int instanceId)
        {
            JToken latest = _state["backups"].Where(b => (int)b["instance_id"] == instanceId)
                .OrderByDescending(b => (DateTime)b["start_time"]).FirstOrDefault();
            if (latest == null)
                throw new Refusal(404, 2001, "No backups for instance " + instanceId);
            var entry = new JObject { ["backup_id"] = latest["backup_id"], ["start_time_string"] = ((DateTime)latest["start_time"]).ToString("yyyy-MM-ddTHH:mm:ss") };
            return new JObject { ["data"] = new JArray(entry), ["timestamp"] = Now() };
        }

        private JObject Certify(JObject request)
        {
            var ids = (request["backup_ids"] ?? new JArray()).Select(i => (int)i).ToList();
            var backups = ids.Select(id => _state["backups"].FirstOrDefault(b => (int)b["backup_id"] == id)).ToList();
            if (ids.Count == 0 || backups.Any(b => b == null))
                throw new Refusal(400, 2002, "Unknown backup ids: " + string.Join(",", ids));
            backups.ForEach(b => b["cert_status"] = request["cert_status"]);
            return new JObject { ["result"] = new JArray() };
        }

        private JObject License()
        {
            return new JObject
            {
                ["name"] = "Appliance licence",
                ["install_date"] = "2026-01-01",
                ["expiration_date"] = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd"),
                ["feature_string"] = FeatureString,
                ["feature_string_description"] = "Backup, replication and archive",
                ["class"] = "appliance",
                ["asset_tag"] = _state["asset_tag"],
                ["timestamp"] = Now()
            };
        }

        private JObject StartInstantRecovery(JObject request)
        {
            JToken backup = _state["backups"].FirstOrDefault(b => (string)b["backup_id"] == (string)request["backup_id"]);
            if (backup == null)
                throw new Refusal(404, 3001, "Backup " + request["backup_id"] + " not found");
            bool vmware = (string)request["hypervisor_type"] == "VMware";
            string list = vmware ? "vm_ir" : "hv_ir";
            int instanceId = (int)backup["instance_id"];
            JArray active = IrList(list);
            if (active.Any(ir => (int)ir["id"] == instanceId))
                throw new Refusal(409, 3002, "Instance " + instanceId + " already has an instant recovery");
            JToken target = request["target"] ?? new JObject();
            active.Add(new JObject
            {
                ["virtual_id"] = instanceId + ".ir",
                ["id"] = instanceId,
                ["type"] = vmware ? "VMware" : "Hyper-V",
                ["vm_name"] = target["name"],
                ["server_name"] = target["host"],
                ["status"] = backup["ir_error"] == null ? "available" : "error",
                ["mode"] = "audit",
                ["created"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["duration"] = "0",
                ["comment"] = backup["ir_error"] ?? "",
                ["moref"] = vmware ? "vm-" + Interlocked.Increment(ref _next) : Guid.NewGuid().ToString()
            });
            return new JObject { ["id"] = instanceId };
        }

        private JObject StopInstantRecovery(int instanceId)
        {
            int removed = 0;
            foreach (string list in new[] { "vm_ir", "hv_ir" })
                foreach (JToken ir in IrList(list).Where(ir => (int)ir["id"] == instanceId).ToList())
                {
                    ir.Remove();
                    removed++;
                }
            if (removed == 0)
                throw new Refusal(404, 3003, "No instant recovery for instance " + instanceId);
            return new JObject { ["result"] = new JArray() };
        }

        private JObject WirAudit(bool start, string instanceId)
        {
            JToken wir = Find("wir", "id", instanceId, "Windows replica");
            wir["mode"] = start ? "audit" : "idle";
            return new JObject { ["result"] = new JArray() };
        }

        private JObject ReplicaAudit(bool start, string replicaId, JObject request)
        {
            JToken replica = Find("replicas", "replica_id", replicaId, "Replica");
            string point = (string)request["recovery_point"];
            if (start && !string.IsNullOrEmpty(point) && !replica["recovery_points"].Any(p => (string)p["snap_id"] == point))
                throw new Refusal(404, 4001, "Recovery point " + point + " not found");
            replica["current_state"] = start ? "audit-rdr" : "idle";
            return new JObject { ["result"] = new JArray() };
        }

        private JObject VirtualClients()
        {
            JObject system = NewSystem();
            system["vm_ir"] = IrList("vm_ir");
            system["hv_ir"] = IrList("hv_ir");
            system["wir"] = new JArray(_state["wir"].Select(w => Without((JObject)w, "backup_history")));
            return new JObject { ["data"] = new JArray(system), ["timestamp"] = Now() };
        }

        private JArray IrList(string name)
        {
            if (_state[name] == null)
                _state[name] = new JArray();
            return (JArray)_state[name];
        }

        private JObject Systems(string name, JToken items)
        {
            JObject system = NewSystem();
            system[name] = items;
            return new JObject { ["data"] = new JArray(system), ["timestamp"] = Now() };
        }

        private JObject NewSystem()
        {
            return new JObject { ["system_id"] = 1, ["system_name"] = _state["hostname"]["name"] };
        }

        private static JObject Without(JObject item, string key)
        {
            var copy = (JObject)item.DeepClone();
            copy.Remove(key);
            return copy;
        }

        private JToken Find(string list, string key, string value, string what)
        {
            JToken found = _state[list].FirstOrDefault(x => (string)x[key] == value);
            if (found == null)
                throw new Refusal(404, 404, what + " " + value + " not found");
            return found;
        }

        private static JObject Data(JToken data)
        {
            return new JObject { ["data"] = data.DeepClone(), ["timestamp"] = Now() };
        }

        private static int Now()
        {
            return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        private class Refusal : Exception
        {
            public Refusal(int status, int code, string message) : base(message)
            {
                Status = status;
                Code = code;
            }

            public int Status { get; }
            public int Code { get; }
        }
    }

    public static class Program
    {
        /// <summary>
        /// UebAppliance.exe [port] [state.json] [certificate.pfx]: serves until the process is stopped,
        /// over https when a PKCS#12 file with the certificate and its key (no password) is given.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 80;
            string state = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appliance-state.json");
            var server = new ApplianceServer(state);
            server.Start(port, args.Length > 2 ? new X509Certificate2(args[2], string.Empty) : null);
            Console.WriteLine("UEB appliance stand-in listening on 127.0.0.1:{0} and localhost:{0}", port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

/*
 * Wraps an appliance's JSON REST API in blocking calls that share one HttpClient. A constructor
 * sets the base address and the JSON Accept header. Login posts the credentials and adds the
 * returned token as a default AuthToken header, so every later request on the instance carries it;
 * the parameterless constructor calls Login itself, but only when not running on Unix. Query
 * methods return null or an empty list when the status is not a success. The start and stop
 * methods send one request, turn a failure into an exception that carries the first server
 * message, then poll GetActiveIR or GetReplicas every 1.5 seconds until the target reaches the
 * wanted state or the timeout, in seconds, passes.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Net.Http.Formatting;
using zenmerio.rdr.ueb.dtos;
using zenmerio.rdr.common;
using System.Linq;
using System.Diagnostics;
using System.Threading;

namespace zenmerio.rdr.ueb
{
    public class UebWrapper : IDisposable
    {
        /// <summary>
        /// StopIR compares its short irType argument against these values. vm_wir, vm_replica, and
        /// vm_backup with wprotect_backup each have their own branch. vm_standby matches no branch,
        /// so StopIR returns without sending any request.
        /// </summary>
        public enum IRType : short
        {
            vm_backup = 0,
            vm_wir = 1,
            vm_replica = 2,
            vm_standby = 3,
            wprotect_backup = 4,
        }

        private readonly string _user;
        private readonly string _password;
        /// <summary>
        /// Set only by Login. It stays null until a login succeeds.
        /// </summary>
        private string _auth;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Five minutes per HTTP call. This is separate from the polling timeouts of the start and
        /// stop methods, so a single poll can outlast them.
        /// </summary>
        private readonly TimeSpan _httpTimeout = new TimeSpan(0,0,5,0);

        public UebWrapper()
        {
            // On Unix this address, with no explicit port, is kept and no login happens. _user
            // stays null, so even a later Login call returns early and requests go out without an
            // AuthToken header.
            _httpClient = new HttpClient { Timeout = _httpTimeout, BaseAddress = new Uri("http://localhost") };
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Off Unix the credentials are fixed and port 80 is set explicitly. Login runs inside
            // the constructor, so a failed login throws out of construction.
            if (Environment.OSVersion.Platform != System.PlatformID.Unix)
            {
                _user = "root";
                _password = "PASSWORD_PLACEHOLDER";
                _httpClient.BaseAddress = new Uri(string.Format("http://{0}:{1}", "localhost", 80));
                Login();
            }
        }

        public string GetMailFrom()
        {
            // The base address has no path, so this leading-slash path and the slash-less paths
            // used elsewhere both resolve to the server root.
            HttpResponseMessage response = _httpClient.GetAsync("/api/settings/?sid=1&showFlat").Result;
            if (response.IsSuccessStatusCode)
            {
                // The response is read as an ExpandoObject, and data.data is treated as a list of
                // objects with field and value members. The first entry whose field equals
                // "ReportFrom" supplies the result; if no entry matches, the method returns null.
                dynamic data = response.Content.ReadAsAsync<System.Dynamic.ExpandoObject>().Result;
                var setting = ((System.Collections.IEnumerable)data.data).Cast<dynamic>().Where(p => p.field == "ReportFrom").FirstOrDefault();
                if (setting != null)
                {
                    return setting.value;
                }
            }
            return null;
        }

        /// <summary>
        /// This constructor uses https with the given ip and port and does not log in. The caller
        /// must call Login before making authenticated requests.
        /// </summary>
        public UebWrapper(string ip, int port, string user, string password)
        {
            _user = user;
            _password = password;
            _httpClient = new HttpClient { Timeout = _httpTimeout, BaseAddress = new Uri(string.Format("https://{0}:{1}", ip, port)) };
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public void Login()
        {
            // With either credential missing, Login returns silently and adds no header.
            if (string.IsNullOrEmpty(_user) || string.IsNullOrEmpty(_password))
            {
                return;
            }
            var loginPost = new UebLoginPost { username = _user, password = _password };

            // A non-success login throws with only the HTTP reason phrase; the response body is
            // not read.
            HttpResponseMessage response = _httpClient.PostAsJsonAsync("api/login", loginPost).Result;
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(response.ReasonPhrase);
            }
            var rslt = response.Content.ReadAsAsync<UebLoginResult>().Result;
            _auth = rslt.auth_token;
            // The token goes into the default headers, which every later call on this HttpClient
            // sends. A second Login call adds a second value under the same header name instead of
            // replacing the first.
            _httpClient.DefaultRequestHeaders.Add("AuthToken", _auth);
        }

        public string GetApplianceFqdn()
        {
            HttpResponseMessage response = _httpClient.GetAsync("api/hostname/?sid=1").Result;
            if (response.IsSuccessStatusCode)
            {
                dynamic hostname = response.Content.ReadAsAsync<System.Dynamic.ExpandoObject>().Result;
                // long_name is preferred over name. For example, an empty long_name with name
                // "host1" returns "host1". If both are empty, or the status is not a success, the
                // method returns null.
                if (!string.IsNullOrEmpty(hostname.data.long_name))
                {
                    return hostname.data.long_name;
                }
                else if (!string.IsNullOrEmpty(hostname.data.name))
                {
                    return hostname.data.name;
                }
            }
            return null;
        }

        public UebLastBackup GetLastVMBackup(int instanceId)
        {
            HttpResponseMessage response = _httpClient.GetAsync(string.Format("api/backups/latest/?iid={0}", instanceId)).Result;
            if (response.IsSuccessStatusCode)
            {
                var rslt = response.Content.ReadAsAsync<UebRootLastBackup>().Result;
                // Returns the first element of data, or null when data is empty.
                return rslt.data.FirstOrDefault();
            }
            return null;
        }

        public UEBVmwareCredential GetVMwareCredentials(string serverId)
        {
            HttpResponseMessage response = _httpClient.GetAsync(string.Format("api/credentials/vmware/?uuid={0}", serverId)).Result;
            if (response.IsSuccessStatusCode)
            {
                var cred = response.Content.ReadAsAsync<UEBRootVmwareCredential>().Result;
                return cred.data;
            }
            return null;
        }

        public UebCredential GetUebCredential(int credId)
        {
            HttpResponseMessage response = _httpClient.GetAsync(string.Format("api/credentials/full/{0}", credId)).Result;
            if (response.IsSuccessStatusCode)
            {
                var cred = response.Content.ReadAsAsync<UebRootCredential>().Result;
                return cred.data;
            }
            return null;
        }

        public IList<UEBWIRBackup> GetLastWIRBackups(int instanceId)
        {
            // The path embeds the instance id before the ".wir" suffix, so id 7 requests
            // api/virtual_clients/7.wir/backup_history.
            HttpResponseMessage response = _httpClient.GetAsync(string.Format("api/virtual_clients/{0}.wir/backup_history", instanceId)).Result;
            if (!response.IsSuccessStatusCode)
            {
                // A failed request yields an empty list rather than null, so callers can enumerate
                // the result without a null check.
                return new List<UEBWIRBackup>();
            }             
            var rslt = response.Content.ReadAsAsync<UEBRootWIRBackups>().Result;
            // Returns the root's Last member as deserialized, which may itself be null if the body
            // lacks it.
            return rslt.Last;
        }

        public List<UEBNetwork> GetUEBNetworks()
        {
            HttpResponseMessage response = _httpClient.GetAsync("/api/networks").Result;
            if (response.IsSuccessStatusCode)
            {
                // Returns the deserialized Networks list directly. Only a non-success status
                // produces the empty list below.
                return response.Content.ReadAsAsync<UEBRootNetworks>().Result.Networks;
            }
            return new List<UEBNetwork>();
        }

        public List<UebVmNetwork> GetVmNetworks(string hypervisor, int InstanceId)
        {
            // hypervisor is inserted into the query string unencoded, next to the instance id.
            HttpResponseMessage response = _httpClient.GetAsync(string.Format("/api/networks/ir?hypervisor_type={0}&iid={1}", hypervisor, InstanceId)).Result;
            if (response.IsSuccessStatusCode)
            {
                return response.Content.ReadAsAsync<UebRootVmNetwork>().Result.networks;
            }            
            return new List<UebVmNetwork>();
        }
        /// <summary>
        /// Builds a fresh formatter on each access, using the serializer settings from Helper. The
        /// start methods send their bodies through it, while Login and SetBackupCertified use
        /// PostAsJsonAsync with the default settings.
        /// </summary>
        private static JsonMediaTypeFormatter JsonFormatter
        {
            get
            {
                return new JsonMediaTypeFormatter { SerializerSettings = Helper.GetJsonSerializerSettings };
            }
        }
        /// <summary>
        /// Start a IR VMWare
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="backupId"></param>
        /// <param name="host"></param>
        /// <param name="vmName"></param>
        /// <param name="datastoreName"></param>
        /// <param name="resourcePoolId"></param>
        /// <param name="imageLevel"></param>
        /// <param name="timeout"></param>
        /// <returns>vm-moref</returns>
        public string StartIR_Vim(string ip, int instanceId, string backupId, string host, string vmName, string datastoreName, string resourcePoolId, bool imageLevel, int timeout)
        {
            // Audit is true and Poweron is false, so the restore is requested in audit mode with
            // the VM left powered off.
            var body = new UEBRestore
            {
                image_level = imageLevel,
                hypervisor_type = "VMware",
                Address = ip,
                Audit = true,
                Poweron = false,
                Backup_id = backupId,
                Target = new TargetVim { Datastore = datastoreName, Group = resourcePoolId, Host = host, Name = vmName }
            };
            HttpResponseMessage response = _httpClient.PostAsync("api/restore/instant/?sid=1", body, JsonFormatter).Result;
            if (!response.IsSuccessStatusCode)
            {
                // On failure the error body is read as UEBRootResult, and its first Message
                // replaces the reason phrase when one is present. The same pattern is repeated
                // after every start and stop request below.
                var result = response.Content.ReadAsAsync<UEBRootResult>().Result;
                var errorMessage = response.ReasonPhrase;
                if (result.Result != null && result.Result.Any())
                {
                    errorMessage = result.Result.First().Message;
                }
                throw new Exception(errorMessage);
            }

            // The polling starts only after the POST succeeded, and the stopwatch limits the whole
            // wait to timeout seconds.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            while (true)
            {
                try
                {
                    var ir = GetActiveIR();
                    if (ir != null)
                    {
                        // The entry is matched by instanceId in vm_ir. Status is lowercased, so
                        // "Available" and "available" both succeed. Any other status, or a missing
                        // entry, means keep polling.
                        var ir_vmware = ir.vm_ir.FirstOrDefault(f => f.id == instanceId);
                        if (ir_vmware != null)
                        {
                            if (ir_vmware.status.ToLower() == ("available"))
                            {
                                return ir_vmware.moref;
                            }
                            else if (ir_vmware.status.ToLower() == "error")
                            {
                                string errorMessage = "Internal error IR";
                                if (!string.IsNullOrEmpty(ir_vmware.comment))
                                {
                                    errorMessage = ir_vmware.comment;
                                }
                                // RDRException marks a final server-reported failure. The comment
                                // is used as the message when it is not empty.
                                throw new RDRException(errorMessage);
                            }
                        }
                    }
                }
                catch (RDRException ex)
                {
                    // Only RDRException leaves the loop. Any other exception in the body, such as
                    // a network error or a null vm_ir list, is swallowed and the loop keeps
                    // polling.
                    throw ex;
                }
                catch { }

                // Elapsed time is divided by 1000 with integer division before the comparison.
                // With timeout 60, 60999 ms gives 60, which is not greater than 60, so the loop
                // ends on the first check after 61000 ms.
                if ((sw.ElapsedMilliseconds / 1000) > timeout)
                {
                    throw new TimeoutException("Timeout");
                }

                // 1.5 seconds between polls. Each GetActiveIR call can take up to the five-minute
                // HTTP timeout, so the total wait can exceed timeout.
                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// Starts replica audit
        /// </summary>
        /// <param name="replica_id"></param>
        /// <param name="snapshot"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public string StartReplicaAudit(int replica_id, string snapshot, int timeout)
        {
            // The ExpandoObject is cast to object in the PutAsync call because extension methods
            // cannot be bound with a dynamic argument.
            dynamic body = new System.Dynamic.ExpandoObject();
            body.powerOn = false;
            body.recovery_point = snapshot;
            HttpResponseMessage response = _httpClient.PutAsync(string.Format("api/replicas/audit/start/{0}/?sid=1", replica_id), (object)body, JsonFormatter).Result;
            if (!response.IsSuccessStatusCode)
            {
                var result = response.Content.ReadAsAsync<UEBRootResult>().Result;
                var errorMessage = response.ReasonPhrase;
                if (result.Result != null && result.Result.Any())
                {
                    errorMessage = result.Result.First().Message;
                }
                throw new Exception(errorMessage);
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();
            while (true)
            {
                try
                {
                    var replicas = GetReplicas();
                    if (replicas != null)
                    {
                        var replica = replicas.FirstOrDefault(f => f.replica_id == replica_id);
                        // Success means current_state lowercases to "audit-rdr", and the method
                        // then returns replica_guid. No state is treated as an error here, so a
                        // replica that never reaches audit ends only by timeout.
                        if (replica != null && replica.current_state.ToLower() == "audit-rdr")
                        {
                            return replica.replica_guid;
                        }
                    }
                }
                catch { }

                if ((sw.ElapsedMilliseconds / 1000) > timeout)
                {
                    throw new TimeoutException("Timeout");
                }

                Thread.Sleep(1500);
            }
        }

        public List<UebReplica> GetReplicas()
        {
            HttpResponseMessage response = _httpClient.GetAsync("api/replicas/?sid=1").Result;
            if (response.IsSuccessStatusCode)
            {
                var replicas = response.Content.ReadAsAsync<UebRootReplica>().Result;
                // If data is empty, FirstOrDefault returns null and the .replicas access throws.
                // The polling loops in StartReplicaAudit and StopIR catch that; other callers
                // receive the exception.
                return replicas.data.FirstOrDefault().replicas;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Search a replicate by Instance Id
        /// </summary>
        /// <param name="instance_id"></param>
        /// <returns></returns>
        public UebReplica GetReplicaFromInstanceId(int instance_id)
        {
            HttpResponseMessage response = _httpClient.GetAsync("api/replicas/?sid=1").Result;
            if (response.IsSuccessStatusCode)
            {
                // This sends the same request as GetReplicas, then picks the first replica whose
                // instance_id matches. It returns null when none matches.
                return response.Content.ReadAsAsync<UebRootReplica>().Result.data.FirstOrDefault().replicas.Where(x => x.instance_id == instance_id).FirstOrDefault();
            }
            return null;
        }

        public UebReplicaRecoveryPoint GetLastReplica(int replica_id)
        {
            // A replica_id of 0 is treated as no replica: the method returns null without sending
            // a request.
            if (replica_id != 0)
            {
                HttpResponseMessage response = _httpClient.GetAsync(string.Format("api/replicas/{0}/recovery_points", replica_id)).Result;
                if (response.IsSuccessStatusCode)
                {
                    var rep_result = response.Content.ReadAsAsync<UebRootReplicaRecoveryPoint>().Result;
                    // Guard points are excluded, then the newest by timestamp is taken. For
                    // example, points at t1 (guard), t2 and t3 return t3. If only guard points
                    // exist, the result is null.
                    return rep_result.recovery_points.Where(x => x.is_guard == false).OrderByDescending(o => o.timestamp).FirstOrDefault();
                }
            }
            return null;
        }

        /// <summary>
        /// Check if appliance has a wir virtual client with the instanceId and its status.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="status"></param>
        public void CheckWirStatus(int instanceId, string status)
        {
            // A null result from GetActiveIR, which also covers swallowed errors, is reported as
            // an unreadable client list.
            var activeIr = this.GetActiveIR();
            if (activeIr == null)
            {
                throw new Exception(string.Format("Cant read the virtual clients from the appliance to check Windows Replica ({0})", instanceId));
            }
            var ir = activeIr.wir.FirstOrDefault(f => f.id == instanceId);
            if (ir != null)
            {
                // Only mode is lowercased before the comparison, so status must be passed in lower
                // case. Mode "Idle" passes with "idle", but with "Idle" the check always throws.
                if (ir.mode.ToLower() != status)
                {
                    throw new Exception(string.Format("Windows Replica ({0}) is in {1} state, it should be in {2} state, go to Recover->Replicas to fix this.", instanceId, ir.mode, status));
                }
            }
            else
            {
                throw new Exception(string.Format("Windows Replica ({0}) doesnt exist, go to Recover->Replicas and create it", instanceId));
            }
        }

        /// <summary>
        /// Start a WIR client.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns>vm_guid</returns>
        public string Start_WIR(int instanceId, int timeout)
        {            
            // PowerOn false starts the client without powering on the VM.
            UebRestoreWir body = new UebRestoreWir
            {
                PowerOn = false
            };

            HttpResponseMessage response = _httpClient.PutAsync($"api/virtual_clients/audit/start/{instanceId}/?sid=1", body, JsonFormatter).Result;
            if (!response.IsSuccessStatusCode)
            {
                var result = response.Content.ReadAsAsync<UEBRootResult>().Result;
                var errorMessage = response.ReasonPhrase;
                if (result.Result != null && result.Result.Any())
                {
                    errorMessage = result.Result.First().Message;
                }
                throw new Exception(errorMessage);
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();
            while (true)
            {
                try
                {
                    var ir = GetActiveIR();
                    if (ir != null)
                    {
                        var ir_wir = ir.wir.FirstOrDefault(f => f.id == instanceId);
                        if (ir_wir != null)
                        {
                            // Both "audit" and "audit-rdr" count as started, and the method
                            // returns vm_guid. "halted" is final and throws; any other mode keeps
                            // polling.
                            if (ir_wir.mode.ToLower() == "audit" || ir_wir.mode.ToLower() == "audit-rdr")
                            {
                                return ir_wir.vm_guid;
                            }
                            else if (ir_wir.mode.ToLower() == "halted")
                            {
                                throw new RDRException("The client is in halted state, go to Recover->Replicas to see error message and fix the issue.");
                            }

                        }
                    }
                }
                catch (RDRException)
                {
                    // A bare throw rethrows the RDRException with its original stack trace.
                    throw;
                }
                catch { }

                if ((sw.ElapsedMilliseconds / 1000) > timeout)
                {
                    throw new TimeoutException("Timeout");
                }

                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// Start a IR Hyper-V
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="backupId"></param>
        /// <param name="serverName"></param>
        /// <param name="vmName"></param>
        /// <param name="destinationPath"></param>
        /// <param name="imageLevel"></param>
        /// <param name="timeout"></param>
        /// <returns>vm-guid</returns>
        public string StartIR_Hv(string ip, int instanceId, string backupId, string serverName, string vmName, string destinationPath, string switchName, bool imageLevel, int timeout)
        {
            var body = new UEBRestore
            {
                image_level = imageLevel,
                hypervisor_type = "Hyper-V",
                Address = ip,
                Audit = true,
                Poweron = false,
                Backup_id = backupId,
                Target = new TargetHv { Directory = destinationPath, Switch = switchName, Host = serverName, Name = vmName }
            };

            // If hv_ir already has an entry for instanceId, no restore is posted. Mode "audit"
            // returns the existing moref, and any other mode throws. A null hv_ir skips this
            // check.
            var ir = this.GetActiveIR();
            if (ir != null && ir.hv_ir != null)
            {
                var ir_hv = ir.hv_ir.FirstOrDefault(f => f.id == instanceId);
                if (ir_hv != null)
                {
                    if (ir_hv.mode.ToLower() != "audit")
                    {
                        throw new Exception(string.Format("The VM ({0}) IR is already started", vmName));
                    }
                    return ir_hv.moref;
                }
            }
            HttpResponseMessage response = _httpClient.PostAsync("api/restore/instant/?sid=1", body, JsonFormatter).Result;
            if (!response.IsSuccessStatusCode)
            {
                var result = response.Content.ReadAsAsync<UEBRootResult>().Result;
                var errorMessage = response.ReasonPhrase;
                if (result.Result != null && result.Result.Any())
                {
                    errorMessage = result.Result.First().Message;
                }
                throw new Exception(errorMessage);
            }


            Stopwatch sw = new Stopwatch();
            sw.Start();
            while (true)
            {
                try
                {
                    ir = this.GetActiveIR();
                    if (ir != null)
                    {
                        // Unlike the check above, a null hv_ir is not tested here. The resulting
                        // exception is swallowed, so polling continues until timeout.
                        var ir_hv = ir.hv_ir.FirstOrDefault(f => f.id == instanceId);
                        if (ir_hv != null)
                        {
                            if (ir_hv.status.ToLower() == ("available"))
                            {
                                return ir_hv.moref;
                            }
                            else if (ir_hv.status.ToLower() == "error")
                            {
                                string errorMessage = "Internal error IR";
                                if (!string.IsNullOrEmpty(ir_hv.comment))
                                {
                                    errorMessage = ir_hv.comment;
                                }
                                throw new RDRException(errorMessage);
                            }

                        }
                    }
                }
                catch (RDRException ex)
                {
                    throw ex;
                }
                catch { }

                if ((sw.ElapsedMilliseconds / 1000) > timeout)
                {
                    throw new TimeoutException("Timeout");
                }

                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// Stop IR of VM or WIR
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="deleteVM"></param>
        public void StopIR(int instanceId, short irType, bool deleteVM, string type, int timeout)
        {
            HttpResponseMessage response;
            // Stops a virtual client. If its mode already lowercases to "idle", the method returns
            // early. If GetActiveIR returns null or the entry is missing, the stop request is
            // still sent. deleteVM and type are not used in this branch.
            if (irType == (short)IRType.vm_wir)
            {
                var ir = this.GetActiveIR();
                if (ir != null)
                {
                    var ir_wir = ir.wir.FirstOrDefault(f => f.id == instanceId);
                    if (ir_wir != null && ir_wir.mode.ToLower() == "idle")
                    {
                        // IR is stop, nothing else to do
                        return;
                    }
                }
                // The PUT carries no body, and the target is chosen by the path alone.
                response = _httpClient.PutAsync(string.Format("api/virtual_clients/audit/stop/{0}/?sid=1", instanceId), null).Result;
                if (!response.IsSuccessStatusCode)
                {
                    var result = response.Content.ReadAsAsync<UEBRootResult>().Result;
                    var errorMessage = response.ReasonPhrase;
                    if (result.Result != null && result.Result.Any())
                    {
                        errorMessage = result.Result.First().Message;
                    }
                    throw new Exception(errorMessage);
                }
                Stopwatch sw = new Stopwatch();
                sw.Start();
                while(true)
                {
                    try
                    {
                        var ir_local = this.GetActiveIR();
                        if (ir_local != null)
                        {
                            var ir_wir_local = ir_local.wir.FirstOrDefault(f => f.id == instanceId);
                            // Waiting ends only on "idle". No error mode is recognised, so a
                            // client that never idles ends by timeout.
                            if (ir_wir_local != null && ir_wir_local.mode.ToLower() == "idle")
                            {
                                break;
                            }
                        }
                    }
                    catch { }

                    if ((sw.ElapsedMilliseconds / 1000) > timeout)
                    {
                        throw new TimeoutException("Timeout");
                    }

                    Thread.Sleep(1500);
                }
            }
            else if (irType == (short)IRType.vm_backup || irType == (short)IRType.wprotect_backup)
            {
                // deleteVM sets both DeleteFromHypervisor and force to 1; false sets both to 0.
                var uebBody = new UEBStopIR { DeleteFromHypervisor = deleteVM ? 1 : 0, Type = type, force = deleteVM ? 1 : 0 };

                HttpRequestMessage request = new HttpRequestMessage
                {
                    Method = HttpMethod.Delete,
                    Content = new StringContent(uebBody.ToJsonSerialized()),
                    RequestUri = new Uri(_httpClient.BaseAddress + "api/virtual_clients/" + instanceId + "/?sid=1")
                };

                // There is no polling in this branch: the method returns as soon as the DELETE
                // succeeds.
                response = _httpClient.SendAsync(request).Result;
                if (!response.IsSuccessStatusCode)
                {
                    var cause = response.Content.ReadAsAsync<UEBRootResult>().Result;
                    var errorMessage = response.ReasonPhrase;
                    if (cause.Result != null && cause.Result.Any())
                    {
                        errorMessage = cause.Result.First().Message;
                    }
                    throw new Exception(errorMessage);
                }
            }
            else if (irType == (short)IRType.vm_replica)
            {
                var replica = GetReplicaFromInstanceId(instanceId);
                if (replica == null)
                {
                    throw new Exception(string.Format("  [{0}] Cant find replica, it may have been deleted from appliance.", instanceId));
                }
                // This comparison is case-sensitive, unlike the lowercased checks elsewhere. A
                // state must be exactly "audit-rdr" to continue.
                if (replica.current_state != "audit-rdr")
                {
                    throw new Exception(string.Format("  [{0}] Replica found but state should be audit, cant continue in current state: {1}", instanceId, replica.current_state));
                }
                // The stop uses the replica_id found for the instance, not instanceId itself.
                response = _httpClient.PutAsync(string.Format("api/replicas/audit/stop/{0}/?sid=1", replica.replica_id), null).Result;
                if (!response.IsSuccessStatusCode)
                {
                    var result = response.Content.ReadAsAsync<UEBRootResult>().Result;
                    var errorMessage = response.ReasonPhrase;
                    if (result.Result != null && result.Result.Any())
                    {
                        errorMessage = result.Result.First().Message;
                    }
                    throw new Exception(errorMessage);
                }
                Stopwatch sw = new Stopwatch();
                sw.Start();
                while (true)
                {
                    try
                    {
                        var replicas = this.GetReplicas();
                        if (replicas != null)
                        {
                            // Polling matches on instance_id and stops once current_state
                            // lowercases to "idle".
                            var replica_fromappliance = replicas.FirstOrDefault(f => f.instance_id == instanceId);
                            if (replica_fromappliance != null && replica_fromappliance.current_state.ToLower() == "idle")
                            {
                                break;
                            }
                        }
                    }
                    catch { }

                    if ((sw.ElapsedMilliseconds / 1000) > timeout)
                    {
                        throw new TimeoutException("Timeout");
                    }

                    Thread.Sleep(1500);
                }
            }
        }

        public UEBClient GetClient(string id)
        {
            HttpResponseMessage response = _httpClient.GetAsync("/api/clients/").Result;
            if (response.IsSuccessStatusCode)
            {
                var rslt = response.Content.ReadAsAsync<UEBRootClient>().Result;
                if (rslt.data == null)
                {
                    return null;
                }

                // The id comparison ignores case by uppercasing both sides. A null id throws a
                // NullReferenceException out of this method.
                return rslt.data.FirstOrDefault(x => x.Id.ToUpper() == id.ToUpper());
            }
            return null;
        }

        public UEBSmtp GetSmtpConfiguration()
        {
            HttpResponseMessage response = _httpClient.GetAsync("/api/mail-config/?sid=1").Result;
            if (response.IsSuccessStatusCode)
            {
                return response.Content.ReadAsAsync<UEBRootSmtp>().Result.data;
            }
            return null;
        }

        public bool CheckRdrLicense()
        {
            HttpResponseMessage response = _httpClient.GetAsync("/api/license/?sid=1").Result;
            if (response.IsSuccessStatusCode)
            {
                var rslt = response.Content.ReadAsAsync<UebRootLicense>().Result;
                // A missing license object or an empty feature string means no license.
                if (rslt == null || string.IsNullOrEmpty(rslt.feature_string))
                {
                    return false;
                }
                try
                {
                    // DateTime.Parse uses the current culture. An expired date returns false. A
                    // date that cannot be parsed is ignored, and the feature check still runs.
                    if (DateTime.Parse(rslt.expiration_date) < DateTime.Now)
                        return false;
                }
                catch { }

                // The feature string is split on commas, and any entry that starts with "RDR" or
                // equals "MKT=4" grants the license. For example, "ABC,RDR_X" returns true and
                // "ABC,XRDR" returns false.
                if (rslt.feature_string.Split(',').Where(x => x.StartsWith("RDR") || x.Equals("MKT=4")).FirstOrDefault() != null)
                {
                    return true;
                }
            }
            return false;
        }

        public string GetAssetTag()
        {
            // This sends the same license request as CheckRdrLicense but returns only asset_tag,
            // without checking expiry or features.
            HttpResponseMessage response = _httpClient.GetAsync("/api/license/?sid=1").Result;
            if (response.IsSuccessStatusCode)
            {
                var rslt = response.Content.ReadAsAsync<UebRootLicense>().Result;
                return rslt.asset_tag;
            }
            return null;
        }

        public void SetBackupCertified(string backupid, int status)
        {
            int id = 0;
            // The API takes numeric ids, so backupid must parse as an int. For example, "12a"
            // throws with the offending value in the message.
            try
            {
                id = int.Parse(backupid);
            }
            catch
            {
                throw new Exception(string.Format("Cant convert backupid ({0}) from string to int)", backupid));
            }

            List<int> ids = new List<int>();
            ids.Add(id);
            // Only one backup is certified per call, sent as a one-element backup_ids list.
            UebCertifyBackup req = new UebCertifyBackup
            {
                cert_status = status,
                backup_ids = ids
            };

            HttpResponseMessage response = _httpClient.PostAsJsonAsync("/api/backups/certify", req).Result;
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(response.ReasonPhrase);
            }
        }

        public void Dispose()
        {
            // Dispose releases the shared HttpClient; later calls on this instance cannot be made
            // through it.
            if (_httpClient != null)
            {
                _httpClient.Dispose();
            }
        }

        public UebActiveIrSystem GetActiveIR()
        {
            // Every exception, including network and deserialization failures, is swallowed and
            // reported as null. Callers cannot tell an unreachable appliance from a non-success
            // status.
            try
            {
                HttpResponseMessage response = _httpClient.GetAsync("api/virtual_clients/?sid=1").Result;
                if (response.IsSuccessStatusCode)
                {
                    var rslt = response.Content.ReadAsAsync<UebRootActiveIr>().Result;
                    // Returns the first system in data, or null when the list is empty.
                    return rslt.data.FirstOrDefault();
                }
            }
            catch { }
            return null;
        }

        public string GetVirtualClientGuid(int instanceId)
        {
            // Returns the vm_guid of the wir entry for instanceId. The result is null when the
            // list cannot be read or no entry matches.
            var ir = GetActiveIR();
            if (ir != null)
            {
                var ir_wir = ir.wir.FirstOrDefault(f => f.id == instanceId);
                if (ir_wir != null)
                {
                    return ir_wir.vm_guid;
                }
            }
            return null;
        }
    }
}

/*
 * Runs Hyper-V operations on a remote Windows host by launching the fixed bputil executable with
 * "--wincmd", the host IP, RunCScript.bat, rdr_hyperv.ps1 and a "--cmd" verb. Every public method
 * builds its argument string, calls Helper.RunCmd and passes the output through FinalResult, which
 * strips the client-message markers and logs what is left. Most commands treat any remaining text
 * as an error message and throw it. RunAppScript, FindVMByName and GetLastReplicaScriptVm instead
 * parse that text into a result. _ip and _path are set once in the constructor, and the class
 * holds no other state.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using zenmerio.rdr.common;
using Newtonsoft.Json;
using System.Dynamic;


namespace zenmerio.rdr.hyperv
{
    public class HypervWrapper
    {
        private readonly string _ip;
        private readonly string _path;

        public HypervWrapper(string ip)
        {
            _ip = ip;
            _path = "/usr/bp/bin/bputil";
        }

        /// <summary>
        /// Only PowerOn, RunAppScript and the timeout-aware overload pass a timeout to
        /// Helper.RunCmd; the other commands call the two-argument overload.
        /// </summary>
        public void PowerOn(string vmid, int timeoutsec)
        {
            string arg = $"--wincmd {_ip} RunCScript.bat rdr_hyperv.ps1 --vmid {vmid} --cmd poweron";
            string result = Helper.RunCmd(_path, arg, timeoutsec);

            result = FinalResult(result);
            // Success is signalled by empty output after FinalResult, so any leftover text becomes
            // the exception message.
            if (!string.IsNullOrEmpty(result))
                throw new Exception(result);
        }

        public void PowerOff(string vmid)
        {
            string arg = $"--wincmd {_ip} RunCScript.bat rdr_hyperv.ps1 --vmid {vmid} --cmd poweroff";
            string result = Helper.RunCmd(_path, arg);
            result = FinalResult(result);

            if (!string.IsNullOrEmpty(result))
                throw new Exception(result);
        }

        public void Delete(string vmid)
        {
            string arg = $"--wincmd {_ip} RunCScript.bat rdr_hyperv.ps1 --vmid {vmid} --cmd delete";
            string result = Helper.RunCmd(_path, arg);
            result = FinalResult(result);

            if (!string.IsNullOrEmpty(result))
                throw new Exception(result);
        }

        public void Shutdown(string vmid)
        {
            string arg = $"--wincmd {_ip} RunCScript.bat rdr_hyperv.ps1 --vmid {vmid} --cmd shutdown";
            string result = Helper.RunCmd(_path, arg);
            result = FinalResult(result);

            if (!string.IsNullOrEmpty(result))
                throw new Exception(result);
        }

        public void CreateTempSnapshot(string vmid)
        {
            string arg = $"--wincmd {_ip} RunCScript.bat rdr_hyperv.ps1 --vmid {vmid} --cmd create_snapshot";
            string result = Helper.RunCmd(_path, arg);
            result = FinalResult(result);

            if (!string.IsNullOrEmpty(result))
                throw new Exception(result);
        }

        public void RevertSnapshot(string vmid)
        {
            string arg = $"--wincmd {_ip} RunCScript.bat rdr_hyperv.ps1 --vmid {vmid} --cmd revert_snapshot";
            string result = Helper.RunCmd(_path, arg);
            result = FinalResult(result);

            if (!string.IsNullOrEmpty(result))
                throw new Exception(result);
        }

        public void StorageMove(string vmid, string storagepath)
        {
            // The target folder is built as storagepath\Zenmerio_Failover\vmid, so "D:\VMs" with
            // vmid "abc" gives "D:\VMs\Zenmerio_Failover\abc". It is quoted in the argument so
            // that spaces survive.
            storagepath = storagepath + @"\Zenmerio_Failover\" + vmid;
            string arg = $"--wincmd {_ip} RunCScript.bat rdr_hyperv.ps1 --vmid {vmid} --storagepath \"{storagepath}\" --cmd movestorage";
            string result = Helper.RunCmd(_path, arg);
            result = FinalResult(result);

            if (!string.IsNullOrEmpty(result))
                throw new Exception(result);
        }

        public void ReconfigureNetwork(string vmid, string vswitchid, string vlanid)
        {
            string arg = $"--wincmd {_ip} RunCScript.bat rdr_hyperv.ps1 --vmid {vmid} --vswitchid {vswitchid} --cmd changenetwork";

            // The --vlanid option is added only for a non-empty vlanid; otherwise the command is
            // sent without it.
            if(!string.IsNullOrEmpty(vlanid))
            {
                arg = arg + $" --vlanid {vlanid}";
            }

            string result = Helper.RunCmd(_path, arg);
            result = FinalResult(result);

            if (!string.IsNullOrEmpty(result))
                throw new Exception(result);
        }

        public void ReconfigureCpuMemory(string vmid, int cpu, int memoryMB)
        {
            string arg = $"--wincmd {_ip} RunCScript.bat rdr_hyperv.ps1 --vmid {vmid} --cpu {cpu} --memoryMB {memoryMB} --cmd changecpumemory";
            string result = Helper.RunCmd(_path, arg);
            result = FinalResult(result);

            if (!string.IsNullOrEmpty(result))
                throw new Exception(result);
        }

        /// <summary>
        /// A new Guid serves both as the HVAppScript Id and as -testId. hvParams must be non-null
        /// on every path except Windows non-custom, because Select is called on it there. Success
        /// requires a parseable HVAppScriptResult with an empty Error; Result is not examined.
        /// </summary>
        public void RunAppScript(string vmId, bool isWindows, bool isCustom, string script, int timeoutSec, List<HVParam> hvParams,string script_name,string ueb_ip)
        {
            var guid = Guid.NewGuid();

            string parameters;

            if (isWindows)
            {
                if(isCustom)
                {
                    // For a custom Windows script, the serialized HVAppScript carries no params.
                    // Only the parameter names are appended to the script text, and their values
                    // are ignored.
                    parameters = new HVAppScript
                    {
                        Id = guid,
                        Timeout = timeoutSec,
                        Params = new List<HVParam>()
                    }.ToSerialized().ToBase64();

                    script = script + " "+ string.Join(" ", hvParams.Select(s => s.Name));
                    
                }
                else
                {
                    parameters = new HVAppScript
                    {
                        Id = guid,
                        Timeout = timeoutSec,
                        Params = hvParams
                    }.ToSerialized().ToBase64();
                }
            }
            else
            {
                if (isCustom)
                {
                    // On non-Windows custom runs, the space-joined names go both onto the script
                    // and into -xmlkvp.
                    parameters = string.Join(" ", hvParams.Select(s => s.Name));
                    script = script + " " + parameters;
                    // The "-" placeholder is set after the names are appended, so the script never
                    // receives it, while -xmlkvp always gets a non-empty token.
                    if (string.IsNullOrEmpty(parameters))
                        parameters = "-";
                }
                else
                {
                    // Each parameter becomes -Name 'Value', e.g. Name "port" and Value "80" give
                    // "-port '80'".
                    parameters = string.Join(" ", hvParams.Select(s => $"-{s.Name} '{s.Value}'"));
                    if (string.IsNullOrEmpty(parameters))
                        parameters = "-";
                }
            }

            // The script is encoded only after any parameter names have been appended, so they are
            // encoded together with it.
            script = script.ToBase64();

            string arg =
                $"--wincmd {_ip} RunCScript.bat rdr_hyperv.ps1 --vmid {vmId} -timeout {timeoutSec} -testId {guid} -isWindows {(isWindows ? 1 : 0)} -xmlkvp {parameters} -command {script} -isCustom {(isCustom ? 1 : 0)} -cmd apptest -script_name {script_name} -uebip {ueb_ip}";

            var result = Helper.RunCmd(_path, arg, timeoutSec);

            // These checks run on the raw output before FinalResult. The timeout marker is looked
            // for anywhere in the text.
            if (string.IsNullOrEmpty(result))
                throw new Exception("Runcmd() result is null or empty");

            if (result.Contains("runapptest_error_timeout_expired"))
                throw new Exception("Runcmd() error_timeout_expired");

            result = FinalResult(result);

            HVAppScriptResult hvAppScriptResult;

            try
            {
                // Surrounding whitespace is trimmed before deserializing. A parse failure is
                // rethrown with the offending text instead of the original exception.
                hvAppScriptResult = result.Trim().ToDeserialized<HVAppScriptResult>();
            }
            catch (Exception)
            {
                throw new Exception($"Error parsing message (result={result})");
            }

            if (!string.IsNullOrEmpty(hvAppScriptResult.Error))
                throw new Exception(hvAppScriptResult.Error);

        }

        public void MountToolsDisk(string vmid)
        {
            string arg = $"--wincmd {_ip} RunCScript.bat rdr_hyperv.ps1 --vmid {vmid} --cmd mounttoolsdisk";
            string result = Helper.RunCmd(_path, arg);
            result = FinalResult(result);

            if (!string.IsNullOrEmpty(result))
                throw new Exception(result);
        }

        public void RenameVM(string vmid, string newname)
        {
            string arg = $"--wincmd {_ip} RunCScript.bat rdr_hyperv.ps1 --vmid {vmid} --vmname {newname} --cmd renamevm";
            string result = Helper.RunCmd(_path, arg); result = FinalResult(result);

            if (!string.IsNullOrEmpty(result))
                throw new Exception(result);

        }

        public Guid FindVMByName(string vmname)
        {
            string arg = $"--wincmd {_ip} RunCScript.bat rdr_hyperv.ps1 --vmname {vmname} --cmd findvmbyname";
            string result = Helper.RunCmd(_path, arg);
            result = FinalResult(result);

            Guid guid;
            // A failed TryParse leaves guid as Guid.Empty, so the check below throws the raw
            // output as the message.
            Guid.TryParse(result, out guid);
            if (guid == Guid.Empty)
                throw new Exception(result);

            return guid;
        }

        /// <summary>
        /// On non-Unix platforms, text before the "----- Client Messages -----" marker is dropped
        /// when the marker is found after position 0. Both marker lines are then removed and the
        /// text is trimmed. For example, "noise ----- Client Messages ----- err ----- End Client
        /// Messages -----" becomes "err". On Unix, nothing is cut and only the markers are removed.
        /// </summary>
        private static string FinalResult(string result)
        {
            var final = result;
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                var index = result.IndexOf("----- Client Messages -----");
                if (index > 0)
                    final = result.Substring(index);
            }

            final = final.Replace("----- Client Messages -----", string.Empty)
                .Replace("----- End Client Messages -----", string.Empty).Trim();

            Logger.Information(final);
            return final;
        }
        public dynamic GetLastReplicaScriptVm(string name, int instance_id)
        {
            // The DNS host name is used only on Unix; other platforms substitute the fixed
            // literal.
            var host_name = Dns.GetHostName();
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                host_name = "testhost02";
            }
            // The name pattern is hostname_instanceid_* with a trailing wildcard, e.g. instance 7
            // on host "h" gives "h_7_*".
            var vmName = $"{host_name}_{instance_id}_*";
            string arg = $"--wincmd {_ip} RunCScript.bat rdr_hyperv.ps1 --vmname {vmName} --cmd get_last_replica_script_vm";
            string result = Helper.RunCmd(_path, arg);
            result = FinalResult(result);

            // The output must be a JSON object with Name and Id members; Id is read as a string,
            // not parsed as a Guid.
            dynamic parsed = JsonConvert.DeserializeObject<dynamic>(result);
            string vmname = parsed.Name;
            string vmguid = parsed.Id;
            // The inner Substring cuts at the last underscore, and LastIndexOf on that finds the
            // second-to-last underscore. The outer Substring keeps the text from there, so the
            // name must end in _yyyyMMdd_HHmmss or ParseExact throws.
            DateTime rp = DateTime.ParseExact(vmname.Substring(vmname.Substring(0, vmname.LastIndexOf('_')).LastIndexOf('_')), "_yyyyMMdd_HHmmss", null);

            // The caller gets an ExpandoObject whose vmguid holds the Id string and whose rp holds
            // the parsed timestamp.
            dynamic vm = new ExpandoObject();
            vm.vmguid = vmguid;
            vm.rp = rp;

            return vm;
        }

    }
}

/*
 * Runs one recovery check from start to finish. It reads settings from a JSON file, takes the
 * newest backup of the configured instance through UebWrapper and starts an instant recovery of it
 * on a Hyper-V host. It then powers on a Hyper-V VM, runs the app test command in it, shuts it
 * down and stops the recovery, before snapshotting a vSphere VM and printing the job's compliance.
 * The one VM object is shared with the job, so the recovery point and elapsed minutes written to
 * it along the way are on the job when GetJobCompliance is called last. Nothing here catches
 * exceptions, so a step that throws ends the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;
using zenmerio.rdr.hyperv;
using zenmerio.rdr.ueb;
using zenmerio.rdr.vmware;

namespace zenmerio.rdr.example
{
    /// <summary>
    /// What the run needs, read from the settings file named on the command line.
    /// </summary>
    public class Settings
    {
        public string LogFile { get; set; }
        public string ApplianceIp { get; set; }
        public int InstanceId { get; set; }
        public string HyperVHost { get; set; }
        public string HyperVVmName { get; set; }
        public string AppTestCommand { get; set; }
        public string VCenter { get; set; }
        public string VCenterUser { get; set; }
        public string VCenterPassword { get; set; }
        public string VSphereVmName { get; set; }
    }

    /// <summary>
    /// Tests one VM the way the recovery service joins the parts: backup, instant recovery, app test,
    /// snapshot, then the job's compliance.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The settings path is the first argument, or example-settings.json in the working
            // directory when no argument is given.
            var settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(args.Length > 0 ? args[0] : "example-settings.json"));
            Logger.Init(settings.LogFile, false);

            var vm = new vm_ueb { id = 1, instance_id = settings.InstanceId, name = settings.HyperVVmName };
            var job = new job_ueb
            {
                id = 1,
                name = "example",
                profile = new profile_ueb { name = "gold", rpo = 7, rpo_frequency = ServiceProfileFrequency.DAY, rto = 30, rto_frequency = ServiceProfileFrequency.MINUTE },
                vms = new List<vm> { vm }
            };
            Console.WriteLine("1. Job '{0}' with profile '{1}' and VM '{2}'", job.name, job.profile.name, vm.name);

            // Timing starts before the backup lookup and stops after StopIR and the wrapper's
            // disposal, so last_rt covers the lookup, the recovery, the app test and the shutdown.
            DateTime started = DateTime.Now;
            using (var ueb = new UebWrapper())
            {
                var backup = ueb.GetLastVMBackup(settings.InstanceId);
                Console.WriteLine("2. Latest backup of instance {0}: {1} from {2:yyyy-MM-dd HH:mm}", settings.InstanceId, backup.backup_id, backup.start_time_string);
                vm.last_rp = backup.start_time_string;

                string irGuid = ueb.StartIR_Hv(settings.ApplianceIp, settings.InstanceId, backup.backup_id.ToString(), settings.HyperVHost, vm.name + "_ir", @"D:\ir", "vSwitch0", false, 60);
                Console.WriteLine("3. Instant recovery on Hyper-V started: VM {0}", irGuid);

                var hv = new HypervWrapper(settings.HyperVHost);
                string vmId = hv.FindVMByName(settings.HyperVVmName).ToString();
                Console.WriteLine("4. Hyper-V VM '{0}' is {1}", settings.HyperVVmName, vmId);
                hv.PowerOn(vmId, 120);
                Console.WriteLine("5. Powered on");
                hv.RunAppScript(vmId, false, true, settings.AppTestCommand, 60, new List<HVParam>(), "example", settings.ApplianceIp);
                Console.WriteLine("6. App test '{0}' passed", settings.AppTestCommand);
                hv.Shutdown(vmId);
                Console.WriteLine("7. Shut down");

                ueb.StopIR(settings.InstanceId, (short)UebWrapper.IRType.vm_backup, true, "Hyper-V", 60);
                Console.WriteLine("8. Instant recovery stopped");
            }
            // The cast truncates, so a run of 2 minutes 59 seconds gives a recovery time of 2.
            vm.last_rt = (long)(DateTime.Now - started).TotalMinutes;

            var vim = new VimWrapper(settings.VCenter, settings.VCenterUser, settings.VCenterPassword);
            string moref = vim.FindVMByName(settings.VSphereVmName);
            // last_rp must hold a value by this point, because .Value is read to put its date into
            // the snapshot description.
            vim.CreateVMSnapshot(moref, settings.VSphereVmName, "\"backup_date\":\"" + vm.last_rp.Value.ToString("yyyy-MM-dd") + "\"", 3);
            Console.WriteLine("9. vSphere VM '{0}' ({1}) snapshot taken", settings.VSphereVmName, moref);

            Console.WriteLine("10. Compliance: {0}", job.GetJobCompliance().ToJsonSerialized());
        }
    }
}

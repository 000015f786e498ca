/*
 * Tests UebWrapper against two ApplianceServer instances built from the same state file. One
 * serves plain http on port 80, which the parameterless UebWrapper uses. The other serves https on
 * a free port and is used with explicit credentials. The fixture creates a throwaway self-signed
 * localhost certificate with openssl and copies its PEM under its hash name into Mono's per-user
 * trust folder, so TLS connections to it succeed. Dispose removes that file. Each test logs in
 * anew through LoggedIn and disposes the wrapper. Tests that change server state, such as instant
 * recovery and audits, stop what they started.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using zenmerio.rdr.common;
using zenmerio.rdr.ueb;
using zenmerio.stubs.ueb;

namespace zenmerio.rdr.tests
{
    /// <summary>
    /// The appliance stand-in over http on port 80, where the default UebWrapper looks for the local
    /// appliance, and over https on a free port as a remote appliance, with a certificate for localhost
    /// that this user's Mono trust store holds while the tests run.
    /// </summary>
    public class ApplianceFixture : IDisposable
    {
        /// <summary>
        /// Exact path of the certificate copy added to the trust folder, kept so Dispose deletes
        /// only that file.
        /// </summary>
        private readonly string _trusted;

        public ApplianceFixture()
        {
            TestSupport.EnsureLogger();
            string state = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appliance-state.json");
            Server = new ApplianceServer(state);
            // Port 80 is below 1024, so binding it on Linux needs elevated rights.
            Server.Start(80);

            string dir = TestSupport.NewDir();
            string cert = Path.Combine(dir, "cert.pem"), key = Path.Combine(dir, "key.pem"), pfx = Path.Combine(dir, "cert.pfx");
            // A random OU gives each run a different subject, so the hash-named trust file does
            // not overwrite another run's certificate. The subjectAltName entry lets the
            // certificate match host name "localhost".
            TestSupport.Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {key} -out {cert} -days 1 -subj /CN=localhost/OU={Guid.NewGuid():N} -addext subjectAltName=DNS:localhost");
            // -legacy makes openssl use the older PKCS#12 algorithms. The empty export password
            // matches the string.Empty used when the file is loaded below.
            TestSupport.Run("openssl", $"pkcs12 -export -legacy -in {cert} -inkey {key} -out {pfx} -passout pass:");
            string trust = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust")).FullName;
            // "x509 -hash" prints the subject hash. "<hash>.0" is the file name an OpenSSL-style
            // hashed certificate folder uses for lookup.
            _trusted = Path.Combine(trust, TestSupport.Run("openssl", $"x509 -hash -noout -in {cert}").Trim() + ".0");
            File.Copy(cert, _trusted, true);

            // Binding port 0 lets the OS pick a free port. The listener is stopped so the https
            // server can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            TlsPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            RemoteServer = new ApplianceServer(state);
            // Same state file as the http server, but served over TLS with the PFX made above.
            RemoteServer.Start(TlsPort, new X509Certificate2(pfx, string.Empty));
        }

        public ApplianceServer Server { get; }
        public ApplianceServer RemoteServer { get; }
        public int TlsPort { get; }

        public void Dispose()
        {
            // Both servers stop before the trusted certificate is removed.
            Server.Dispose();
            RemoteServer.Dispose();
            File.Delete(_trusted);
        }
    }

    [CollectionDefinition("Appliance")]
    public class ApplianceCollection : ICollectionFixture<ApplianceFixture>
    {
    }

    [Collection("Appliance")]
    public class UebWrapperTests
    {
        private readonly ApplianceFixture _fixture;

        public UebWrapperTests(ApplianceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Uses the https port with credentials and logs in before returning; the caller disposes
        /// the wrapper.
        /// </summary>
        private UebWrapper LoggedIn()
        {
            var ueb = new UebWrapper("localhost", _fixture.TlsPort, "admin", "stand-in-pass");
            ueb.Login();
            return ueb;
        }

        [Fact]
        public void LoginAcceptsTheUserAndRefusesAWrongPassword()
        {
            LoggedIn().Dispose();
            // A wrong password must fail with this exact message.
            var ex = Assert.Throws<Exception>(() => new UebWrapper("localhost", _fixture.TlsPort, "admin", "wrong").Login());
            Assert.Equal("Invalid username or password", ex.Message);
            // A remote appliance is reached over TLS only, so the password never goes out in plain http.
            Assert.ThrowsAny<Exception>(() => new UebWrapper("localhost", 80, "admin", "stand-in-pass").Login());
        }

        [Fact]
        public void DefaultConstructorReachesTheLocalAppliance()
        {
            // No Login call is made here, so the FQDN query is expected to work on the local
            // appliance without credentials.
            using (var ueb = new UebWrapper())
                Assert.Equal("appliance.rdr.test", ueb.GetApplianceFqdn());
        }

        [Fact]
        public void ApplianceFacts()
        {
            using (UebWrapper ueb = LoggedIn())
            {
                Assert.Equal("rdr@appliance.test", ueb.GetMailFrom());
                Assert.Equal("mailer", ueb.GetSmtpConfiguration().User);
                Assert.Equal("eth0", ueb.GetUEBNetworks().Single().Name);
                Assert.Equal("VM Network", ueb.GetVmNetworks("VMware", 5).Single().network_connection);
                // An unknown instance id gives an empty list, not an error.
                Assert.Empty(ueb.GetVmNetworks("VMware", 404));
                // Client names are matched regardless of case ("C-VMWARE-1", "c-linux-1"), and an
                // unknown name gives null rather than an exception.
                Assert.Equal(ServerType.VMware, ueb.GetClient("C-VMWARE-1").ServerType);
                Assert.Equal(ServerType.WindowsAgent, ueb.GetClient("c-linux-1").ServerType);
                Assert.Null(ueb.GetClient("missing"));
                Assert.Equal("AT-0042", ueb.GetAssetTag());
            }
        }

        [Fact]
        public void LicenceGrantsNoRdrFeature()
        {
            using (UebWrapper ueb = LoggedIn())
                Assert.False(ueb.CheckRdrLicense());
        }

        [Fact]
        public void BackupsAndCertification()
        {
            using (UebWrapper ueb = LoggedIn())
            {
                // Newest backup for instance 5 is id 101. Despite its name, start_time_string
                // holds a DateTime. An instance without backups gives null.
                var latest = ueb.GetLastVMBackup(5);
                Assert.Equal(101, latest.backup_id);
                Assert.Equal(new DateTime(2026, 12, 10, 2, 0, 0), latest.start_time_string);
                Assert.Null(ueb.GetLastVMBackup(404));

                Assert.Equal(901, ueb.GetLastWIRBackups(9).Single().Id);
                Assert.Empty(ueb.GetLastWIRBackups(404));

                // Backup ids arrive as strings. A non-numeric id and an unknown numeric id each
                // fail with their own exact message.
                ueb.SetBackupCertified("101", 3);
                Assert.Equal("Cant convert backupid (x1) from string to int)", Assert.Throws<Exception>(() => ueb.SetBackupCertified("x1", 3)).Message);
                Assert.Equal("Unknown backup ids: 999", Assert.Throws<Exception>(() => ueb.SetBackupCertified("999", 3)).Message);
            }
        }

        [Fact]
        public void Credentials()
        {
            using (UebWrapper ueb = LoggedIn())
            {
                Assert.Equal("administrator", ueb.GetVMwareCredentials("vc-1").username);
                // An unknown vCenter name gives null credentials instead of throwing.
                Assert.Null(ueb.GetVMwareCredentials("vc-404"));
                Assert.Equal("guest-pass", ueb.GetUebCredential(3).password);
            }
        }

        [Fact]
        public void InstantRecoveryOnVmwareAndHyperV()
        {
            using (UebWrapper ueb = LoggedIn())
            {
                // A VMware instant recovery returns a moref starting with "vm-", which then
                // appears in GetActiveIR under the instance id.
                string moref = ueb.StartIR_Vim("127.0.0.1", 5, "101", "esx01", "web01_ir", "ds1", "pool1", false, 30);
                Assert.StartsWith("vm-", moref);
                Assert.Equal(moref, ueb.GetActiveIR().vm_ir.Single(ir => ir.id == 5).moref);

                // A Hyper-V instant recovery returns a GUID string. Starting it again for instance
                // 6 returns that same GUID instead of a second recovery.
                string guid = ueb.StartIR_Hv("127.0.0.1", 6, "201", "hv01", "db01_ir", @"D:\ir", "vSwitch0", false, 30);
                Assert.NotEqual(Guid.Empty, Guid.Parse(guid));
                Assert.Equal(guid, ueb.GetActiveIR().hv_ir.Single(ir => ir.id == 6).moref);
                Assert.Equal(guid, ueb.StartIR_Hv("127.0.0.1", 6, "201", "hv01", "db01_ir", @"D:\ir", "vSwitch0", false, 30));

                // Stopping both recoveries empties both active lists, which leaves the shared
                // server state as it was before.
                ueb.StopIR(5, (short)UebWrapper.IRType.vm_backup, true, "VMware", 30);
                ueb.StopIR(6, (short)UebWrapper.IRType.vm_backup, true, "Hyper-V", 30);
                Assert.Empty(ueb.GetActiveIR().vm_ir);
                Assert.Empty(ueb.GetActiveIR().hv_ir);

                // Instance 7's start fails with an RDRException carrying HTTP 500. StopIR on 7
                // still succeeds, so the failed start leaves an entry that must be stopped;
                // otherwise it would linger for later tests.
                var failed = Assert.Throws<RDRException>(() => ueb.StartIR_Vim("127.0.0.1", 7, "301", "esx01", "x", "ds1", "pool1", false, 30));
                Assert.Equal("Not enough space on datastore ds1", failed.Message);
                Assert.Equal(HttpStatusCode.InternalServerError, failed.HttpStatusCode);
                ueb.StopIR(7, (short)UebWrapper.IRType.vm_backup, true, "VMware", 30);

                Assert.Equal("Backup 555 not found", Assert.Throws<Exception>(() => ueb.StartIR_Vim("127.0.0.1", 5, "555", "esx01", "x", "ds1", "pool1", false, 30)).Message);
                // Instance 5 was stopped above, so a second stop fails with this message.
                Assert.Equal("No instant recovery for instance 5", Assert.Throws<Exception>(() => ueb.StopIR(5, (short)UebWrapper.IRType.vm_backup, true, "VMware", 30)).Message);
            }
        }

        [Fact]
        public void WindowsReplicaAudit()
        {
            using (UebWrapper ueb = LoggedIn())
            {
                // The WIR client must be idle before the start, and Start_WIR moves it to "audit".
                ueb.CheckWirStatus(9, "idle");
                string guid = ueb.Start_WIR(9, 30);
                Assert.Equal("6f1c2b3a-1d2e-4f50-8a9b-0c1d2e3f4a5b", guid);
                Assert.Equal(guid, ueb.GetVirtualClientGuid(9));
                ueb.CheckWirStatus(9, "audit");
                // A state mismatch and an unknown client id each produce their own error.
                Assert.Contains("is in audit state, it should be in idle state", Assert.Throws<Exception>(() => ueb.CheckWirStatus(9, "idle")).Message);
                Assert.Contains("(77) doesnt exist", Assert.Throws<Exception>(() => ueb.CheckWirStatus(77, "idle")).Message);
                Assert.Null(ueb.GetVirtualClientGuid(77));

                // Stopping with IRType.vm_wir returns the client to idle, restoring the state the
                // test began with.
                ueb.StopIR(9, (short)UebWrapper.IRType.vm_wir, false, null, 30);
                ueb.CheckWirStatus(9, "idle");
            }
        }

        [Fact]
        public void ReplicasAndReplicaAudit()
        {
            using (UebWrapper ueb = LoggedIn())
            {
                // Replica 3 belongs to instance 11, instance 12 has none, and the newest recovery
                // point of replica 3 is "snap-2".
                Assert.Equal(3, ueb.GetReplicas().Single().replica_id);
                Assert.Equal("erp01_replica", ueb.GetReplicaFromInstanceId(11).replica_name);
                Assert.Null(ueb.GetReplicaFromInstanceId(12));
                Assert.Equal("snap-2", ueb.GetLastReplica(3).snap_id);
                Assert.Null(ueb.GetLastReplica(0));

                // These failures are checked before the audit starts. StopIR on a replica that is
                // not in audit must fail, and so must an unknown recovery point.
                Assert.Contains("state should be audit", Assert.Throws<Exception>(() => ueb.StopIR(11, (short)UebWrapper.IRType.vm_replica, false, null, 30)).Message);
                Assert.Equal("Recovery point snap-9 not found", Assert.Throws<Exception>(() => ueb.StartReplicaAudit(3, "snap-9", 30)).Message);

                // A successful audit returns a GUID and puts the replica in "audit-rdr". StopIR
                // with vm_replica brings it back to "idle".
                Assert.Equal("9a8b7c6d-5e4f-4a3b-9c2d-1e0f9a8b7c6d", ueb.StartReplicaAudit(3, "snap-2", 30));
                Assert.Equal("audit-rdr", ueb.GetReplicaFromInstanceId(11).current_state);
                ueb.StopIR(11, (short)UebWrapper.IRType.vm_replica, false, null, 30);
                Assert.Equal("idle", ueb.GetReplicaFromInstanceId(11).current_state);
                Assert.Contains("Cant find replica", Assert.Throws<Exception>(() => ueb.StopIR(12, (short)UebWrapper.IRType.vm_replica, false, null, 30)).Message);
            }
        }
    }
}

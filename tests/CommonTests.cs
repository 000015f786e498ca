/*
 * Tests for the common library: the static Logger in its single-file and rolling forms, the
 * extension helpers (time formatting, Unix time, XML and JSON serialization, Base64, enum texts,
 * exception chains) and the Helper process runners. Each logger test points the logger at a new
 * file in a fresh directory from TestSupport.NewDir and reads it back through
 * TestSupport.ReadShared. The helper tests run real /bin/sh, /bin/sleep and Perl processes, so
 * they need those programs on the machine.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using zenmerio.rdr.common;

namespace zenmerio.rdr.tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another rather than in parallel. Each test here
    /// calls Logger.Init on the static Logger with a different file, so running them in parallel
    /// would let one test's lines land in another's file.
    /// </summary>
    [Collection("Logger")]
    public class LoggerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this setup runs before every test, not
        /// once per class.
        /// </summary>
        public LoggerTests()
        {
            TestSupport.EnsureLogger();
        }

        [Fact]
        public void SingleFileFormWritesEveryLevel()
        {
            string file = Path.Combine(TestSupport.NewDir(), "single.log");
            // The false second argument gives the single-file form, so the test reads the exact
            // path it passed in.
            Logger.Init(file, false);
            Logger.Information("info line");
            Logger.Warning("warning line");
            Logger.Error("error line");

            string text = TestSupport.ReadShared(file);
            Assert.Contains("[Information] info line", text);
            Assert.Contains("[Warning] warning line", text);
            Assert.Contains("[Error] error line", text);
        }

        [Fact]
        public void RollingFormAddsTheDateToTheName()
        {
            string dir = TestSupport.NewDir();
            // Without the second argument the rolling form is used, and the file name gains the
            // current date. The path passed in is therefore not the file that gets written.
            Logger.Init(Path.Combine(dir, "rdr.log"));
            Logger.Information("rolling info");
            Logger.Warning("rolling warning");

            // Single also asserts that exactly one file was created for the two lines.
            string file = Directory.GetFiles(dir).Single();
            Assert.Contains(DateTime.Now.ToString("yyyyMMdd"), Path.GetFileName(file));
            string text = TestSupport.ReadShared(file);
            Assert.Contains("[Information] rolling info", text);
            Assert.Contains("[Warning] rolling warning", text);
        }

        [Fact]
        public void ErrorOfAnExceptionNamesItsSourceAndJoinsInnerMessages()
        {
            string file = Path.Combine(TestSupport.NewDir(), "error.log");
            Logger.Init(file, false);
            // The expected line keeps only the file name from the full path, puts the line number
            // in parentheses and adds "()" after the member name. The messages are joined from
            // outer to inner with " --> ".
            Logger.Error(new Exception("outer", new Exception("middle", new Exception("inner"))), @"C:\src\Job.cs", "Run", 42);

            string text = TestSupport.ReadShared(file);
            Assert.Contains("[Error] Job.cs(42): Run(): outer --> middle --> inner", text);
        }
    }

    public class ExtensionsTests
    {
        /// <summary>
        /// Public settable properties let the XML and JSON round trips rebuild the object. The enum
        /// property checks how each format writes enum values.
        /// </summary>
        public class Sample
        {
            public string Name { get; set; }
            public JobStepAction Action { get; set; }
        }

        [Fact]
        public void ToShortFormatStringKeepsTheTwoLargestUnits()
        {
            // Only the two largest units are kept: 1 day 3 h 20 m drops the 20 minutes, and 2 h 5
            // m 9 s drops the seconds. A unit other than seconds carries a trailing space. Half a
            // second and zero both give "0s".
            Assert.Equal("1d 3h ", new TimeSpan(1, 3, 20, 0).ToShortFormatString());
            Assert.Equal("2h 5m ", new TimeSpan(2, 5, 9).ToShortFormatString());
            Assert.Equal("1m 30s", TimeSpan.FromSeconds(90).ToShortFormatString());
            Assert.Equal("4m ", TimeSpan.FromMinutes(4).ToShortFormatString());
            Assert.Equal("0s", TimeSpan.FromMilliseconds(500).ToShortFormatString());
            Assert.Equal("0s", TimeSpan.Zero.ToShortFormatString());
        }

        [Fact]
        public void ToUnixTimeRoundsToWholeSeconds()
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // 1.6 seconds gives 2, so the value is rounded to the nearest second, not truncated.
            Assert.Equal(2, epoch.AddMilliseconds(1600).ToUnixTime());
            Assert.Equal(86400, epoch.AddDays(1).ToUnixTime());
        }

        [Fact]
        public void XmlRoundTripAndWrongRoot()
        {
            string xml = new Sample { Name = "vm1", Action = JobStepAction.StartIR }.ToSerialized();
            Sample back = xml.ToDeserialized<Sample>();
            Assert.Equal("vm1", back.Name);
            Assert.Equal(JobStepAction.StartIR, back.Action);

            // A document whose root is not Sample is expected to give null, not an exception.
            Assert.Null("<?xml version=\"1.0\"?><Other />".ToDeserialized<Sample>());
        }

        [Fact]
        public void JsonUsesCamelCaseAndEnumNames()
        {
            string json = new Sample { Name = "vm1", Action = JobStepAction.PowerOnVM }.ToJsonSerialized();
            // Name becomes name and Action becomes action, and the enum is written by name, not by
            // number. It is read back from that name.
            Assert.Equal("{\"name\":\"vm1\",\"action\":\"PowerOnVM\"}", json);
            Assert.Equal(JobStepAction.PowerOnVM, json.ToJsonDeserialized<Sample>().Action);
        }

        [Fact]
        public void Base64BothWaysAndBadInput()
        {
            Assert.Equal("aMOpbGxv", "héllo".ToBase64());
            Assert.Equal("héllo", "aMOpbGxv".FromBase64());
            // Text that is not Base64 is expected to throw FormatException rather than return null
            // or an empty string.
            Assert.Throws<FormatException>(() => "not base64!".FromBase64());
        }

        [Fact]
        public void GetStringValueAndToEnum()
        {
            Assert.Equal("Start Instant Recovery", JobStepAction.StartIR.GetStringValue());
            Assert.Equal("The Job is already running", RunJobResult.AlreadyRunning.GetStringValue());
            // An undefined enum value such as 99 gives null, not an exception.
            Assert.Null(((JobStepAction)99).GetStringValue());

            Assert.Equal(ServerType.HyperV, "HyperV".ToEnum(ServerType.Unknown));
            // The match is case-sensitive: "hyperv" does not match HyperV, so the given default
            // comes back.
            Assert.Equal(ServerType.Unknown, "hyperv".ToEnum(ServerType.Unknown));
        }

        [Fact]
        public void GetFullMessageWalksTheChain()
        {
            Assert.Equal("A --> B --> C", new Exception("A", new Exception("B", new Exception("C"))).GetFullMessage());
        }
    }

    public class HelperTests
    {
        /// <summary>
        /// Sets up the logger before each test, as LoggerTests does, before the Helper calls run.
        /// </summary>
        public HelperTests()
        {
            TestSupport.EnsureLogger();
        }

        [Fact]
        public void RunCmdMergesStdoutAndStderr()
        {
            // Lines lost to a late handler, to both streams appending at once or to a timed wait
            // show only now and then, so both waits run several times.
            for (int i = 0; i < 20; i++)
            {
                // Each pass calls RunCmd with a timeout of 0 and then of 30, so both waiting paths
                // run twenty times.
                foreach (int timeout in new[] { 0, 30 })
                {
                    // The shell writes one line to stdout and one, through 1>&2, to stderr. Both
                    // must be in the single string that is returned.
                    string output = Helper.RunCmd("/bin/sh", "-c \"echo to-out; echo to-err 1>&2\"", timeout);
                    Assert.Contains("to-out", output);
                    Assert.Contains("to-err", output);
                }
            }
        }

        [Fact]
        public void RunCmdKillsACommandPastItsTimeout()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // A 30-second sleep with a 1-second timeout must return well under 20 seconds, so the
            // process has to be stopped, not waited out.
            string output = Helper.RunCmd("/bin/sleep", "30", 1);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
            // The timeout text is expected right after the client-message marker, with no line
            // break, and it names the timeout in seconds.
            Assert.Contains("----- Client Messages -----runcmd_timeout: The operation has timeout after 1 seconds.", output);
        }

        [Fact]
        public void RunPerlReadsTheLastJsonLine()
        {
            string dir = TestSupport.NewDir();
            string script = Path.Combine(dir, "ok.pl");
            // The script prints a plain line, then the JSON line, then an empty line. The result
            // still comes from the JSON line, so trailing blank lines and earlier non-JSON lines
            // are skipped.
            File.WriteAllText(script, "print \"starting\\n\";\nprint \"{\\\"rdrperl\\\":{\\\"success\\\":true,\\\"message\\\":\\\"done\\\"}}\\n\";\nprint \"\\n\";\n");
            PerlResult ok = Helper.RunPerl(script);
            Assert.True(ok.Rdrperl.Success);
            Assert.Equal("done", ok.Rdrperl.Message);

            string silent = Path.Combine(dir, "silent.pl");
            File.WriteAllText(silent, "exit 0;\n");
            PerlResult empty = Helper.RunPerl(silent);
            // A script with no output gives an unsuccessful result with a fixed message, not null
            // or an exception.
            Assert.False(empty.Rdrperl.Success);
            Assert.Equal("Perl result empty", empty.Rdrperl.Message);
        }
    }
}

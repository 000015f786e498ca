/*
 * Tests for the domain models and the Mail class. Job compliance is checked against a profile's
 * RPO and RTO targets at job and VM level, with zero, negative and missing values as edge cases.
 * CalculateExceed and CalculateTimeSpan are checked for each frequency, along with profile
 * validation and schedule summaries. Mail sending is checked against a minimal SMTP server on
 * loopback, which records the client's commands and message text so the test can search them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos;
using zenmerio.rdr.domain.models;

namespace zenmerio.rdr.tests
{
    public class ComplianceTests
    {
        /// <summary>
        /// Builds a job_ueb whose profile measures RPO in hours and RTO in minutes, so rpo 4 means
        /// 4 hours and rto 60 means 60 minutes.
        /// </summary>
        private static job NewJob(int rpo, int rto, params vm[] vms)
        {
            return new job_ueb
            {
                id = 7,
                name = "nightly",
                profile = new profile { name = "gold", rpo = rpo, rpo_frequency = ServiceProfileFrequency.HOUR, rto = rto, rto_frequency = ServiceProfileFrequency.MINUTE },
                vms = vms.ToList()
            };
        }

        [Fact]
        public void JobFailsWhenOneVmIsBeyondItsTargets()
        {
            // Against 4 h and 60 m, web's restore point of 30 minutes ago and 20-minute restore
            // time are inside both targets. db's 5 hours and 90 minutes are beyond both.
            var inside = new vm { id = 1, name = "web", last_rp = DateTime.Now.AddMinutes(-30), last_rt = 20 };
            var beyond = new vm { id = 2, name = "db", last_rp = DateTime.Now.AddHours(-5), last_rt = 90 };
            job job = NewJob(4, 60, inside, beyond);

            JobComplianceDto compliance = job.GetJobCompliance();

            // One VM beyond its targets makes the job's overall, RPO and RTO statuses Failed.
            Assert.Equal(JobResult.Failed, compliance.compliance_status);
            Assert.Equal(JobResult.Failed, compliance.rpo_status);
            Assert.Equal(JobResult.Failed, compliance.rto_status);
            Assert.Equal("4 h", compliance.profile_rpo);
            Assert.Equal("60 m", compliance.profile_rto);
            Assert.Equal("gold", compliance.profile_name);
            // The job's actual RTO is the worst VM's: db's 90 minutes, formatted as "1h 30m ". RPO
            // is checked with StartsWith because the restore point's age keeps growing while the
            // test runs.
            Assert.Equal("1h 30m ", compliance.rto_actual);
            Assert.StartsWith("5h", compliance.rpo_actual);

            JobVmComplianceDto web = compliance.virtual_machines.Single(v => v.name == "web");
            Assert.Equal(JobResult.Successful, web.compliance_status);
            Assert.Equal(JobResult.Successful, web.rpo_status);
            Assert.Equal(JobResult.Successful, web.rto_status);
            // A last_rt of 20 gives "20m ", so last_rt is counted in minutes.
            Assert.Equal("20m ", web.rto_actual);
            Assert.StartsWith("30m", web.rpo_actual);

            JobVmComplianceDto db = compliance.virtual_machines.Single(v => v.name == "db");
            Assert.Equal(JobResult.Failed, db.compliance_status);
            // At VM level a breached target shows as Warning, while the VM's overall status is
            // Failed.
            Assert.Equal(JobResult.Warning, db.rpo_status);
            Assert.Equal(JobResult.Warning, db.rto_status);
            Assert.Equal(7, db.job_id);
            Assert.Equal("nightly", db.job_name);

            // Without a profile the job and every VM are Failed, and the profile texts become
            // empty strings, not null.
            job.profile = null;
            compliance = job.GetJobCompliance();
            Assert.Equal(JobResult.Failed, compliance.compliance_status);
            Assert.Equal(new[] { "", "", "" }, new[] { compliance.profile_rto, compliance.profile_rpo, compliance.profile_name });
            Assert.All(compliance.virtual_machines, v => Assert.Equal(new object[] { JobResult.Failed, "", "", "" }, new object[] { v.compliance_status, v.profile_rto, v.profile_rpo, v.profile_name }));
        }

        [Fact]
        public void TargetsOfZeroOrLessCountAsMet()
        {
            // Targets of 0 and -1 count as met even for a 40-day-old restore point and a
            // 5000-minute restore time. A VM with no measurements at all also passes.
            var never = new vm { id = 1, name = "old", last_rp = DateTime.Now.AddDays(-40), last_rt = 5000 };
            var unmeasured = new vm { id = 2, name = "new" };

            JobComplianceDto compliance = NewJob(0, -1, never, unmeasured).GetJobCompliance();

            Assert.Equal(JobResult.Successful, compliance.compliance_status);
            Assert.All(compliance.virtual_machines, v => Assert.Equal(JobResult.Successful, v.compliance_status));
            // A VM with no restore point shows an empty RPO text.
            Assert.Equal(string.Empty, compliance.virtual_machines.Single(v => v.name == "new").rpo_actual);
        }

        [Fact]
        public void PositiveTargetWithoutMeasurementFails()
        {
            // With positive targets, a VM that has no measurements fails both targets outright,
            // not with the Warning that db got for being over them.
            JobComplianceDto compliance = NewJob(4, 60, new vm { id = 1, name = "new" }).GetJobCompliance();
            Assert.Equal(JobResult.Failed, compliance.virtual_machines.Single().rpo_status);
            Assert.Equal(JobResult.Failed, compliance.virtual_machines.Single().rto_status);
            Assert.Equal(string.Empty, compliance.rpo_actual);
        }

        [Fact]
        public void CalculateExceedForEachFrequency()
        {
            var job = new job();
            // The first argument is in minutes: 130 exceeds 2 hours (120), but exactly 120 does
            // not, so equality counts as met. One day is 1440 minutes and a month counts as 30
            // days, so 30 × 1440 + 1 exceeds it. An unknown frequency always exceeds.
            Assert.True(job.CalculateExceed(130, ServiceProfileFrequency.HOUR, 2));
            Assert.False(job.CalculateExceed(120, ServiceProfileFrequency.HOUR, 2));
            Assert.True(job.CalculateExceed(11, ServiceProfileFrequency.MINUTE, 10));
            Assert.False(job.CalculateExceed(1440, ServiceProfileFrequency.DAY, 1));
            Assert.True(job.CalculateExceed(30 * 1440 + 1, ServiceProfileFrequency.MONTH, 1));
            Assert.True(job.CalculateExceed(1, (ServiceProfileFrequency)9, 100));
        }

        [Fact]
        public void CalculateTimeSpanForEachFrequency()
        {
            var job = new job();
            // From 31 January 2026 one month spans 28 days, so MONTH follows the calendar from the
            // given date, unlike the fixed 30 days in CalculateExceed. An unknown frequency gives
            // a negative span.
            var jan31 = new DateTimeOffset(2026, 1, 31, 0, 0, 0, TimeSpan.Zero);
            Assert.Equal(TimeSpan.FromMinutes(15), job.CalculateTimeSpan(jan31, ServiceProfileFrequency.MINUTE, 15));
            Assert.Equal(TimeSpan.FromHours(4), job.CalculateTimeSpan(jan31, ServiceProfileFrequency.HOUR, 4));
            Assert.Equal(TimeSpan.FromDays(2), job.CalculateTimeSpan(jan31, ServiceProfileFrequency.DAY, 2));
            Assert.Equal(TimeSpan.FromDays(28), job.CalculateTimeSpan(jan31, ServiceProfileFrequency.MONTH, 1));
            Assert.True(job.CalculateTimeSpan(jan31, (ServiceProfileFrequency)9, 1) < TimeSpan.Zero);
        }
    }

    public class ProfileAndScheduleTests
    {
        [Fact]
        public void IsValidCollectsBothMessages()
        {
            // RPO 0 and RTO 100 are both outside 1 to 99, and one ArgumentException carries both
            // messages.
            var bad = new profile { is_compliance_enabled = true, rpo = 0, rto = 100 };
            var ex = Assert.Throws<ArgumentException>(() => bad.IsValid());
            Assert.Contains("The field RPO must be between 1 and 99.", ex.Message);
            Assert.Contains("The field RTO must be between 1 and 99", ex.Message);

            // The bounds 1 and 99 are accepted, and with compliance disabled the ranges are not
            // checked at all.
            new profile { is_compliance_enabled = true, rpo = 1, rto = 99 }.IsValid();
            new profile { is_compliance_enabled = false, rpo = 0, rto = 500 }.IsValid();
        }

        [Fact]
        public void SummaryForEveryDayAndIntervalForms()
        {
            // "*" becomes "every day", and only the start time's hours and minutes appear.
            var daily = new schedule { days_of_week = "*", start_time = new DateTime(2026, 1, 1, 2, 30, 0) };
            Assert.Equal("Runs every day at 02:30", daily.Summary());

            var interval = new schedule
            {
                days_of_week = "Mon,Fri",
                is_interval = true,
                interval_value = 15,
                interval_unit = IntervalUnit.Minutes,
                start_time = new DateTime(2026, 1, 1, 8, 0, 0),
                end_time = new DateTime(2026, 1, 1, 18, 0, 0)
            };
            // The interval form repeats the day list as given, then the value, the unit name and
            // the start and end times.
            Assert.Equal("Runs Mon,Fri 15 Minutes between 08:00 and 18:00", interval.Summary());
        }
    }

    public class MailTests
    {
        [Fact]
        public void GetSubjectJoinsPrefixAndRoot()
        {
            var mail = new Mail();
            // Prefix and root are joined by one space. A null or empty part is left out along with
            // the space, and both missing give an empty string.
            Assert.Equal("[RDR] Job done", mail.GetSubject("[RDR]", "Job done"));
            Assert.Equal("Job done", mail.GetSubject(null, "Job done"));
            Assert.Equal("[RDR]", mail.GetSubject("[RDR]", ""));
            Assert.Equal("", mail.GetSubject("", null));
        }

        [Fact]
        public void SendDeliversHtmlWithAttachmentToTwoRecipients()
        {
            // Port 0 lets the system pick a free port, which is read back and passed to Mail. The
            // receiving task starts before Send so that the connection is accepted.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task<string> received = Task.Run(() => ReceiveOneMail(listener));

            new Mail
            {
                // Address holds two recipients separated by a semicolon, and each must get its own
                // RCPT TO.
                From = new MailAddress("rdr@appliance.test"),
                Address = "ops@site.test;boss@site.test",
                SubjectPrefix = "[RDR]",
                SubjectRoot = "Job nightly",
                Body = "<b>all green</b>",
                Attachment = "vm,status\nweb,ok",
                AttachmentName = "report.csv",
                AttachementFormat = "text/csv",
                Server = "127.0.0.1",
                Port = port
            }.Send();

            // The 30-second bound makes a hung Send fail the test instead of blocking it.
            Assert.True(received.Wait(TimeSpan.FromSeconds(30)));
            listener.Stop();
            string data = received.Result;
            Assert.Contains("MAIL FROM:<rdr@appliance.test>", data);
            Assert.Contains("RCPT TO:<ops@site.test>", data);
            Assert.Contains("RCPT TO:<boss@site.test>", data);
            Assert.Contains("Subject: [RDR] Job nightly", data);
            Assert.Contains("text/html", data);
            Assert.Contains("report.csv", data);
            // The attachment text is expected in the message as the Base64 of its ASCII bytes.
            Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("vm,status\nweb,ok")), data);

            // This mail sets no Port, and the listener on port 25 is expected to receive it, which
            // shows the default port.
            var standardPort = new TcpListener(IPAddress.Loopback, 25);
            standardPort.Start();
            received = Task.Run(() => ReceiveOneMail(standardPort));
            new Mail { From = new MailAddress("rdr@appliance.test"), Address = "ops@site.test", Body = "no port", Server = "127.0.0.1" }.Send();
            Assert.True(received.Wait(TimeSpan.FromSeconds(30)));
            standardPort.Stop();
            Assert.Contains("RCPT TO:<ops@site.test>", received.Result);
        }

        /// <summary>
        /// Accepts one connection and plays a minimal SMTP server. It sends a 220 greeting and
        /// answers EHLO or HELO with 250. DATA gets 354, the message lines are collected up to a
        /// lone ".", and 250 follows; QUIT gets 221 and ends the loop, and any other command gets
        /// 250. Commands and message lines are logged and returned once the client quits or closes.
        /// </summary>
        private static string ReceiveOneMail(TcpListener listener)
        {
            var log = new StringBuilder();
            using (TcpClient client = listener.AcceptTcpClient())
            using (NetworkStream stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                // SMTP lines end in CRLF. AutoFlush sends each reply at once, so the client never
                // waits on a reply left in the buffer.
                var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                writer.WriteLine("220 test smtp");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    log.AppendLine(line);
                    // The verb is the first space-separated word, upper-cased, so "MAIL
                    // FROM:<...>" and "RCPT TO:<...>" fall to the final branch and get 250.
                    string verb = line.Split(' ')[0].ToUpperInvariant();
                    if (verb == "EHLO" || verb == "HELO")
                        writer.WriteLine("250 test");
                    else if (verb == "DATA")
                    {
                        writer.WriteLine("354 go on");
                        // The message lines, headers included, go into the log, which is where the
                        // Subject and attachment checks find them.
                        while ((line = reader.ReadLine()) != null && line != ".")
                            log.AppendLine(line);
                        writer.WriteLine("250 queued");
                    }
                    else if (verb == "QUIT")
                    {
                        writer.WriteLine("221 bye");
                        break;
                    }
                    else
                        writer.WriteLine("250 ok");
                }
            }
            return log.ToString();
        }
    }
}

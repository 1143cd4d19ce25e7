/*
 * xUnit tests that run DiagnosticTask and MeasurementTask against a temporary folder. Helpers
 * write site folders under sites, each holding a diagnostic file of a chosen age or a database of
 * MAC records. Each task is built with the file broker and the settings-backed status map, and its
 * queue file under queues is read back as JSON. Tick starts a task, forces one timer tick by
 * reflection and stops it, so no test waits on the timer. One test instead launches the built
 * service as a separate dotnet process, configured by environment variables, and polls for its
 * output file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.InstationAdapter.Config;
using Braroro.Elvovia.TC.Omnia.InstationAdapter.Repository;
using Braroro.Elvovia.TC.Omnia.InstationAdapter.Repository.Model;
using Braroro.Elvovia.TC.Omnia.InstationAdapter.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Braroro.Elvovia.TC.Omnia.InstationAdapter.Tests
{
    public class TaskTests : IDisposable
    {
        /// <summary>
        /// With a one-hour interval the timer's own first tick never comes during a test, so only
        /// the tick that Tick forces runs. The measurement tests also expect this interval as the
        /// look-back window and the sample Period.
        /// </summary>
        private static readonly TimeSpan Hour = TimeSpan.FromHours(1);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temporary root,
        /// which Dispose deletes recursively.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly IConfiguration settings;
        private readonly ServiceConfig serviceConfig;

        public TaskTests()
        {
            // The broker and the status map share these settings: queue files go under Queues, and
            // ids A, B and C map to uids for system sys. D has no mapping, and the tests expect D
            // to be skipped even when it has data.
            settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["MessageBroker:Path"] = Queues,
                ["StatusMap:sys:A"] = "uid-A",
                ["StatusMap:sys:B"] = "uid-B",
                ["StatusMap:sys:C"] = "uid-C",
            }).Build();
            // E is left out of IdsToManage, so a site folder on disk alone must not produce a
            // status.
            serviceConfig = new ServiceConfig { RootPath = Sites, IdsToManage = new[] { "A", "B", "C", "D" }, SystemUid = "sys" };
        }

        private string Sites => Path.Combine(root, "sites");

        private string Queues => Path.Combine(root, "queues");

        public void Dispose() => Directory.Delete(root, true);

        [Fact]
        public async Task ServiceStartsAndSendsDiagnosticStatus()
        {
            // site2 appears in none of this class's settings, so the expected uid-site2 must come
            // from the service's own configuration; the empty folder, having no diagnostic file,
            // is expected to give status 0.
            Directory.CreateDirectory(Path.Combine(Sites, "site2"));
            var start = new ProcessStartInfo("dotnet", typeof(DependencyFactory).Assembly.Location) { RedirectStandardOutput = true };
            start.Environment["ServiceConfig__RootPath"] = Sites;
            start.Environment["MessageBroker__Path"] = Queues;
            // Configuration keys use double underscores as section separators; a one-second
            // interval brings the first tick quickly.
            start.Environment["DiagnosticTaskConfig__Timer__Interval"] = "00:00:01";
            var queue = Path.Combine(Queues, "diagnostic.status");
            using (var process = Process.Start(start))
            {
                // Reading stdout asynchronously keeps the child from blocking on a full output
                // pipe.
                process.BeginOutputReadLine();
                // Polls every 100 ms for at most 300 tries, about 30 seconds, until the first
                // status message appears.
                for (var i = 0; i < 300 && !File.Exists(queue); i++)
                {
                    await Task.Delay(100);
                }

                // Waiting for exit after the kill ensures the child has stopped before the file is
                // read and Dispose deletes the folders.
                process.Kill();
                process.WaitForExit();
            }

            // A count of 0 skips the line-count check, since further ticks may have appended lines
            // before the kill; only the first message is checked.
            var status = Assert.Single(Items(queue, 0));
            Assert.Equal("uid-site2", (string)status["AssociatedAsset"]);
            Assert.Equal(0, (int)status["Status"]);
        }

        [Fact]
        public async Task DiagnosticTaskSendsStatusFromFileAge()
        {
            // A file 30 seconds old, under the ToleranceCheck of 60, is expected to give status 1
            // with StatusTime equal to its last write time.
            var written = Diagnostic("A", DateTime.Now.AddSeconds(-30));

            var status = Assert.Single(await Tick(Diagnostics(true, Hour), "diagnostics"));

            Assert.Equal("uid-A", (string)status["AssociatedAsset"]);
            Assert.Equal(1, (int)status["Status"]);
            Assert.Equal(written, (DateTime)status["StatusTime"]);
        }

        [Fact]
        public async Task DiagnosticStatusIsStaleWithoutFileOrSkipped()
        {
            // B's file is five minutes old, past the tolerance, so it should give status 2. C has
            // a folder but no file, so 0. D has no uid and E is not managed, so neither should
            // appear.
            Diagnostic("B", DateTime.Now.AddMinutes(-5));
            Directory.CreateDirectory(Path.Combine(Sites, "C"));
            Diagnostic("D", DateTime.Now);
            Diagnostic("E", DateTime.Now);

            var statuses = await Tick(Diagnostics(true, Hour), "diagnostics");

            // Send order is not fixed, so the asset:status strings are sorted before comparing.
            Assert.Equal(
                new[] { "uid-B:2", "uid-C:0" },
                statuses.Select(x => $"{x["AssociatedAsset"]}:{x["Status"]}").OrderBy(x => x));
        }

        [Fact]
        public async Task MeasurementTaskSendsOneMeasurementPerMac()
        {
            // MAC1 has two records but should yield one measurement, whose sample time is the
            // earlier record, ten minutes back.
            var first = DateTime.Now.AddMinutes(-10);
            Database("A", DateTime.Today, (first, "MAC1"), (DateTime.Now.AddMinutes(-5), "MAC1"), (DateTime.Now.AddMinutes(-1), "MAC2"));

            var measurements = await Tick(Measurements(true, Hour), "measurements");

            Assert.Equal(new[] { "MAC1", "MAC2" }, measurements.Select(x => (string)x["Samples"][0]["Value"]).OrderBy(x => x));
            var measurement = measurements.Single(x => (string)x["Samples"][0]["Value"] == "MAC1");
            var sample = measurement["Samples"].Single();
            Assert.Equal("uid-A", (string)measurement["AssociatedAsset"]);
            // Records are stored in local time, while the sample time is expected in UTC.
            Assert.Equal(first.ToUniversalTime(), (DateTime)sample["SampleTime"]);
            Assert.Equal("01:00:00", (string)sample["Period"]);
            Assert.Equal("tag", (string)sample["Origin"]["Id"]);
        }

        [Fact]
        public async Task MeasurementsLeaveOutRecordsBeforeTheIntervalOrOfAnotherDay()
        {
            // OLD lies two hours back, outside the one-hour window. B's only record is recent but
            // sits in a database named for yesterday, so it is expected to be left out too.
            Database("A", DateTime.Today, (DateTime.Now.AddHours(-2), "OLD"), (DateTime.Now.AddMinutes(-1), "NEW"));
            Database("B", DateTime.Today.AddDays(-1), (DateTime.Now.AddMinutes(-1), "YESTERDAY"));

            var measurements = await Tick(Measurements(true, Hour), "measurements");

            Assert.Equal("NEW", (string)Assert.Single(measurements)["Samples"][0]["Value"]);
        }

        [Fact]
        public async Task DisabledTasksSendNothing()
        {
            Diagnostic("A", DateTime.Now);
            // The record lies half a second ahead, so a tick at about one second would find it
            // within a one-second window.
            Database("A", DateTime.Today, (DateTime.Now.AddMilliseconds(500), "MAC1"));
            var interval = TimeSpan.FromSeconds(1);
            HostedServiceBase[] tasks = { Diagnostics(false, interval), Measurements(false, interval) };

            foreach (var task in tasks)
            {
                await task.StartAsync(CancellationToken.None);
            }

            // 1.5 seconds is long enough for a one-second timer to fire once. The file broker
            // creates the queue folder on its first send, so a missing folder proves nothing was
            // sent.
            await Task.Delay(1500);
            foreach (var task in tasks)
            {
                await task.StopAsync(CancellationToken.None);
            }

            Assert.False(Directory.Exists(Queues));
        }

        /// <summary>
        /// FileName diag matches the diag.log files that Diagnostic writes. ToleranceCheck 60 lies
        /// between the 30-second and five-minute file ages the tests use.
        /// </summary>
        private DiagnosticTask Diagnostics(bool enabled, TimeSpan interval) => new DiagnosticTask(
            new FileMessageBroker(settings),
            new ConfigStatusMap(settings),
            new DiagnosticTaskConfig { Enabled = enabled, Timer = new TimerOptions { Interval = interval }, FileName = "diag", ToleranceCheck = 60, OutcomingQueue = "diagnostics" },
            serviceConfig);

        private MeasurementTask Measurements(bool enabled, TimeSpan interval) => new MeasurementTask(
            new FileMessageBroker(settings),
            new ConfigStatusMap(settings),
            new MeasurementTaskConfig { Enabled = enabled, Timer = new TimerOptions { Interval = interval }, VehicleTag = "tag", OutcomingQueue = "measurements" },
            serviceConfig);

        /// <summary>
        /// Creates the site folder and an empty diag.log, sets the file's last write time, and
        /// returns that time for assertions.
        /// </summary>
        private DateTime Diagnostic(string id, DateTime written)
        {
            var file = Path.Combine(Directory.CreateDirectory(Path.Combine(Sites, id)).FullName, "diag.log");
            File.WriteAllText(file, "");
            File.SetLastWriteTime(file, written);
            return written;
        }

        /// <summary>
        /// The database file is named id_ddMMyyyy.mdb for the given day. Through the Jet stub it is
        /// an SQLite file that EnsureCreated builds before the records are saved.
        /// </summary>
        private void Database(string id, DateTime day, params (DateTime Time, string Mac)[] records)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Sites, id)).FullName;
            using var context = new MyDbContext(Path.Combine(folder, $"{id}_{day:ddMMyyyy}.mdb"));
            context.Database.EnsureCreated();
            context.MACRecords.AddRange(records.Select(x => new MACRecords { DateTime = x.Time, Mac = x.Mac }));
            context.SaveChanges();
        }

        /// <summary>Starts the task and its timer, then runs one tick at once, as the timer would.</summary>
        private async Task<JArray> Tick(HostedServiceBase task, string queue)
        {
            // Awaiting ExecuteTask waits until ExecuteAsync has finished, so setup done there is
            // complete before the forced tick.
            await task.StartAsync(CancellationToken.None);
            await task.ExecuteTask;
            // OnTimerElapsed is protected, so it is invoked by reflection on the base type with a
            // null state, as the timer callback passes.
            typeof(HostedServiceBase).GetMethod("OnTimerElapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(task, new object[] { null });
            await task.StopAsync(CancellationToken.None);
            // Exactly one line is expected, since a single tick should send one collection
            // message.
            return Items(Path.Combine(Queues, queue), 1);
        }

        /// <summary>
        /// Parses the first line of a queue file and returns its Items array. A count of 0 accepts
        /// any number of lines; a missing file throws.
        /// </summary>
        private static JArray Items(string queue, int count)
        {
            var lines = File.ReadAllLines(queue);
            Assert.True(count == 0 || lines.Length == count);
            return (JArray)JObject.Parse(lines[0])["Items"];
        }
    }
}

/*
 * Tests the update in two ways. UpdateRunTests launch the built PELTEFEN program as a separate
 * process, with stub scripts first on PATH and a local server receiving its report, then check the
 * log, database, downloaded file, service-state files and recorded report. RuleTests call Common
 * and the PELTEFENUpdate form directly. StandIns is shared by all UpdateRunTests through the class
 * fixture, so one server and one report file last for the whole class, and LastReport reads the
 * newest report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using ApolloIMUpdate_Common;
using ApolloIMUpdate_PELTEFEN;
using Microsoft.Win32;
using Npgsql;
using Xunit;

namespace ApolloIMUpdate_Tests
{
    // Starts the update server stand-in on the port that PELTEFEN.xml names, recording reports to a scratch file.
    public class StandIns : IDisposable
    {
        /// <summary>
        /// Stubs sits four levels above the test binaries. It holds the server script and is put
        /// first on PATH for each run.
        /// </summary>
        public readonly string Stubs = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "/../../../../stubs/");
        /// <summary>
        /// A fresh temporary file. LastReport reads its last line as the newest report.
        /// </summary>
        public readonly string Reports = Path.GetTempFileName();
        private readonly Process server;

        public StandIns()
        {
            // The arguments are the port to listen on and the report file to write into.
            server = Process.Start(new ProcessStartInfo("python3", $"\"{Stubs}server.py\" 8765 \"{Reports}\"") { UseShellExecute = false });
            // Tries to connect up to 50 times, 100 ms apart, so it waits about five seconds. If
            // the server never listens, the constructor returns anyway.
            for (int i = 0; i < 50; i++, Thread.Sleep(100))
            {
                // A successful connection proves the server is listening, and the socket is closed
                // at once.
                try { new TcpClient("127.0.0.1", 8765).Close(); return; } catch (SocketException) { }
            }
        }

        public void Dispose() { server.Kill(); }
    }

    // Each test runs the built program as a user starts it, in a scratch working directory.
    public class UpdateRunTests : IClassFixture<StandIns>
    {
        private readonly StandIns standIns;
        /// <summary>
        /// Set by each Start call and read by Log and the assertions, so it always names the latest
        /// run's directory.
        /// </summary>
        private string scratch;

        public UpdateRunTests(StandIns standIns) { this.standIns = standIns; }

        private Process Start(string args, params string[] services)
        {
            // A new GUID-named directory per run keeps runs from seeing each other's logs and
            // state files.
            scratch = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string app = Directory.CreateDirectory(scratch + "/app").FullName;
            // Copies the program's build output by mapping the tests' bin path onto the source
            // project's bin path.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/bin/", "/src/bin/")))
                File.Copy(file, app + "/" + Path.GetFileName(file));
            Directory.CreateDirectory(scratch + "/sc");
            // Each listed service gets a state file starting at STOPPED. A service left out has no
            // file, which MissingServiceFailsTheRunAndTheReport relies on.
            foreach (string service in services) File.WriteAllText(scratch + "/sc/" + service, "STOPPED");
            var start = new ProcessStartInfo("mono", "app/ApolloIMUpdate_PELTEFEN.exe " + args) { WorkingDirectory = scratch, UseShellExecute = false };
            // Putting Stubs first on PATH makes the program's sc calls run the stub. ':' is the
            // Unix PATH separator.
            start.Environment["PATH"] = standIns.Stubs + ":" + start.Environment["PATH"];
            // SC_STATE tells the stub where the per-service state files live.
            start.Environment["SC_STATE"] = scratch + "/sc";
            return Process.Start(start);
        }

        private void Run(string args, params string[] services)
        {
            // A run that never ends by itself fails here after two minutes.
            Assert.True(Start(args, services).WaitForExit(120000), "the hidden run did not end by itself");
        }

        /// <summary>
        /// The program's backslash-joined log name is read by that exact name inside app.
        /// </summary>
        private string Log() { return File.ReadAllText(scratch + "/app\\ApolloIMUpdate.log"); }

        private string LastReport() { return File.ReadAllLines(standIns.Reports).Last(); }

        private static readonly string[] AllServices = { "ApolloDataCollection", "ApolloGuardian", "ApolloRegulator" };

        [Fact]
        public void HiddenRunUpdatesTheTablesAndReportsSuccess()
        {
            Run("", AllServices);
            Assert.Contains("Overall result = SUCCESS", Log());
            // The program's Windows-style absolute path is checked relative to the scratch working
            // directory, where the downloaded script is expected to land.
            Assert.True(File.Exists(scratch + @"/C:\ApolloShared\SelvoTo\InstallScripts\peltefen_data_tables.sql"));
            using (var db = new NpgsqlConnection((string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Apollo", "ConnectionString", null)))
            {
                db.Open();
                // count(*) comes back as a long, hence 3L.
                Assert.Equal(3L, new NpgsqlCommand("SELECT count(*) FROM peltefen_data", db).ExecuteScalar());
                Assert.Equal(3L, new NpgsqlCommand("SELECT count(*) FROM lsoa11", db).ExecuteScalar());
            }
            // The last report must be a success sent to the Live service path.
            Assert.Contains("\"result\": true, \"path\": \"/IMKeyDelivery/Service.asmx\"", LastReport());
            // Each service's state file must end at RUNNING after the run.
            Assert.All(AllServices, s => Assert.Equal("RUNNING", File.ReadAllText(scratch + "/sc/" + s).Trim()));
        }

        [Fact]
        public void ShowUIKeepsTheWindowOpenAfterTheRun()
        {
            Process run = Start("/showUI", AllServices);
            try
            {
                // Polls for up to 60 seconds until the log holds the overall result, since a
                // /showUI run does not exit.
                for (int i = 0; i < 600 && !(File.Exists(scratch + "/app\\ApolloIMUpdate.log") && Log().Contains("Overall result")); i++) Thread.Sleep(100);
                Assert.Contains("Overall result = SUCCESS", Log());
                // The process must still be alive three seconds later. The finally block kills it
                // so it never outlasts the test.
                Assert.False(run.WaitForExit(3000), "the window closed after the run");
            }
            finally { if (!run.HasExited) run.Kill(); }
        }

        [Fact]
        public void QATeamTakesTheQARelease()
        {
            Run("/qateam", AllServices);
            // /qateam makes checkVersion compare against the QA release.
            Assert.Contains("CheckVersion: QA release 1.0.0, installer 1.0.0: updating", Log());
            Assert.Contains("\"result\": true, \"path\": \"/QA/IMKeyDelivery/Service.asmx\"", LastReport());
        }

        [Fact]
        public void MissingServiceFailsTheRunAndTheReport()
        {
            Run("", "ApolloDataCollection", "ApolloGuardian");
            string log = Log();
            // The missing service makes StartService fail with the stub's OpenService error text.
            Assert.Contains("StartService: ***FAILED*** ApolloRegulator: [SC] OpenService FAILED 1060", log);
            Assert.Contains("Overall result = FAILED check log", log);
            // The failure must be repeated under the error summary after a dashed rule.
            Assert.Matches(@"ERRORS listed above are as follows: \n-+.* - StartService: \*\*\*FAILED\*\*\* ApolloRegulator", log);
            // A failed run must still be reported, with result false.
            Assert.Contains("\"result\": false", LastReport());
        }
    }

    public class RuleTests
    {
        /// <summary>
        /// Live and QA have different versions and web references, so each test can tell which
        /// release was picked.
        /// </summary>
        private static readonly XDocument Config = XDocument.Parse(
            "<PELTEFEN><Release type='Live' version='2.0' webReference='live'/><Release type='QA' version='2.1' webReference='qa'/></PELTEFEN>");

        [Fact]
        public void CheckVersionUpdatesOnlyTheMatchingReleaseOfTheMode()
        {
            Assert.Equal("Live", Common.checkVersion("2.0", Config, false).Item1);
            Assert.Equal("QA", Common.checkVersion("2.1", Config, true).Item1);
            // A version that matches only the other mode's release gives "".
            Assert.Equal("", Common.checkVersion("2.1", Config, false).Item1);
            Assert.Equal("", Common.checkVersion("2.0", Config, true).Item1);
        }

        [Fact]
        public void GetWebReferenceFallsBackToLive()
        {
            // Release ignores case, so "qa" finds the QA release.
            Assert.Equal("qa", Common.getWebReference(Config, "qa").Item1);
            // Both "" and an unknown type fall back to Live.
            Assert.Equal("live", Common.getWebReference(Config, "").Item1);
            Assert.Equal("live", Common.getWebReference(Config, "Beta").Item1);
            // With no Release at all, the only entry is a failure marked ReturnToDash.
            var missing = Common.getWebReference(XDocument.Parse("<PELTEFEN/>"), "Live").Item2.Single();
            Assert.False(missing.Success);
            Assert.True(missing.ReturnToDash);
        }

        [Fact]
        public void MissingConfigIsALoggedFailure()
        {
            var config = Common.readXMLconfig("test", "NoSuchUpdate");
            // The failed load returns an empty document, so Root is null.
            Assert.Null(config.Item1.Root);
            Assert.False(config.Item2.Single().Success);
        }

        [Fact]
        public void LoggingTagsAFirstFailureAndCutsTheReport()
        {
            // Deleting the log first keeps earlier runs from affecting this test.
            File.Delete(Application.StartupPath + @"\ApolloIMUpdate.log");
            var form = new PELTEFENUpdate();
            // Logging and the two fields are private, so they are reached through reflection. The
            // last argument is always true.
            Action<string, bool> logging = (message, success) => typeof(PELTEFENUpdate).GetMethod("Logging", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { "E", message, success, true });
            Func<string, string> field = name => (string)typeof(PELTEFENUpdate).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

            logging("first", false);
            Assert.Contains("E: ***FAILED*** first", field("errorMessages"));
            logging(new string('a', 200), true);
            logging(new string('b', 201), true);
            // Entries are joined with " | ". The 201-character message is cut to 200 characters
            // plus "...", while the 200-character one stays whole.
            Assert.EndsWith("E: " + new string('a', 200) + " | E: " + new string('b', 200) + "... | ", field("returnMessage"));
            for (int i = 0; i < 30; i++) logging(new string('c', 250), true);
            // Thirty more 250-character entries would pass the cap, so returnMessage stops at 3980
            // characters.
            Assert.Equal(3980, field("returnMessage").Length);
        }
    }
}

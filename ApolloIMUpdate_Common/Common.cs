/*
 * Gathers the facts an IM update needs (registry values, the Windows identity, the release config)
 * and carries out its steps: downloading files, running SQL against PostgreSQL, restarting
 * services through the service control program, and reporting the outcome to a SOAP web service.
 * Almost every public method wraps its work in Step, so it returns its value paired with a
 * LoggingObjCollection and turns any exception into a failed entry instead of throwing. The
 * XDocument from readXMLconfig feeds checkVersion, getWebReference and downloadFiles. All three
 * find a Release element by its type attribute through Release. Registry reads all go to one key,
 * which also supplies the database connection string.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using Microsoft.Win32;
using Npgsql;

namespace ApolloIMUpdate_Common
{
    /// <summary>
    /// The steps of an IM update. Each member returns its log entries; a failure is logged with
    /// Success = false and ReturnToDash = true and never thrown to the caller.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Every registry read goes to this key. RegistryValue turns a missing key or value into an
        /// empty string.
        /// </summary>
        private const string ApolloKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Apollo";
        /// <summary>
        /// Bounds the one-second polling loop in WaitForState, and appears in the error text
        /// StartService writes when a service never runs.
        /// </summary>
        private const int ServiceTimeoutSeconds = 30;

        /// <summary>
        /// One log entry. EventStr names the step and MessageStr holds the detail.
        /// LoggingObjCollection.Add forces ReturnToDash on every failure.
        /// </summary>
        public class LoggingObj
        {
            public string EventStr { get; set; }
            public string MessageStr { get; set; }
            public bool Success { get; set; }
            public bool ReturnToDash { get; set; }
        }

        public class LoggingObjCollection : Collection<LoggingObj>
        {
            public void Add(string eventStr, string messageStr, bool success, bool returnToDash)
            {
                // A failed entry always gets ReturnToDash = true, whatever the caller passed, so
                // success = false with returnToDash = false is stored as true.
                Add(new LoggingObj { EventStr = eventStr, MessageStr = messageStr, Success = success, ReturnToDash = returnToDash || !success });
            }
        }

        // Runs one step; an exception becomes a failed entry and the step returns failedValue.
        private static Tuple<T, LoggingObjCollection> Step<T>(string eventStr, T failedValue, Func<LoggingObjCollection, T> work)
        {
            var log = new LoggingObjCollection();
            // work fills the same log, so entries it added before throwing stay ahead of the
            // failure entry. failedValue is what callers see after an exception, such as
            // "unknown", 0 or an empty XDocument.
            try { return Tuple.Create(work(log), log); }
            catch (Exception ex)
            {
                log.Add(eventStr, ex.Message, false, true);
                return Tuple.Create(failedValue, log);
            }
        }

        private static string RegistryValue(string name)
        {
            // Registry.GetValue gives null when the value is absent, and Convert.ToString turns
            // that into an empty string, so callers test for empty rather than null.
            return Convert.ToString(Registry.GetValue(ApolloKey, name, null));
        }

        public static Tuple<string, LoggingObjCollection> getNatCode()
        {
            return Step("NatCode", "unknown", log =>
            {
                string natCode = RegistryValue("NatCode");
                // Throwing here lets Step log the failure and hand the caller "unknown".
                if (string.IsNullOrEmpty(natCode)) throw new Exception("NatCode not found in " + ApolloKey);
                log.Add("NatCode", natCode, true, false);
                return natCode;
            });
        }

        public static Tuple<int, LoggingObjCollection> getClinSysID()
        {
            return Step("ClinSysID", 0, log =>
            {
                int clinSysID;
                // TryParse also rejects the empty string that RegistryValue gives for a missing
                // value. For example, "" or "abc" throw, and the caller gets 0.
                if (!int.TryParse(RegistryValue("ClinSysID"), out clinSysID)) throw new Exception("ClinSysID not found or not a number in " + ApolloKey);
                log.Add("ClinSysID", clinSysID.ToString(), true, false);
                return clinSysID;
            });
        }

        public static Tuple<string, LoggingObjCollection> getClinSysName(int clinSysID)
        {
            var log = new LoggingObjCollection();
            // Only IDs 1 to 3 have names. Any other ID, including the 0 from a failed
            // getClinSysID, maps to "unknown".
            string name = clinSysID == 1 ? "EMIS Web" : clinSysID == 2 ? "SystmOne" : clinSysID == 3 ? "Vision" : "unknown";
            // An unknown ID is logged as a failure, which the collection marks ReturnToDash.
            // Nothing here can throw, so Step is not used.
            log.Add("ClinSysName", name + " (ClinSysID " + clinSysID + ")", name != "unknown", false);
            return Tuple.Create(name, log);
        }

        public static Tuple<string, LoggingObjCollection> getUserName()
        {
            return Step("UserName", "unknown", log =>
            {
                string name = WindowsIdentity.GetCurrent().Name;
                log.Add("UserName", name, true, false);
                return name;
            });
        }

        public static Tuple<string, LoggingObjCollection> getMachineName()
        {
            return Step("MachineName", "unknown", log =>
            {
                log.Add("MachineName", Environment.MachineName, true, false);
                return Environment.MachineName;
            });
        }

        public static Tuple<string, LoggingObjCollection> LogLMISessionID()
        {
            return Step("SessionID", "unknown", log =>
            {
                // When SESSIONNAME is unset the name falls back to "unknown", while the numeric
                // session id still comes from the current process.
                string name = Environment.GetEnvironmentVariable("SESSIONNAME") ?? "unknown";
                log.Add("SessionID", "Session " + name + ", session id " + Process.GetCurrentProcess().SessionId, true, false);
                return name;
            });
        }

        public static Tuple<bool, LoggingObjCollection> ranAsAdmin()
        {
            return Step("RanAsAdmin", false, log =>
            {
                // Checks the current token against the built-in Administrators role. A non-admin
                // run is logged as a success with the text False, not as a failure.
                bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                log.Add("RanAsAdmin", admin.ToString(), true, false);
                return admin;
            });
        }

        /// <summary>Loads &lt;updateName&gt;.xml from the program's folder; an empty document when it can't.</summary>
        public static Tuple<XDocument, LoggingObjCollection> readXMLconfig(string appName, string updateName)
        {
            return Step("ConfigXml", new XDocument(), log =>
            {
                // The file is looked up beside the program, not in the working directory. appName
                // only appears in the log text.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, updateName + ".xml");
                // A missing or malformed file throws, so Step returns an empty XDocument whose
                // Root is null.
                XDocument config = XDocument.Load(path);
                log.Add("ConfigXml", appName + " read " + path, true, false);
                return config;
            });
        }

        private static XElement Release(XDocument config, string releaseType)
        {
            // Matches the type attribute ignoring case and takes the first match. With an empty
            // document Root is null, so callers throw inside Step and log a failure.
            return config.Root.Elements("Release").FirstOrDefault(r => string.Equals((string)r.Attribute("type"), releaseType, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Returns the release type to install ("QA" or "Live"), or "" when its version is not productVersion.</summary>
        public static Tuple<string, LoggingObjCollection> checkVersion(string productVersion, XDocument config, bool QA)
        {
            return Step("CheckVersion", "", log =>
            {
                string releaseType = QA ? "QA" : "Live";
                // A missing Release or version attribute yields null, which never equals
                // productVersion, so nothing is selected.
                string version = (string)Release(config, releaseType)?.Attribute("version");
                // The match is exact. With Live version 2.0 and QA false, productVersion "2.0"
                // returns "Live", while "2.1" returns "".
                bool update = version == productVersion;
                // The entry is a success either way, but it is marked ReturnToDash.
                log.Add("CheckVersion", releaseType + " release " + (version ?? "missing") + ", installer " + productVersion + (update ? ": updating" : ": nothing to update"), true, true);
                return update ? releaseType : "";
            });
        }

        /// <summary>The web service of that release; the Live release's for "" or an unknown type.</summary>
        public static Tuple<string, LoggingObjCollection> getWebReference(XDocument config, string releaseType)
        {
            return Step("WebReference", "", log =>
            {
                // Falls back to the Live release when releaseType is "" (as checkVersion returns
                // when not updating) or names no release. Because the lookup ignores case, "qa"
                // finds QA.
                XElement release = Release(config, releaseType) ?? Release(config, "Live");
                string webReference = (string)release?.Attribute("webReference");
                // Also throws when even Live is absent, so Step logs a failure and returns "".
                if (string.IsNullOrEmpty(webReference)) throw new Exception("No webReference for release '" + releaseType + "'");
                log.Add("WebReference", webReference, true, false);
                return webReference;
            });
        }

        public static LoggingObjCollection CreateRepPapfEncryptionFolder()
        {
            // The bool result is discarded through Item2; only the log reaches the caller.
            return Step("RepPapfEncryption", false, log =>
            {
                string folder = @"C:\ApolloShared\SelvoTo\RepPapfEncryption";
                bool exists = Directory.Exists(folder);
                // The Exists check only decides the log text; the entry is a success either way.
                if (!exists) Directory.CreateDirectory(folder);
                log.Add("RepPapfEncryption", folder + (exists ? " exists" : " created"), true, true);
                return true;
            }).Item2;
        }

        /// <summary>Downloads each File of the release into folder ("" is the install scripts folder).</summary>
        public static LoggingObjCollection downloadFiles(XDocument config, string releaseType, string folder)
        {
            return Step("DownloadFiles", false, log =>
            {
                // An empty folder selects the default install scripts folder. It ends in a
                // separator because file names are appended by plain concatenation, so a caller's
                // folder needs one too.
                if (folder == "") folder = @"C:\ApolloShared\SelvoTo\InstallScripts\";
                Directory.CreateDirectory(folder);
                XElement release = Release(config, releaseType);
                if (release == null) throw new Exception("No release '" + releaseType + "' in the config");
                // Each File element's trimmed text is a URL, and the part after its last '/'
                // becomes the local name. For example, a URL ending in /data/b.sql saves as folder
                // + "b.sql".
                foreach (string url in release.Elements("File").Select(f => f.Value.Trim()))
                {
                    string path = folder + url.Substring(url.LastIndexOf('/') + 1);
                    // Each download runs in its own Step, so a failed file is logged and the loop
                    // goes on. Item2[0] is that step's single entry, success or failure.
                    log.Add(Step("DownloadFile", false, fileLog =>
                    {
                        using (var client = new WebClient()) client.DownloadFile(url, path);
                        fileLog.Add("DownloadFile", url + " to " + path, true, true);
                        return true;
                    }).Item2[0]);
                }
                return true;
            }).Item2;
        }

        public static LoggingObjCollection runPostGresSQLFile(string path, int clinSysID)
        {
            // With no find text and no transaction, the file runs as a single command, exactly as
            // written.
            return RunSql("RunSQLFile", path, null, null, clinSysID, false);
        }

        /// <summary>Runs the file in one transaction, with find replaced by replace when find is not empty.</summary>
        public static LoggingObjCollection runPostGresRESTORESQL(string path, string find, string replace, int clinSysID, bool QA)
        {
            // The QA flag only changes the event name in the log.
            return RunSql("RunRestoreSQL" + (QA ? " (QA)" : ""), path, find, replace, clinSysID, true);
        }

        private static LoggingObjCollection RunSql(string eventStr, string path, string find, string replace, int clinSysID, bool transaction)
        {
            return Step(eventStr, false, log =>
            {
                // The whole file is read and sent to the server as one command text.
                string sql = File.ReadAllText(path);
                // Replaces every occurrence as plain text. A null or empty find leaves the SQL
                // untouched.
                if (!string.IsNullOrEmpty(find)) sql = sql.Replace(find, replace);
                // The connection string is read from the registry on every run.
                using (var connection = new NpgsqlConnection(RegistryValue("ConnectionString")))
                {
                    connection.Open();
                    // With transaction false, tx is null; using accepts a null resource, and the
                    // command runs without an explicit transaction.
                    using (NpgsqlTransaction tx = transaction ? connection.BeginTransaction() : null)
                    using (var command = new NpgsqlCommand(sql, connection, tx))
                    {
                        command.ExecuteNonQuery();
                        // The commit happens only after ExecuteNonQuery returns. If it throws, the
                        // uncommitted transaction is rolled back on dispose and Step logs the
                        // failure.
                        tx?.Commit();
                    }
                }
                // clinSysID is used only in this message.
                log.Add(eventStr, "Ran " + path + " for ClinSysID " + clinSysID, true, true);
                return true;
            }).Item2;
        }

        // Runs Windows' service control program and returns what it printed.
        private static string Sc(string command, string name)
        {
            // Output is redirected so callers can parse it. The exit code is never read, so
            // failures surface only through the printed text.
            using (Process sc = Process.Start(new ProcessStartInfo("sc", command + " " + name) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string output = sc.StandardOutput.ReadToEnd();
                sc.WaitForExit();
                return output;
            }
        }

        private static string ServiceState(string name)
        {
            string output = Sc("query", name);
            // Takes the word after the numeric code on the STATE line. For example, a line of the
            // form "STATE : <code> RUNNING" gives RUNNING.
            Match state = Regex.Match(output, @"STATE\s*:\s*\d+\s+(\w+)");
            // When there is no STATE line, as for a service that does not exist, this throws with
            // sc's own text as the message.
            if (!state.Success) throw new Exception(name + ": " + output.Trim());
            return state.Groups[1].Value;
        }

        private static bool WaitForState(string name, string state)
        {
            // Polls once a second for up to ServiceTimeoutSeconds tries, then checks once more. An
            // sc failure inside throws straight out of the loop.
            for (int second = 0; second < ServiceTimeoutSeconds; second++)
            {
                if (ServiceState(name) == state) return true;
                Thread.Sleep(1000);
            }
            return ServiceState(name) == state;
        }

        /// <summary>Restarts the service: stops it when running, starts it and waits until it runs.</summary>
        public static LoggingObjCollection StartService(string name)
        {
            return Step("StartService", false, log =>
            {
                if (ServiceState(name) == "RUNNING")
                {
                    Sc("stop", name);
                    // The result is not checked, so a service that never reports STOPPED still
                    // gets a start command.
                    WaitForState(name, "STOPPED");
                }
                Sc("start", name);
                // Only this final wait for RUNNING decides whether the step succeeds.
                if (!WaitForState(name, "RUNNING")) throw new Exception(name + " did not reach RUNNING within " + ServiceTimeoutSeconds + " s");
                log.Add("StartService", name + " RUNNING", true, true);
                return true;
            }).Item2;
        }

        public static LoggingObjCollection checkServiceStatusFinal(string name)
        {
            return Step("ServiceStatusFinal", false, log =>
            {
                string state = ServiceState(name);
                // A service that is not RUNNING is logged as failed, but the step still returns
                // normally.
                log.Add("ServiceStatusFinal", name + " " + state, state == "RUNNING", true);
                return true;
            }).Item2;
        }

        public static LoggingObjCollection checkA3Status()
        {
            return Step("A3Status", false, log =>
            {
                // Each name is queried on its own, so one missing service shows up as its error
                // text without aborting the others.
                string[] states = new[] { "ApolloDataCollection", "ApolloGuardian", "ApolloRegulator" }.Select(name =>
                {
                    try { return name + " " + ServiceState(name); }
                    catch (Exception ex) { return ex.Message; }
                }).ToArray();
                // All three must end in " RUNNING". An error message never does, so any failed
                // query fails the entry.
                log.Add("A3Status", string.Join(", ", states), states.All(s => s.EndsWith(" RUNNING")), true);
                return true;
            }).Item2;
        }

        /// <summary>Reports the update's outcome to the IMKeyDelivery web service at webReference.</summary>
        public static Tuple<bool, LoggingObjCollection> IMKeyDeliverySuccess(string natCode, int clinSysID, string installerVersion, string message, bool result, string webReference)
        {
            return Step("IMKeyDelivery", false, log =>
            {
                // The proxy's Url is set per call, so the same class reaches whichever release's
                // service getWebReference chose.
                bool accepted = new IMKeyDeliveryService { Url = webReference }.IMKeyDeliverySuccess(natCode, clinSysID, installerVersion, message, result);
                // A refusal is a failed entry, which the collection marks ReturnToDash even though
                // false is passed.
                log.Add("IMKeyDelivery", webReference + (accepted ? " accepted the report" : " refused the report"), accepted, false);
                return accepted;
            });
        }
    }

    /// <summary>
    /// The binding and method attributes decide the SOAP namespace and action that the service must
    /// accept.
    /// </summary>
    [WebServiceBinding(Name = "IMKeyDeliverySoap", Namespace = "http://tempuri.org/")]
    public class IMKeyDeliveryService : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/IMKeyDeliverySuccess", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public bool IMKeyDeliverySuccess(string natCode, int clinSysID, string installerVersion, string message, bool result)
        {
            // Invoke sends the arguments in this order as request parameters and returns the
            // response values. The first value is the service's boolean answer.
            return (bool)Invoke("IMKeyDeliverySuccess", new object[] { natCode, clinSysID, installerVersion, message, result })[0];
        }
    }
}

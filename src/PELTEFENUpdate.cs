/*
 * Runs an unattended software update when the form loads, then reports the outcome to a web
 * service. The Load handler reads command-line switches and collects identity and environment
 * values through Common helpers. Each helper returns a tuple whose second item is a log
 * collection, which is replayed through LoggingCol into Logging. If the XML config has a root and
 * the version check returns a non-empty release type, the handler downloads files, rebuilds
 * database tables from SQL scripts and starts services. Logging accumulates Result, returnMessage
 * and errorMessages, which WebServiceUpdate sends at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using ApolloIMUpdate_Common;
using static ApolloIMUpdate_Common.Common;

namespace ApolloIMUpdate_PELTEFEN
{
    public partial class PELTEFENUpdate : Form
    {
        /// <summary>
        /// Stays null until the first entry flagged for return, then grows by "event: message | "
        /// segments, capped at 3980 characters.
        /// </summary>
        private string returnMessage;
        /// <summary>
        /// Collects only failed entries, each after a dashed separator line; it is shown at the end
        /// when Result is false.
        /// </summary>
        private string errorMessages;
        private XDocument Config;
        private TextBox textBoxDetails;
        private bool showUI = false;
        private string releaseType = "unknown";
        private bool ranAsAdmin = false;
        private string LogLMISessionName = "unknown";
        /// <summary>
        /// Starts true, and any Logging call with success false sets it to false; nothing sets it
        /// back to true.
        /// </summary>
        private bool Result = true;
        private string NatCode = "unknown";
        private string userName = "unknown";
        private string machineName = "unknown";
        private string InstallerVersion = "version unknown";
        private int ClinSysID = 0;
        private string ClinSysName = "unknown";
        private string SourceConfigDirValue = "NotSet";
        private bool QA = false;
        private string webReference = "UNKNOWN";
        private int retries = 10;
        private string connectionString = "UNKNOWN";

        public PELTEFENUpdate()
        {
            // The designer code hooks Load to PELTEFENUpdate_Load, so all the update work starts
            // when the form first loads.
            InitializeComponent();
        }

        private void PELTEFENUpdate_Load(object sender, EventArgs e)
        {
            // parse command line args
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                // Matching lowercases the argument and tests for a substring, so "/ShowUI" and
                // "-showui" both match. Each argument sets at most one flag because the branches
                // are exclusive.
                if (arg.ToLower().Contains("showui"))
                {
                    showUI = true;
                }
                else if (arg.ToLower().Contains("qateam"))
                {
                    QA = true;
                }
                else if (arg.ToLower().Contains("retries"))
                {
                    // For "/retries=5" the first Replace leaves "/5", so parsing throws and the
                    // catch strips "/retries=" to get 5. If the second parse also throws, the
                    // exception leaves the handler.
                    try { retries = Int32.Parse(arg.ToLower().Replace("retries=", "")); }
                    catch { retries = Int32.Parse(arg.ToLower().Replace("/retries=", "")); }
                }
            }// end of foreach
             // determine whether to show UI or not
            if (showUI == false)
            {
                this.Visible = false;
                this.ShowIcon = false;
                this.WindowState = FormWindowState.Minimized;
            }
            else
            {
                this.ShowInTaskbar = true;
                this.ShowIcon = true;
                this.WindowState = FormWindowState.Normal;
            }
            // The whole handler runs on the UI thread without returning, so the form is repainted
            // explicitly.
            this.Refresh();

            // GET NAT CODE
            var natCode = getNatCode();
            // Each value is stored before its log entries are replayed, and later steps read the
            // stored fields.
            NatCode = natCode.Item1;
            LoggingCol(natCode.Item2);

            // get ClinSysID
            var clinSysID = getClinSysID();
            ClinSysID = clinSysID.Item1;
            LoggingCol(clinSysID.Item2);

            // get ClinSysName
            var clinSysName = getClinSysName(ClinSysID);
            ClinSysName = clinSysName.Item1;
            LoggingCol(clinSysName.Item2);

            // get userName
            var getUserName = Common.getUserName();
            userName = getUserName.Item1;
            LoggingCol(getUserName.Item2);

            // get machine name
            var getMachineName = Common.getMachineName();
            machineName = getMachineName.Item1;
            LoggingCol(getMachineName.Item2);

            var logLMISessionID = Common.LogLMISessionID();
            LogLMISessionName = logLMISessionID.Item1;
            LoggingCol(logLMISessionID.Item2);

            // check admin
            var checkAdmin = Common.ranAsAdmin();
            ranAsAdmin = checkAdmin.Item1;
            LoggingCol(checkAdmin.Item2);

            // get installer version
            InstallerVersion = Application.ProductVersion + " - IM PELTEFEN update";

            // get config settings from XML - does not pass in qa
            var gc = Common.readXMLconfig(Application.ProductName, "PELTEFEN");
            // When the document has no root, every update step is skipped, but reporting still
            // happens.
            Config = gc.Item1;
            LoggingCol(gc.Item2);
           
            //Check the root element contains something
            if (Config.Root != null)
            {
                //  check version
                var checkVersion = Common.checkVersion(Application.ProductVersion, Config, QA);
                // An empty or null release type means no update is run. The same value also
                // selects the web reference and the download set.
                releaseType = checkVersion.Item1;
                LoggingCol(checkVersion.Item2);

                // get web reference
                var gwr = Common.getWebReference(Config, releaseType);
                webReference = gwr.Item1;
                LoggingCol(gwr.Item2);

                // do software update or fix if application needs updating
                if (!string.IsNullOrEmpty(checkVersion.Item1))
                {
                    // The steps run in this order: create the folder, download, drop the tables,
                    // recreate them, load LSOA11 data, then start the services.
                    LoggingCol(Common.CreateRepPapfEncryptionFolder());

                    LoggingCol(Common.downloadFiles(Config, releaseType.ToLower(), ""));

                    // READ IN AND RUN SQL SCRIPTS - DROP FIRST
                    LoggingCol(Common.runPostGresSQLFile(@"C:\ApolloShared\SelvoTo\InstallScripts\drop_PELTEFEN_data_tables.sql", ClinSysID));

                    // READ IN AND RUN SQL SCRIPT
                    LoggingCol(Common.runPostGresRESTORESQL(@"C:\ApolloShared\SelvoTo\InstallScripts\peltefen_data_tables.sql", "", "", ClinSysID, QA));

                    // READ IN AND RUN SQL SCRIPT
                    LoggingCol(Common.runPostGresRESTORESQL(@"C:\ApolloShared\SelvoTo\InstallScripts\create_and_populate_LSOA11.sql", "", "", ClinSysID, QA));

                    // RESTART SERVICES
                    LoggingCol(Common.StartService("ApolloDataCollection"));
                    // After the three services are started, only ApolloRegulator gets a final
                    // status check, followed by the A3 check.
                    LoggingCol(Common.StartService("ApolloGuardian"));
                    LoggingCol(Common.StartService("ApolloRegulator"));
                    LoggingCol(Common.checkServiceStatusFinal("ApolloRegulator"));
                    LoggingCol(Common.checkA3Status());
                }
            }
            else
            { Logging("ConfigXml", "No root elements were found in the config", false, true); }

            // This runs whether or not the config had a root, so missing-config failures are
            // reported too.
            WebServiceUpdate();

            // Once we are done - make sure we close application if it was running hidden
            if (showUI == false)
            {
                // In hidden mode nothing else closes the process, so the handler exits it here.
                Application.Exit();
                this.Close();
            }
        }

        /// <summary>
        /// Sends the collected result to the web service at most three times. The worst case blocks
        /// the UI thread for about 60 seconds of sleep plus the call times.
        /// </summary>
        private void WebServiceUpdate()
        {
            try
            {
                // 3 attempts to send result just in case of failure - could be an issue with network
                bool updateSuccess = false;
                int retryCount = 3;
                // At most 3 attempts, with a 30 s pause after each failed one but the last.
                while (!updateSuccess && retryCount > 0)
                {
                    // send webrequest
                    var delivery = Common.IMKeyDeliverySuccess(NatCode, ClinSysID, InstallerVersion, returnMessage.Replace("'", "").Replace(Environment.NewLine, " | ") + " END.", Result, webReference);
                    updateSuccess = delivery.Item1;
                    LoggingCol(delivery.Item2);
                    retryCount -= 1;
                    if (!updateSuccess && retryCount > 0) System.Threading.Thread.Sleep(30000);
                }
                // The Boolean text "True" or "False" is turned into "SUCCESS" or "FAILED check
                // log".
                Logging("COMPLETE!", "Overall result = " + Result.ToString().Replace("True", "SUCCESS").Replace("False", "FAILED check log"), true, false);
                // The success title is set first and then replaced when Result is false.
                this.Text = Application.ProductName + " - Update completed successfully!";
                if (Result == false)
                {
                    Logging("ERRORS listed above are as follows", errorMessages, true, false);
                    this.Text = "PELTEFEN - Update completed with ERRORS!";
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged as a failure; the app closes only when hidden.
                Logging("WebServiceUpdate", ex.Message, false, false);
                this.Text = "PELTEFEN - Update completed with ERRORS!";
                // This mirrors the hidden-mode exit in the Load handler, because an exception here
                // would otherwise leave it.
                if (showUI == false)
                {
                    Application.Exit();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Each entry goes to the text box, then the log file, then optionally returnMessage. A
        /// false success always sets Result false, even when the file write fails.
        /// </summary>
        private void Logging(string eventStr, string messageStr, bool success, bool returnToDash)
        {
            // update form UI
            textBoxDetails.Text += DateTime.Now + " - " + eventStr + ": " + messageStr + Environment.NewLine;
            textBoxDetails.SelectionStart = textBoxDetails.TextLength;
            textBoxDetails.ScrollToCaret();
            this.Refresh();

            // log the message
            try
            {
                // The log file sits next to the executable and keeps growing across runs.
                string logFilePath = Application.StartupPath + @"\ApolloIMUpdate.log";
                // A new file gets the header first; every entry is then appended the same way.
                if (!File.Exists(logFilePath))
                {
                    // Create a file to write to.
                    using (StreamWriter sw = File.CreateText(logFilePath))
                    {
                        sw.WriteLine(DateTime.Now + " - Log started");
                    }
                }
                using (StreamWriter sw = File.AppendText(logFilePath))
                {
                    if (success == true)
                    {
                        sw.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                    }
                    else
                    {
                        sw.WriteLine(DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr);
                        // This line sits inside the try block, so a failure whose file write
                        // throws first is not added to errorMessages.
                        errorMessages += Environment.NewLine + "-------------------------------------" + DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr;
                    }
                }
            }
            catch { }

            // return this message to IM
            if (returnToDash == true)
            {
                // A message of more than 200 characters becomes 200 characters plus "...".
                if (messageStr.Length > 200)
                {
                    // For example, a 250-character message becomes its first 200 characters plus
                    // "...", which is 203 in total.
                    messageStr = messageStr.Substring(0, 200) + "...";
                }
                returnMessage = returnMessage + eventStr + ": " + messageStr + " | ";
                // Truncation can cut a segment midway. Later entries are still appended and then
                // cut back to 3980 characters.
                if (returnMessage.Length > 3980) returnMessage = returnMessage.Substring(0, 3980);
            }

            // update result if it not a success
            if (success == false)
            {
                Result = false;
            }
        }

        /// <summary>
        /// Replays the entries in collection order, repainting after each one so progress shows
        /// while the UI thread is busy.
        /// </summary>
        private void LoggingCol(Common.LoggingObjCollection loggingCol)
        {
            foreach (Common.LoggingObj loggingObj in loggingCol.ToList())
            {
                Logging(loggingObj.EventStr, loggingObj.MessageStr, loggingObj.Success, loggingObj.ReturnToDash);
                this.Refresh();
            }
        }
    }
}

/*
 * Runs as a Windows service that checks for a key-card request file every five seconds and passes
 * each request it reads on for cutting. The constructor resolves the API URL and the request file
 * path into static fields before any tick, and OnStart then creates the timer. Each tick reads the
 * file as JSON, deletes it, and calls CutKeycard.CutKey when the reservation ID is positive. A
 * static busy flag keeps ticks from overlapping. The encoder interfaces call
 * SetReservationKeyCardCreatedTrue through the shared HttpClient to mark a reservation's card as
 * created.
 */
using System;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.ServiceProcess;
using System.Xml.Linq;
using Newtonsoft.Json;
using Infrastructure.Common.Enums;
using Logging;
using Infrastructure.Common.Structs;

namespace CutKeycard
{
    public class CutKeycardService : ServiceBase
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// readConfig runs first and rethrows its errors, so a config failure makes construction of
        /// the service fail.
        /// </summary>
        public CutKeycardService()
        {
            readConfig();
            InitializeComponent();
        }

        /// <summary>
        /// Static state is shared by all instances and by the static methods the encoder interfaces
        /// call. mFilename and mApiURL stay blank until readConfig fills them.
        /// </summary>
        static bool mBusy = false;
        static string mFilename = "";
        static string mApiURL = "";
        /// <summary>
        /// One HttpClient is kept for the life of the process and reused for every API call.
        /// </summary>
        static HttpClient _client = new HttpClient();
        // Held by the service so polling runs until OnStop disposes it; OnStart makes a new one.
        System.Timers.Timer mTimer;

        protected override void OnStart(string[] args)
        {
            CustomLogger.CreateLog(-1, LordaliaLogType.Application, mFilename);
            CustomLogger.CreateLog(-1, LordaliaLogType.Application, "API Service Started (CutKeyCard)");

            mTimer = new System.Timers.Timer();
            mTimer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
            mTimer.Interval = 5000; //5 seconds
            mTimer.Enabled = true;
            mTimer.Start();

            // Interval is in milliseconds, so 5000 / 1000 logs "Starting 5 second timer."
            CustomLogger.CreateLog(-1, LordaliaLogType.Application, "Starting " + (mTimer.Interval / 1000).ToString() + " second timer.");
        }

        protected override void OnStop()
        {
            // Disposing the timer stops further Elapsed events.
            mTimer.Dispose();
            CustomLogger.CreateLog(-1, LordaliaLogType.Application, "API Service Stopped (CutKeyCard)");
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Skips the tick while an earlier request is still being processed. This stops two
            // ticks from reading the same file.
            // A skipped tick returns before the try, so its finally does not clear the flag.
            if (mBusy) return;
            mBusy = true;

            try
            {
                try
                {
                    Infrastructure.Common.Structs.KeyCardInfo tKeyCardData = readDataFile();

                    // readDataFile returns ReservationID 0 when there is no file or it could not
                    // be parsed, so zero means there is no request this tick.
                    if (tKeyCardData.ReservationID > 0)
                    {
                        CutKeycard.CutKey(tKeyCardData);
                    }
                }
                catch (Exception ex)
                {
                    CustomLogger.CreateLog(-1, LordaliaLogType.Application, "", ex);
                }
            }
            catch (Exception ex)
            {
                // The inner catch handles errors from reading and cutting. This outer one only
                // sees an exception thrown while the inner catch is logging.
                CustomLogger.CreateLog(-1, LordaliaLogType.Application, "", ex);
            }
            finally
            {
                // Clearing the flag in finally lets the next tick run even after an error.
                mBusy = false;
            }
        }

        private static Infrastructure.Common.Structs.KeyCardInfo readDataFile()
        {
            Infrastructure.Common.Structs.KeyCardInfo tReturnValue = new Infrastructure.Common.Structs.KeyCardInfo();
            tReturnValue.ReservationID = 0;

            try
            {
                if (File.Exists(mFilename))
                {
                    CustomLogger.CreateLog(-1, LordaliaLogType.Application, "Cutting request received.");

                    string json = File.ReadAllText(mFilename);
                    // If the JSON does not parse, the exception is logged and the default value
                    // with ID 0 is returned. Because the file is still deleted, that request is
                    // dropped.
                    tReturnValue = JsonConvert.DeserializeObject<Infrastructure.Common.Structs.KeyCardInfo>(json);
                }
            }
            catch (Exception ex)
            {
                CustomLogger.CreateLog(-1, LordaliaLogType.Application, "", ex);
            }
            finally
            {
                //Delete the file regardless of the response from Lordalia.
                File.Delete(mFilename);
            }

            return tReturnValue;
        }

        /// <summary>
        /// Waits for the POST, so a failed request or an error status reaches the catch and is
        /// logged.
        /// </summary>
        public static void SetReservationKeyCardCreatedTrue(string pVenueID, int pReservationID)
        {
            try
            {
                // For venue V1 and reservation 42, the text appended to mApiURL is
                // /apiInterfaces/SetReservationKeyCardCreatedTrue?pVenueID=V1&pReservationID=42.
                var tQueryString = "/apiInterfaces/SetReservationKeyCardCreatedTrue?pVenueID=" + pVenueID + "&pReservationID=" + pReservationID.ToString();

                // .Result blocks the calling thread until the POST completes. When called from an
                // encoder interface, that is the timer thread.
                _client.PostAsync(mApiURL + tQueryString, null).Result.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                CustomLogger.CreateLog(-1, LordaliaLogType.Application, "Unable to communicate to Lordalia API to set KeyCardCreated for reservation: " + pReservationID.ToString() + ".", ex);
            }
        }
        /// <summary>
        /// Runs only while the API URL or the request path is blank. LordaliaConfig.json in the
        /// parent of the base directory takes priority. Without it, the cloud URL is used, the path
        /// is taken from the old .exe.config or the Downloads folder, and a new JSON file is
        /// written so later starts read it directly.
        /// </summary>
        public static void readConfig()
        {
            string tAPIURLCloudBase = "https://api.keycard-cloud.example";
            try
            {
                if (string.IsNullOrWhiteSpace(mApiURL) || string.IsNullOrWhiteSpace(mFilename))
                {
                    string tFilePath = AppDomain.CurrentDomain.BaseDirectory;
                    // BaseDirectory normally ends with a separator, so appending ..\ names the
                    // parent folder of the service's directory.
                    tFilePath += @"..\LordaliaConfig.json";

                    if (File.Exists(tFilePath))
                    {
                        string json = File.ReadAllText(tFilePath);
                        LordaliaConfig tConfig = JsonConvert.DeserializeObject<LordaliaConfig>(json);
                        mApiURL = tConfig.LordaliaAPI;
                        mFilename = tConfig.KeyCardPath;
                        // Values from an existing JSON file are used as they are, with no fallback
                        // for blank fields.
                        return;
                    }

                    LordaliaConfig tLordaliaConfigFile = new LordaliaConfig();

                    mApiURL = tAPIURLCloudBase;
                    tLordaliaConfigFile.LordaliaAPI = mApiURL;

                    string tConfigFile = AppDomain.CurrentDomain.BaseDirectory + @"..\CutKeycard.exe.config";
                    if (File.Exists(tConfigFile))
                    {
                        // The path is the value attribute of the first add element with
                        // cutkeycard.dat appended directly, so that value must end with a
                        // separator. The old config file is then deleted.
                        mFilename = XDocument.Parse(File.ReadAllText(tConfigFile, System.Text.Encoding.UTF8)).Descendants("add").First().Attribute("value").Value + "cutkeycard.dat";
                        tLordaliaConfigFile.KeyCardPath = mFilename;
                        File.Delete(tConfigFile);
                    }
                    else
                    {
                        // With no old config, requests are expected at cutkeycard.dat in the
                        // Downloads folder of the profile the service runs under.
                        mFilename = Environment.GetEnvironmentVariable("USERPROFILE") + "\\Downloads" + "\\" + "cutkeycard.dat";
                        tLordaliaConfigFile.KeyCardPath = mFilename;
                    }

                    string tJson = JsonConvert.SerializeObject(tLordaliaConfigFile, Newtonsoft.Json.Formatting.Indented);
                    // Writing the JSON makes the next start take the early-return branch above.
                    File.WriteAllText(tFilePath, tJson);
                }
            }
            catch (Exception ex)
            {
                CustomLogger.CreateLog(-1, LordaliaLogType.Application, "Error reading config, using cloud default.", ex);
                // The exception is rethrown after logging, so the caller, normally the
                // constructor, fails.
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}

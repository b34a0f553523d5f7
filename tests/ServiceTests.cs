/*
 * Exercises CutKeycardService through its static fields and, by reflection, through its private
 * Timer_Elapsed, OnStart and OnStop methods. One test walks readConfig through its three sources
 * of settings. The others check that a tick consumes the request file, that the timer polls until
 * stopped, and that marking a reservation posts to the API.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CutKeycard.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ReadConfig_TakesTheJsonElseConvertsTheOldConfigElseUsesDownloads()
        {
            string tParent = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            string tJson = Path.Combine(tParent, "LordaliaConfig.json");
            string tOldConfig = Path.Combine(tParent, "CutKeycard.exe.config");
            // Each case depends on the one before it: the first consumes the old config and writes
            // the JSON, and the third relies on both files being gone.
            File.Delete(tJson);

            File.WriteAllText(tOldConfig, "<configuration><appSettings><add key=\"KeyCardFolder\" value=\"/tmp/cards/\" /></appSettings></configuration>");
            // mApiURL is cleared before every call so that each case starts from the same state.
            Harness.SetField("mApiURL", "");
            CutKeycardService.readConfig();
            // The file name cutkeycard.dat is appended to the KeyCardFolder value, and the old
            // config is deleted once its values and the default API address are written to the
            // JSON.
            Assert.Equal("/tmp/cards/cutkeycard.dat", Harness.GetField("mFilename"));
            Assert.False(File.Exists(tOldConfig));
            JObject tWritten = JObject.Parse(File.ReadAllText(tJson));
            Assert.Equal("https://api.keycard-cloud.example", (string)tWritten["LordaliaAPI"]);
            Assert.Equal("/tmp/cards/cutkeycard.dat", (string)tWritten["KeyCardPath"]);

            File.WriteAllText(tJson, "{ \"LordaliaAPI\": \"http://127.0.0.1:1\", \"KeyCardPath\": \"/tmp/request.dat\" }");
            Harness.SetField("mApiURL", "");
            CutKeycardService.readConfig();
            Assert.Equal("http://127.0.0.1:1", Harness.GetField("mApiURL"));
            Assert.Equal("/tmp/request.dat", Harness.GetField("mFilename"));

            File.Delete(tJson);
            // With neither file present, the path is built from USERPROFILE and Downloads joined
            // with backslashes, and that path is also saved to a new JSON.
            Environment.SetEnvironmentVariable("USERPROFILE", "/tmp/profile");
            Harness.SetField("mApiURL", "");
            CutKeycardService.readConfig();
            Assert.Equal("/tmp/profile\\Downloads\\cutkeycard.dat", Harness.GetField("mFilename"));
            Assert.Equal("/tmp/profile\\Downloads\\cutkeycard.dat", (string)JObject.Parse(File.ReadAllText(tJson))["KeyCardPath"]);
        }

        [Fact]
        public void Tick_ReadsTheRequestFileDeletesItAndCutsTheCard()
        {
            string tRequest = Path.Combine(Path.GetTempPath(), "cutkeycard-test.dat");
            Harness.SetField("mFilename", tRequest);
            Harness.SetField("mApiURL", "http://127.0.0.1:1");
            CutKeycardService tService = new CutKeycardService();
            MethodInfo tTick = typeof(CutKeycardService).GetMethod("Timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);

            // Ticks that come while a request is being cut leave the file for a later tick.
            File.WriteAllText(tRequest, "{ \"ReservationID\": 12, \"KeyCardProvider\": 9 }");
            // While mBusy is set, ticks return without touching the file.
            Harness.SetField("mBusy", true);
            tTick.Invoke(tService, new object[] { null, null });
            tTick.Invoke(tService, new object[] { null, null });
            Assert.True(File.Exists(tRequest));
            Harness.SetField("mBusy", false);

            // Provider 9 has no encoder, so the card is handed to CutKey and logged as not supported.
            string tLog = Harness.LogOf(() => tTick.Invoke(tService, new object[] { null, null }));
            // The file is deleted once it is read, and its ReservationID appears as the folio
            // number in the log.
            Assert.False(File.Exists(tRequest));
            Assert.Contains("Cutting request received.", tLog);
            Assert.Contains("Cutting card for Folio 12.", tLog);
            Assert.Contains("Key card provider 9 is not supported.", tLog);
            Assert.DoesNotContain("Cutting card completed.", tLog);

            File.WriteAllText(tRequest, "{ broken");
            // Unparsable JSON is logged as a JsonReaderException, the file is still removed, and
            // no cut is started.
            tLog = Harness.LogOf(() => tTick.Invoke(tService, new object[] { null, null }));
            Assert.False(File.Exists(tRequest));
            Assert.Contains("JsonReaderException", tLog);
            Assert.DoesNotContain("Cutting card for Folio", tLog);
        }

        [Fact]
        public void Service_PollsOnItsTimerUntilStopped()
        {
            string tRequest = Path.Combine(Path.GetTempPath(), "cutkeycard-test.dat");
            Harness.SetField("mFilename", tRequest);
            CutKeycardService tService = new CutKeycardService();
            typeof(CutKeycardService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tService, new object[] { new string[0] });
            // This card has provider 0, which CutKey skips without logging, so the test only waits
            // for the file to be consumed.
            File.WriteAllText(tRequest, "{ \"ReservationID\": 0 }");
            // Polls for up to 7 seconds (70 × 100 ms) for a timer tick to take the file.
            for (int i = 0; i < 70 && File.Exists(tRequest); i++) Thread.Sleep(100);
            Assert.False(File.Exists(tRequest));

            typeof(CutKeycardService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tService, null);
            File.WriteAllText(tRequest, "{ \"ReservationID\": 0 }");
            // Six seconds with the file untouched shows that the timer no longer fires after
            // OnStop.
            Thread.Sleep(6000);
            Assert.True(File.Exists(tRequest));
            File.Delete(tRequest);
        }

        [Fact]
        public void SetReservationKeyCardCreatedTrue_PostsVenueAndReservationToTheApi()
        {
            LoopbackPeer tApi = Harness.Api();
            CutKeycardService.SetReservationKeyCardCreatedTrue("T1", 7);
            Assert.StartsWith(Harness.MarkedRequest, tApi.Received());
        }
    }
}

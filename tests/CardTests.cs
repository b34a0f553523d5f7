using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace CutKeycard.Tests
{
    public class CardTests
    {
        static LoopbackPeer LineEncoder(string pReply)
        {
            return new LoopbackPeer(pReply + "\r\n", r => r.EndsWith("\n"));
        }

        static LoopbackPeer HotelTronixEncoder(string pReply, string pLater = null)
        {
            return new LoopbackPeer(pReply, r => r.IndexOf('\u0003') >= 0 && r.IndexOf('\u0003') < r.Length - 1, pLater);
        }

        [Fact]
        public void CutKey_SkipsInactiveCardsAndLogsTheEncodersTextOrTheError()
        {
            // Provider 0 writes nothing at all to the log.
            Assert.Equal("", Harness.LogOf(() => CutKeycard.CutKey(Harness.Card(0, 1))));

            LoopbackPeer tEncoder = LineEncoder("Invalid room number");
            string tLog = Harness.LogOf(() => CutKeycard.CutKey(Harness.Card(2, tEncoder.Port)));
            Assert.EndsWith("Application Invalid room number\n", tLog);

            tEncoder = new LoopbackPeer("", r => r.EndsWith("\n"));
            tLog = Harness.LogOf(() => CutKeycard.CutKey(Harness.Card(2, tEncoder.Port)));
            Assert.EndsWith("Application No reply from the encoder.\n", tLog);

            // Starting and then stopping a listener yields a port with nothing listening, so the
            // connect fails and the exception is logged with an empty message, hence the two
            // spaces after General.
            TcpListener tClosed = new TcpListener(IPAddress.Loopback, 0);
            tClosed.Start();
            int tClosedPort = ((IPEndPoint)tClosed.LocalEndpoint).Port;
            tClosed.Stop();
            tLog = Harness.LogOf(() => CutKeycard.CutKey(Harness.Card(2, tClosedPort)));
            Assert.Contains("General  System.Net.Sockets.SocketException", tLog);
        }

        [Theory]
        [InlineData(1, "SALTO")]
        [InlineData(2, "VING")]
        [InlineData(4, "MIWA")]
        public void LineEncoders_GetTheRequestAndTheReservationIsMarked(int pProvider, string pLockSystem)
        {
            LoopbackPeer tApi = Harness.Api();
            LoopbackPeer tEncoder = LineEncoder("0");
            string tLog = Harness.LogOf(() => CutKeycard.CutKey(Harness.Card(pProvider, tEncoder.Port)));
            // From Harness.Card, device 01, room 101 and Ann Smith are sent as they are; arrival
            // date plus ETA (2026-12-15, 14:00) becomes 202612151400, and departure plus ETD
            // becomes 202612171100.
            Assert.Equal(pLockSystem + "|01|N|101|Ann Smith|202612151400|202612171100\r\n", tEncoder.Received());
            Assert.StartsWith(Harness.MarkedRequest, tApi.Received());
            Assert.Contains("Cutting card completed.", tLog);
        }

        [Fact]
        public void HotelTronix_SendsTheFrameWithItsCheckByteAndMarksTheReservation()
        {
            LoopbackPeer tApi = Harness.Api();
            LoopbackPeer tEncoder = HotelTronixEncoder("\u0002" + "01030\u0003" + "1");
            string tLog = Harness.LogOf(() => CutKeycard.CutKey(Harness.Card(5, tEncoder.Port)));
            Assert.Equal("\u0002" + "0103I|R101|NSmith|D202612151400|O202612171100\u0003" + "#", tEncoder.Received());
            Assert.StartsWith(Harness.MarkedRequest, tApi.Received());
            Assert.Contains("Successfully Completed!", tLog);

            // "ACK" in a name is sent as it is, and a reply that comes as an ACK, then the frame,
            // is read whole.
            Infrastructure.Common.Structs.KeyCardInfo tCard = Harness.Card(5, 0);
            tCard.ContactLastName = "MACKENZIE";
            tApi = Harness.Api();
            // The 200 ms gap makes the ACK and the frame likely to arrive in separate reads.
            tEncoder = HotelTronixEncoder("\u0006", "\u0002" + "01030\u0003" + "1");
            tCard.KeyCardPortNumber = tEncoder.Port;
            tLog = Harness.LogOf(() => CutKeycard.CutKey(tCard));
            Assert.Equal("\u0002" + "0103I|R101|NMACKENZIE|D202612151400|O202612171100\u0003" + "1", tEncoder.Received());
            Assert.StartsWith(Harness.MarkedRequest, tApi.Received());
            Assert.Contains("Successfully Completed!", tLog);
        }

        [Fact]
        public void HotelTronix_TurnsTheEncodersCodeIntoItsTextAndSilenceIntoAFailure()
        {
            // The code in the reply frame is logged as its text, not as the raw code.
            LoopbackPeer tEncoder = HotelTronixEncoder("\u0002" + "01036\u0003" + "7");
            string tLog = Harness.LogOf(() => CutKeycard.CutKey(Harness.Card(5, tEncoder.Port)));
            Assert.EndsWith("Application Invalid room number\n", tLog);

            tEncoder = HotelTronixEncoder("");
            tLog = Harness.LogOf(() => CutKeycard.CutKey(Harness.Card(5, tEncoder.Port)));
            Assert.EndsWith("Application No reply from the encoder.\n", tLog);
        }

        [Fact]
        public void ReCut_IsRefusedWithoutAllowDuplicateKeyCards()
        {
            Infrastructure.Common.Structs.KeyCardInfo tCard = Harness.Card(2, 1);
            tCard.KeyCardCreated = true;
            // AllowDuplicateKeyCards keeps its default of false here.
            Assert.Contains("Re-cut of key cards not permitted.", Harness.LogOf(() => CutKeycard.CutKey(tCard)));
        }

        [Fact]
        public void Adel_NeedsTheSoftwareIDThenCutsWithTheLibraryAndMarksTheReservation()
        {
            // Provider 3 depends on the VingCardID value under LOT1, and without it the cut stops
            // with the unsupported-version message.
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\Lordalia\\LOT1").DeleteValue("VingCardID", false);
            string tLog = Harness.LogOf(() => CutKeycard.CutKey(Harness.Card(3, 1)));
            Assert.Contains("This version of the lock software is not supported !", tLog);

            Registry.LocalMachine.CreateSubKey("SOFTWARE\\Lordalia\\LOT1").SetValue("VingCardID", "9");
            LoopbackPeer tApi = Harness.Api();
            // No encoder peer is started for provider 3, yet the reservation is marked once
            // VingCardID is set.
            tLog = Harness.LogOf(() => CutKeycard.CutKey(Harness.Card(3, 1)));
            Assert.StartsWith(Harness.MarkedRequest, tApi.Received());
            Assert.Contains("Cutting card completed.", tLog);

            Infrastructure.Common.Structs.KeyCardInfo tCard = Harness.Card(3, 1);
            // An arrival date that cannot be parsed is logged as an Application entry, and the cut
            // is not completed.
            tCard.ArrivalDate = "15/31/2026";
            tLog = Harness.LogOf(() => CutKeycard.CutKey(tCard));
            Assert.Contains("Application String was not recognized as a valid DateTime.", tLog);
            Assert.DoesNotContain("Cutting card completed.", tLog);
        }
    }
}

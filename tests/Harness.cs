/*
 * Test scaffolding: a one-shot loopback TCP peer that records what the code under test sends,
 * reflection helpers for the service's private static fields, a log capture helper and a fixed
 * sample card. Tests run one at a time because they share those static fields, the log file and
 * fixed file paths.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Infrastructure.Common.Structs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CutKeycard.Tests
{
    /// <summary>
    /// A peer on 127.0.0.1 that takes one connection, reads until the request is complete,
    /// answers with the reply (and, 200 ms later, with pLater when given) and keeps what it read,
    /// one char per byte.
    /// </summary>
    sealed class LoopbackPeer
    {
        /// <summary>
        /// ISO-8859-1 maps every byte to exactly one char and back, so control bytes and check
        /// bytes survive the round trip unchanged.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        readonly Task<string> mReceived;
        public readonly int Port;

        public LoopbackPeer(string pReply, Func<string, bool> pComplete, string pLater = null)
        {
            // Port 0 lets the system pick a free port, which is published in Port before the
            // accept task starts.
            TcpListener tListener = new TcpListener(IPAddress.Loopback, 0);
            tListener.Start();
            Port = ((IPEndPoint)tListener.LocalEndpoint).Port;
            mReceived = Task.Run(() =>
            {
                using (TcpClient tClient = tListener.AcceptTcpClient())
                {
                    // Only one connection is ever served; the listener stops as soon as it is
                    // accepted.
                    tListener.Stop();
                    NetworkStream tStream = tClient.GetStream();
                    string tReceived = "";
                    byte[] tBuffer = new byte[1024];
                    // The count starts at 1 so the loop runs at least once; a Read of 0 means the
                    // other side closed, and that ends reading even if the request is incomplete.
                    int tCount = 1;
                    while (!pComplete(tReceived) && tCount > 0)
                    {
                        tCount = tStream.Read(tBuffer, 0, tBuffer.Length);
                        tReceived += Latin1.GetString(tBuffer, 0, tCount);
                    }
                    byte[] tReply = Latin1.GetBytes(pReply);
                    tStream.Write(tReply, 0, tReply.Length);
                    if (pLater != null)
                    {
                        Thread.Sleep(200);
                        tReply = Latin1.GetBytes(pLater);
                        tStream.Write(tReply, 0, tReply.Length);
                    }
                    return tReceived;
                }
            });
        }

        public string Received()
        {
            // Waits at most 20 seconds for the peer to finish, so the test fails instead of
            // hanging.
            Assert.True(mReceived.Wait(20000), "nothing reached the peer");
            return mReceived.Result;
        }
    }

    static class Harness
    {
        public const string MarkedRequest = "POST /apiInterfaces/SetReservationKeyCardCreatedTrue?pVenueID=T1&pReservationID=7 HTTP/1.1\r\n";

        /// <summary>
        /// A Lordalia API peer that the service is pointed at.
        /// </summary>
        public static LoopbackPeer Api()
        {
            // The request is complete at the blank line after the headers; the reply has no body
            // and closes the connection.
            LoopbackPeer tApi = new LoopbackPeer("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", r => r.Contains("\r\n\r\n"));
            SetField("mApiURL", "http://127.0.0.1:" + tApi.Port);
            return tApi;
        }

        public static void SetField(string pName, object pValue)
        {
            // Only non-public static fields are reached, and a wrong name makes GetField return
            // null so that this line throws.
            typeof(CutKeycardService).GetField(pName, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, pValue);
        }

        public static string GetField(string pName)
        {
            return (string)typeof(CutKeycardService).GetField(pName, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// What the service logs while the action runs.
        /// </summary>
        public static string LogOf(Action pAction)
        {
            string tPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CutKeycard.log");
            // The log's length before the action marks where new text starts; for example, a
            // 500-char log yields everything from char 500 on.
            int tBefore = File.Exists(tPath) ? File.ReadAllText(tPath).Length : 0;
            pAction();
            return File.Exists(tPath) ? File.ReadAllText(tPath).Substring(tBefore) : "";
        }

        public static KeyCardInfo Card(int pProvider, int pPort)
        {
            // ReservationID 7 and VenueID T1 match the query in MarkedRequest.
            return new KeyCardInfo
            {
                ReservationID = 7, VenueID = "T1", KeyCardProvider = pProvider,
                KeyCardHostName = "127.0.0.1", KeyCardPortNumber = pPort, KeyCardDeviceID = "01",
                ProductName = "101", ContactID = 5, ContactFirstName = "Ann", ContactLastName = "Smith",
                ArrivalDate = "2026-12-15", DepartureDate = "2026-12-17", ETA = "14:00", ETD = "11:00",
                UserLastName = "Desk", KeyCardUserType = "msr206", KeyCardUserGroup = "ds9097u"
            };
        }
    }
}

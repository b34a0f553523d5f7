using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Infrastructure.Common.Structs;

namespace CutKeycard
{
    /// <summary>
    /// A TCP client for the Ving encoder. Salto and Miwa send the same one-line request with
    /// their own lock system name. CheckInGuest returns "" on success and when there is nothing
    /// to do, and the encoder's message, or "No reply from the encoder.", otherwise.
    /// </summary>
    public class SolberexVingCardInterface
    {
        public static bool KeyCardActive(KeyCardInfo pKeyCardData)
        {
            return pKeyCardData.KeyCardProvider > 0;
        }

        public static string CheckInGuest(KeyCardInfo pKeyCardData)
        {
            return CheckInGuest(pKeyCardData, "VING");
        }

        /// <summary>
        /// Sends "SYSTEM|encoder|N or C|room|guest|from|to" and reads one reply line. "0" means
        /// the card was cut. Connect and read errors are not caught here. They reach the catch in
        /// CutKey.
        /// </summary>
        internal static string CheckInGuest(KeyCardInfo pKeyCardData, string pLockSystem)
        {
            if (pKeyCardData.ReservationID <= 0) return ""; // Nothing to do.
            if (!KeyCardActive(pKeyCardData)) return ""; //Nothing to do.
            if (!pKeyCardData.AllowDuplicateKeyCards && pKeyCardData.KeyCardCreated)
            {
                return "Re-cut of key cards not permitted.";
            }

            string tRequest = string.Join("|",
                pLockSystem,
                pKeyCardData.KeyCardDeviceID,
                pKeyCardData.KeyCardCreated ? "C" : "N",
                pKeyCardData.ProductName,
                pKeyCardData.ContactFirstName + " " + pKeyCardData.ContactLastName,
                DateTime.Parse(pKeyCardData.ArrivalDate).ToString("yyyyMMdd") + pKeyCardData.ETA.Replace(":", string.Empty),
                DateTime.Parse(pKeyCardData.DepartureDate).ToString("yyyyMMdd") + pKeyCardData.ETD.Replace(":", string.Empty));

            using (TcpClient tClient = new TcpClient(pKeyCardData.KeyCardHostName, pKeyCardData.KeyCardPortNumber))
            {
                tClient.ReceiveTimeout = 15 * 1000;
                NetworkStream tStream = tClient.GetStream();
                byte[] tBytes = Encoding.ASCII.GetBytes(tRequest + "\r\n");
                tStream.Write(tBytes, 0, tBytes.Length);

                string tResponse = new StreamReader(tStream, Encoding.ASCII).ReadLine();
                if (tResponse == "0")
                {
                    CutKeycardService.SetReservationKeyCardCreatedTrue(pKeyCardData.VenueID, pKeyCardData.ReservationID);
                    return "";
                }
                // A connection closed without a reply gives null: no card is known to be cut.
                return tResponse ?? "No reply from the encoder.";
            }
        }
    }
}

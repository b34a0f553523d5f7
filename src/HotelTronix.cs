/*
 * Writes a guest key through an encoder reached over TCP, using a framed text protocol.
 * CheckInGuest checks that a cut is allowed, finds a terminal ID, and opens a socket to the
 * request's host and port. sendData builds the pipe-separated payload, and convertDataToBytes
 * frames it with STX, ETX and a trailing XOR check byte. The reply is polled in pieces, GetString
 * turns its control bytes into marker words, and its first field is mapped to a message. A status
 * of 0 marks the reservation's card as created through CutKeycardService.
 */
using System;
using System.Collections.Generic;
using Logging;
using System.Net.Sockets;
using Infrastructure.Common.Structs;
using Infrastructure.Common.Enums;
using System.Diagnostics;

namespace CutKeycard
{
    public class HotelTronix
    {
        public static string CheckInGuest(KeyCardInfo pKeyCardData)
        {
            // Returns an empty string for a non-positive ID or an inactive card, which the caller
            // logs as completed.
            if (pKeyCardData.ReservationID <= 0) return ""; // Nothing to do.
            if (!SolberexVingCardInterface.KeyCardActive(pKeyCardData)) return ""; //Nothing to do.
            // Re-cutting is refused only when duplicates are disallowed and a card was already
            // created. With duplicates allowed, sendData sends G instead of I.
            if (!pKeyCardData.AllowDuplicateKeyCards && pKeyCardData.KeyCardCreated)
            {
                return "Re-cut of key cards not permitted.";
            }

            string tTerminalID = getHotelTronixCardID(pKeyCardData);
            if (string.IsNullOrEmpty(tTerminalID))
            {
                return "";
            }

            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Connect failures are not caught in this method and reach the handler in
                // CutKeycard.CutKey. Send errors are caught and logged in sendSocketData.
                s.Connect(pKeyCardData.KeyCardHostName, pKeyCardData.KeyCardPortNumber);

                //Build the communication string...
                sendData(s, pKeyCardData, tTerminalID);

                //Listen for a response
                string tResponseData = string.Empty;
                Stopwatch sw = new Stopwatch();
                sw.Start();
                // Polls the socket with no delay until the reply holds ETX or 15 s pass. A reply
                // can arrive over several reads, so each read is appended.
                while (!tResponseData.Contains("ETX"))
                {
                    tResponseData += getSocketData(s, 1024);
                    // The timeout is checked only after a read, so a reply with no ETX ends the
                    // loop after about 15 s with whatever text was gathered.
                    if (sw.ElapsedMilliseconds >= 15 * 1000)
                    {
                        break;
                    }
                }
                sw.Stop();
                
                if (!string.IsNullOrEmpty(tResponseData))
                {
                    //Trim the BCC byte off the end since it will cause a problem.
                    tResponseData = tResponseData.Substring(0, tResponseData.IndexOf("ETX"));
                    // A response with no ETX makes the Substring above throw.
                    // An ACK before the frame is dropped with the markers.
                    tResponseData = tResponseData.Replace("ACK", "").Replace("STX", "").Replace("ETX", "");
                    // The first four characters left after the markers are removed are dropped, so
                    // the status field must start at index 4. A shorter reply makes this throw.
                    tResponseData = tResponseData.Substring(4);

                    // Only the first pipe-separated field is read, as the status code; for "0|x"
                    // it is "0".
                    string[] tResponseParts = tResponseData.Split('|');

                    if (tResponseParts != null && tResponseParts.Length > 0)
                    {
                        switch (tResponseParts[0])
                        {
                            case "0":
                                {
                                    // The API is called only on the first successful cut, so a
                                    // permitted re-cut does not post again.
                                    if (!pKeyCardData.KeyCardCreated)
                                    {
                                        CutKeycardService.SetReservationKeyCardCreatedTrue(pKeyCardData.VenueID, pKeyCardData.ReservationID);
                                    }
                                    return "Successfully Completed!";
                                }
                            case "1":
                                return "Unconfirmed error";
                            case "2":
                                return "Wrong (invalid) destination address";
                            case "3":
                                return "Invalid command code";
                            case "4":
                                return "Room is occupied";
                            case "5":
                                return "Wrong COMM or Encoder is busy";
                            case "6":
                                return "Invalid room number";
                            case "7":
                                return "Key code already exits";
                            case "8":
                                return "Encoder waiting overtime";
                            case "10":
                                return "Invalid time";
                            case "11":
                                return "Client end not connected";
                            case "12":
                                return "Wrong communication from the client end";
                            // Any code not listed, including 9, gives Unknown error.
                            default:
                                return "Unknown error";
                        }
                    }
                }
            }
            // No reply came within 15 s, so no card is known to be cut.
            return "No reply from the encoder.";
        }

        /// <summary>
        /// Looks up HotelTronixCardID under HKLM\SOFTWARE\Lordalia\LO{VenueID}, creating the key
        /// when it is missing. With no value there, it uses KeyCardDeviceID, then "00".
        /// </summary>
        private static string getHotelTronixCardID(KeyCardInfo pKeyCardData)
        {
            string tReturnValue = string.Empty;

            // Opening the key for writing, or creating it when absent, needs write access to HKLM.
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Lordalia\\LO" + pKeyCardData.VenueID, true);
            if (rk == null)
            {
                rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Lordalia\\LO" + pKeyCardData.VenueID);
            }

            if (rk != null)
            {
                object ob = rk.GetValue("HotelTronixCardID");

                if (ob != null)
                {
                    tReturnValue = ob.ToString();
                }
                rk.Close();
            }
            if (string.IsNullOrEmpty(tReturnValue) && !string.IsNullOrEmpty(pKeyCardData.KeyCardDeviceID))
            {
                tReturnValue = pKeyCardData.KeyCardDeviceID;
            }
            if (string.IsNullOrEmpty(tReturnValue))
            {
                tReturnValue = "00";
            }
            return tReturnValue;
        }

        private static void sendData(Socket pSocket, KeyCardInfo pKeyCardData, string pTerminalID)
        {
            List<string> tPayLoadData = new List<string>();
            // The terminal ID and command code 03 form one field, so for ID 00 the field starts
            // 0003.
            tPayLoadData.Add(pTerminalID + "03"); //write key == 03.
            if (pKeyCardData.KeyCardCreated)
            {
                tPayLoadData.Add("G");
            }
            else
            {
                tPayLoadData.Add("I");
            }

            tPayLoadData.Add("R" + pKeyCardData.ProductName);

            // Only ContactLastName is sent as the guest name, cut to its first 30 characters.
            string tGuestName = pKeyCardData.ContactLastName;
            if (tGuestName.Length > 30)
            {
                tGuestName = tGuestName.Substring(0, 30);
            }
            tPayLoadData.Add("N" + tGuestName);

            // Each time field is the date as yyyyMMdd followed by the time with colons removed, so
            // an ETA of 14:00 adds 1400. A date string DateTime.Parse cannot read throws out of
            // CheckInGuest.
            tPayLoadData.Add("D" + DateTime.Parse(pKeyCardData.ArrivalDate).ToString("yyyyMMdd") + pKeyCardData.ETA.Replace(":", string.Empty));
            tPayLoadData.Add("O" + DateTime.Parse(pKeyCardData.DepartureDate).ToString("yyyyMMdd") + pKeyCardData.ETD.Replace(":", string.Empty));


            //Build the paylaod data to send.
            string tPayLoad = string.Empty;
            for (int i = 0; i < tPayLoadData.Count; i++)
            {
                if (tPayLoadData[i].Length > 0)
                {
                    // No pipe is added before index 1, so the first two fields run together. ID
                    // 00, a new card, product 101 and name Smith give 0003I|R101|NSmith|D...|O...
                    if (i>1)
                    {
                        tPayLoad += "|";
                    }
                    tPayLoad += tPayLoadData[i];
                }
            }

            // convertDataToBytes turns the <STX> and <ETX> marker words into control bytes.
            tPayLoad = "<STX>"+ tPayLoad.Trim() +"<ETX>";
            sendSocketData(pSocket, tPayLoad);
        }

        private static void sendSocketData(Socket pSocket, string pData)
        {
            string tConverted = string.Empty;
            try
            {
                byte[] tBytes = convertDataToBytes(pData);

                pSocket.Send(tBytes);

                //Logging..
                for (int i = 0; i < tBytes.Length; i++)
                {
                    // The log shows each byte as decimal digits with no separator, so 0x02 0x41
                    // appears as 265. If conversion or Send throws, this digit text stays empty.
                    tConverted += tBytes[i].ToString();
                }
            }
            catch (Exception ex)
            {
                CustomLogger.CreateLog(-1, LordaliaLogType.General, "", ex);
            }
            CustomLogger.CreateLog(-1, LordaliaLogType.General, "RequestData: " + pData + " - " + tConverted);
        }

        private static byte GetBCC(byte[] bytes)
        {
            byte tReturnValue = 0x00;
            // Returns the XOR of every byte except the first; null, empty or single-byte input
            // gives 0.
            if (bytes != null && bytes.Length > 0)
            {
                for (int i = 1; i < bytes.Length; i++)
                {
                    tReturnValue = (byte)(tReturnValue ^ bytes[i]);
                }
            }
            return tReturnValue;
        }

        private static byte[] GetBytes(string str)
        {
            // Copies the raw UTF-16 code units, two bytes per character in the machine's byte
            // order, not ASCII bytes.
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Reads at most pLength bytes in one Receive call and keeps only the bytes received.
        /// </summary>
        private static string getSocketData(Socket pSocket, int pLength)
        {
            string tReturnValue = string.Empty;
            try
            {
                // Receive is called only when bytes are waiting, so this never blocks and returns
                // "" when nothing has arrived.
                if (pSocket.Available > 0)
                {
                    Byte[] receiveBytes = new byte[pLength];
                    Array.Resize(ref receiveBytes, pSocket.Receive(receiveBytes));
                    tReturnValue = GetString(receiveBytes);

                    CustomLogger.CreateLog(-1, LordaliaLogType.General, "ResponseData: " + tReturnValue);
                }
            }
            catch (Exception ex)
            {
                // A receive error is logged and returns "", and the caller keeps polling until its
                // timeout.
                CustomLogger.CreateLog(-1, LordaliaLogType.General, "", ex);
            }
            return tReturnValue;
        }

        private static string GetString(byte[] bytes)
        {
            string tReturnValue = string.Empty;
            for (int i = 0; i < bytes.Length; i++)
            {
                // STX, ETX, ACK and NAK bytes become those words, so callers search for the words,
                // not the bytes.
                if (bytes[i] == 0x02)
                {
                    tReturnValue += "STX";
                } else if (bytes[i] == 0x03)
                {
                    tReturnValue += "ETX";
                } else if (bytes[i] == 0x06)
                {
                    tReturnValue += "ACK";
                } else if (bytes[i] == 0x15)
                {
                    tReturnValue += "NAK";
                } else
                {
                    byte[] tByte = new byte[] { bytes[i] };
                    // Other bytes are decoded as ASCII one at a time, so bytes above 0x7F become
                    // ?.
                    tReturnValue += System.Text.Encoding.ASCII.GetString(tByte);
                }
            }
            return tReturnValue;
        }
        private static byte createByte(int pUpperBits, int pLowerBits, string pLowerBits2 = "")
        {
            byte tLowerBits;
            // A positive pLowerBits is used as is. Zero or less takes the first byte of
            // pLowerBits2's raw UTF-16 memory, or 0x00 when pLowerBits2 is empty.
            if (pLowerBits > 0)
            {
                tLowerBits = (byte)pLowerBits;
            }
            else
            {
                byte[] tAscii = GetBytes(pLowerBits2);
                if (tAscii != null && tAscii.Length > 0)
                {
                    tLowerBits = tAscii[0];
                }
                else
                {
                    tLowerBits = 0x00;
                }
            }

            byte tReturnValue = tLowerBits;
            // The upper value is shifted into the high nibble and OR-ed in, so createByte(1, 2)
            // gives 0x12 and createByte(0, 3) gives 0x03.
            tReturnValue |= (byte)(pUpperBits << 4);

            return tReturnValue;
        }
        /// <summary>
        /// Frames a marker string. "&lt;STX&gt;A&lt;ETX&gt;" becomes 02 41 03 42, where the last
        /// byte is the XOR of everything after the first byte. With an &lt;ACK&gt; marker, the leading
        /// 0x00 is the byte skipped, so 0x06 and 0x02 enter the check byte.
        /// </summary>
        private static byte[] convertDataToBytes(string pData)
        {
            if(string.IsNullOrEmpty(pData)) return new byte[] { };

            List<byte> tStartBytes, tEndBytes;
            tStartBytes = new List<byte>();
            tEndBytes = new List<byte>();
            // The ACK marker puts 0x00 and then 0x06 in front of any STX byte.
            if (pData.Contains("<ACK>"))
            {
                pData = pData.Replace("<ACK>", string.Empty);
                tStartBytes.Add(0x00);
                tStartBytes.Add(0x06);
            }
            if (pData.Contains("STX"))
            {
                pData = pData.Replace("<STX>", string.Empty);
                tStartBytes.Add(createByte(0, 2));
            }
            if (pData.Contains("ETX"))
            {
                // Everything from <ETX> on is cut off before the ETX byte is appended.
                pData = pData.Substring(0, pData.IndexOf("<ETX>"));
                tEndBytes.Add(createByte(0, 3));
            }
            tStartBytes.AddRange(System.Text.Encoding.ASCII.GetBytes(pData));
            tStartBytes.AddRange(tEndBytes);
            // The check byte is computed over the start bytes, the ASCII payload and ETX, and is
            // appended last.
            tStartBytes.Add(GetBCC(tStartBytes.ToArray()));

            return tStartBytes.ToArray();
        }
    }
}

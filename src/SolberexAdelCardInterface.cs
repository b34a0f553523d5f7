/*
 * Cuts a key card through a native lock library loaded from AdelDll\MainDll.dll. CheckInGuest
 * checks the reservation, the active flag and the re-cut rule. It then calls Init with settings
 * mapped from the request and the registry, writes the card with NewKey, and calls endsession once
 * Init has returned. getFailReason turns library result codes into text, and a successful NewKey
 * marks the card as created through CutKeycardService.
 */
using System;
using System.Runtime.InteropServices;

namespace CutKeycard
{
    public class SolberexAdelCardInterface
    {
        /// <summary>
        /// getTMPublisherID matches member names against the KeyCardUserGroup text, so spelling and
        /// case must match exactly.
        /// </summary>
        public enum TMPublisher { ds9097e = 1, ds9097u = 5 }
        public enum Software
        {
            Lock3200 = 1,
            lock3200k = 2,
            lock4200 = 3,
            lock4200d = 4,
            lock5200 = 5,
            Lock6200 = 6,
            lock7200 = 7,
            lock7200d = 8,
            lock9200 = 9,
            lock9200t = 10
        }
        /// <summary>
        /// getPublisherID matches member names against KeyCardUserType. manualdistributionMachine
        /// is 0, the same value an unmatched name yields.
        /// </summary>
        public enum Publisher { manualdistributionMachine = 0, AutomaticPublishingmachine = 1, msr206 = 2 }

        /// <summary>
        /// Each import binds by name with the stdcall convention to the DLL at the relative path
        /// AdelDll\MainDll.dll. A DLL that cannot be loaded throws at the first call.
        /// </summary>
        [DllImport(@"AdelDll\MainDll.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int Init(int software,  // Chose Adel type
                                char[] server,    // 服务器
                                char[] username,  // UserName
                                int port,   //数据库端口
                                int encoders,// 锁系统ID      
                                int tmencoder
                                );
        [DllImport(@"AdelDll\MainDll.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int endsession();

        [DllImport(@"AdelDll\MainDll.dll", CallingConvention = CallingConvention.StdCall)]//写新卡
        static extern int NewKey(char[] room,   //房门号
                                char[] gate,// 开门标志  可以通过ReadRoom 得到
                                char[] stime,   //开始时间
                                char[] guestname,   //客人姓名
                                char[] guestid,  //客人标志
                                int overflag,
                                out Int64 cardno,
                                char[] Track1,
                                char[] Track2,
                                int breakfast
                        );
        [DllImport(@"AdelDll\MainDll.dll", CallingConvention = CallingConvention.StdCall)]//写卡功能
        static extern int Dupkey(char[] room,   //房间编号
                           char[] gate, // 房门标志
                           char[] stime,   //开始时间
                           char[] guestname,   //客人姓名
                           char[] guestid,   //登记方法
                           int overflag,
                           out Int64 cardno,
                           char[] Track1,
                           char[] TRACK2);

        /// <summary>
        /// Returns "" when the reservation ID is not positive or the card is inactive. Also returns
        /// "" after a successful NewKey. An exception is logged and its message returned. A
        /// non-zero library code becomes its text plus " !".
        /// </summary>
        public static string CheckInGuest(Infrastructure.Common.Structs.KeyCardInfo pKeyCardData)
        {
            // Stays empty on success, so an empty result means either the card was written or the
            // reservation was skipped.
            string tReturnValue = "";
            try
            {
                // A non-positive ID or an inactive card returns "" without touching the library.
                if (pKeyCardData.ReservationID > 0)
                {
                    if (SolberexVingCardInterface.KeyCardActive(pKeyCardData))
                    {
                        // A cut proceeds when duplicates are allowed or no card has been created
                        // yet; otherwise the re-cut message is returned.
                        if (pKeyCardData.AllowDuplicateKeyCards || !pKeyCardData.KeyCardCreated)
                        {
                            long tUID = 0;

                            int tResult = -1;
                            // The registry VingCardID goes to the software argument, the host name
                            // to server and UserLastName to username. The mapped user type and
                            // group go to the two encoder arguments, and an unmatched type or
                            // group passes 0.
                            tResult = Init(getVingCardID(pKeyCardData),
                                            pKeyCardData.KeyCardHostName.ToCharArray(),
                                            pKeyCardData.UserLastName.ToCharArray(),
                                            pKeyCardData.KeyCardPortNumber,
                                            getPublisherID(pKeyCardData.KeyCardUserType),
                                            getTMPublisherID(pKeyCardData.KeyCardUserGroup));

                            // The try begins after Init, so an exception thrown by Init itself
                            // skips endsession and goes to the outer catch.
                            try
                            {
                                if (tResult == 0)
                                {
                                    // Builds one string from the arrival date as yyyyMMdd, the ETA
                                    // without colons, the departure date and the ETD. An ETA of
                                    // 14:00 contributes 1400.
                                    char[] tDateTimeString = (DateTime.Parse(pKeyCardData.ArrivalDate).ToString("yyyyMMdd") + pKeyCardData.ETA.Replace(":", "") + DateTime.Parse(pKeyCardData.DepartureDate).ToString("yyyyMMdd") + pKeyCardData.ETD.Replace(":", "")).ToCharArray();
                                    char[] tProductString = pKeyCardData.ProductName.ToCharArray();
                                    // The room argument is the product name and the gate argument
                                    // is the fixed text 010203.
                                    char[] tAccessString = "010203".ToCharArray();
                                    char[] tGuestName = (pKeyCardData.ContactFirstName + " " + pKeyCardData.ContactLastName).ToCharArray();
                                    char[] tGuestID = pKeyCardData.ContactID.ToString().ToCharArray();
                                    char[] tTrackOne = "".ToCharArray();
                                    char[] tTrackTwo = "".ToCharArray();

                                    // NewKey is called with overflag 1, breakfast 0 and empty
                                    // track data, and the card number comes back in tUID.
                                    tResult = NewKey(tProductString, tAccessString, tDateTimeString, tGuestName, tGuestID, 1, out tUID, tTrackOne, tTrackTwo, 0);
                                    if (tResult == 0)
                                    {
                                        // Posted after every successful NewKey, even when a card
                                        // was created before and duplicates are allowed.
                                        CutKeycardService.SetReservationKeyCardCreatedTrue(pKeyCardData.VenueID, pKeyCardData.ReservationID);
                                    }
                                    else
                                    {
                                        // For code 3 this returns "No card !". A code with no text
                                        // returns " !", which the caller still logs as a message
                                        // rather than as completed.
                                        tReturnValue = getFailReason(tResult) + " !";
                                    }
                                }
                                else
                                {
                                    tReturnValue = getFailReason(tResult) + " !";
                                }
                            }
                            finally
                            {
                                // Runs after both successful and failed Init calls, so every Init
                                // attempt that returns normally is followed by endsession, also
                                // when building the card data throws.
                                endsession();
                            }
                        }
                        else
                        {
                            tReturnValue = "Re-cut of key cards not permitted.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.CustomLogger.CreateLog(-1, Infrastructure.Common.Enums.LordaliaLogType.General, "", ex);
                // Only the message reaches the caller; the full exception is in the General log.
                tReturnValue = ex.Message;
            }
            return tReturnValue;
        }

        /// <summary>
        /// Uses an exact, case-sensitive match on the enum name. ds9097u gives 5, and anything
        /// else, including null, gives 0.
        /// </summary>
        private static int getTMPublisherID(string pKeyCardUserGroup)
        {
            if (pKeyCardUserGroup == TMPublisher.ds9097e.ToString())
            {
                return (int)TMPublisher.ds9097e;
            }
            else if (pKeyCardUserGroup == TMPublisher.ds9097u.ToString())
            {
                return (int)TMPublisher.ds9097u;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Matches the same way as getTMPublisherID. AutomaticPublishingmachine gives 1 and msr206
        /// gives 2, while manualdistributionMachine and any unmatched text both give 0.
        /// </summary>
        private static int getPublisherID(string pKeyCardUserType)
        {
            if (pKeyCardUserType == Publisher.AutomaticPublishingmachine.ToString())
            {
                return (int)Publisher.AutomaticPublishingmachine;
            }
            else if (pKeyCardUserType == Publisher.manualdistributionMachine.ToString())
            {
                return (int)Publisher.manualdistributionMachine;
            }
            else if (pKeyCardUserType == Publisher.msr206.ToString())
            {
                return (int)Publisher.msr206;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Maps library codes 1 to 32 to messages. Callers pass only non-zero codes, and any code
        /// outside 1 to 32 gives an empty string.
        /// </summary>
        private static string getFailReason(int pData)
        {
            switch (pData)
            {
                case 1:
                    return "read-write error/Data Errors";
                case 2:
                    return "Card is corrupted";
                case 3:
                    return "No card";
                case 4:
                    return "Serial Port Error";
                case 5:
                    return "Card is replaced";
                case 6:
                    return "not new card";
                case 7:
                    return "Card is new card";
                case 8:
                    return "non-this system card";
                case 9:
                    return "not guest card";
                case 10:
                    return "not a membership card";
                case 11:
                    return "Password Error";
                case 12:
                    return "no opening records";
                case 13:
                    return "Incorrect card type";
                case 14:
                    return "ParametersNumber of Errors";
                case 15:
                    return "User Cancel action (press <ESC> key)";
                case 16:
                    return "Wait Timeout";
                case 17:
                    return "Card Error";
                case 18:
                    return "card is a blank card or card error";
                case 19:
                    return "reserved (forward compatible)";
                case 20:
                    return "Not calling init function";
                case 21:
                    return "This version of the lock software is not supported";
                case 22:
                    return "Connection (lock system database) error";
                case 23:
                    return "door lock system parameter does not exist";
                case 24:
                    return "Initialization Failure";
                case 25:
                    return "guests live/designate guest does not exist";
                case 26:
                    return "Guest room full";
                case 27:
                    return "no record of this card";
                case 28:
                    return "No call to Setport function";
                case 29:
                    return "Invalid room number";
                case 30:
                    return "Wrong time range";
                case 31:
                    return "card number already exists, cannot be registered (LOCK9200)";
                case 32:
                    return "Call 33 not supported-Invalid authorization code, error or expiration of authorization code";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Reads VingCardID from HKLM\SOFTWARE\Lordalia\LO{VenueID}, and creates the key when it is
        /// missing, which needs write access to HKLM. A missing or non-numeric value gives 0.
        /// </summary>
        private static int getVingCardID(Infrastructure.Common.Structs.KeyCardInfo pKeyCardData)
        {
            int tReturnValue = 0;

            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Lordalia\\LO" + pKeyCardData.VenueID, true);
            if (rk == null)
            {
                rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Lordalia\\LO" + pKeyCardData.VenueID);
            }

            if (rk != null)
            {
                object ob = rk.GetValue("VingCardID");

                if (ob != null)
                {
                    // TryParse leaves 0 when the value is not a number, and Init then receives 0
                    // as the software argument.
                    int.TryParse(ob.ToString(), out tReturnValue);
                }
                rk.Close();
            }
            return tReturnValue;
        }
    }
}

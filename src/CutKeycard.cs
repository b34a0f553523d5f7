/*
 * Dispatches one key-card request to the encoder interface chosen by the request's provider value,
 * then logs the outcome. The provider methods return an empty string for success and text
 * otherwise, and that text is what gets logged. Any exception is caught and logged here instead of
 * reaching the caller.
 */
using Infrastructure.Common.Enums;

namespace CutKeycard
{
    internal static class CutKeycard
    {
        public static void CutKey(Infrastructure.Common.Structs.KeyCardInfo keyCardData)
        {
            try
            {
                // An inactive card returns before anything is logged, so no "Cutting card" line
                // appears for it.
                if (!SolberexVingCardInterface.KeyCardActive(keyCardData)) return;

                Logging.CustomLogger.CreateLog(-1, LordaliaLogType.Application, "Cutting card for Folio " + keyCardData.ReservationID + ".");

                string tResult = "";

                // A provider value with no case is logged as not supported, not as completed.
                switch ((Infrastructure.Common.Enums.KeyCardProvider)keyCardData.KeyCardProvider)
                {
                    case Infrastructure.Common.Enums.KeyCardProvider.Salto:
                        tResult = SolberexSaltoCardInterface.CheckInGuest(keyCardData);
                        break;

                    case Infrastructure.Common.Enums.KeyCardProvider.Ving:
                        tResult = SolberexVingCardInterface.CheckInGuest(keyCardData);
                        break;

                    case Infrastructure.Common.Enums.KeyCardProvider.Adel:
                        tResult = SolberexAdelCardInterface.CheckInGuest(keyCardData);
                        break;

                    case Infrastructure.Common.Enums.KeyCardProvider.Miwa:
                            tResult = Miwa.CheckInGuest(keyCardData);
                            break;
                    case  KeyCardProvider.HotelTronix:
                        tResult = HotelTronix.CheckInGuest(keyCardData);
                        break;
                    default:
                        tResult = "Key card provider " + keyCardData.KeyCardProvider + " is not supported.";
                        break;
                }

                // An empty result is logged as completed, but the HotelTronix and Adel methods
                // also return an empty string when they skip a reservation, so this line does not
                // prove a card was written.
                if (string.IsNullOrEmpty(tResult))
                {
                    Logging.CustomLogger.CreateLog(-1, LordaliaLogType.Application, "Cutting card completed.");
                }
                else
                {
                    Logging.CustomLogger.CreateLog(-1, LordaliaLogType.Application, tResult);
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions go to the General log, not Application. These include a failed socket
                // connect, which HotelTronix does not catch.
                Logging.CustomLogger.CreateLog(-1, LordaliaLogType.General, "", ex);
            }
        }
    }
}

using Infrastructure.Common.Structs;

namespace CutKeycard
{
    /// <summary>
    /// The Miwa encoder takes the same request as Ving's, under its own lock system name.
    /// </summary>
    public class Miwa
    {
        public static string CheckInGuest(KeyCardInfo pKeyCardData)
        {
            return SolberexVingCardInterface.CheckInGuest(pKeyCardData, "MIWA");
        }
    }
}

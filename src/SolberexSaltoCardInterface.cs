using Infrastructure.Common.Structs;

namespace CutKeycard
{
    /// <summary>
    /// The Salto encoder takes the same request as Ving's, under its own lock system name.
    /// </summary>
    public class SolberexSaltoCardInterface
    {
        public static string CheckInGuest(KeyCardInfo pKeyCardData)
        {
            return SolberexVingCardInterface.CheckInGuest(pKeyCardData, "SALTO");
        }
    }
}

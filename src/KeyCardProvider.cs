namespace Infrastructure.Common.Enums
{
    /// <summary>
    /// The lock system whose encoder cuts the card. KeyCardInfo.KeyCardProvider holds the value.
    /// </summary>
    public enum KeyCardProvider
    {
        Salto = 1,
        Ving = 2,
        Adel = 3,
        Miwa = 4,
        HotelTronix = 5
    }
}

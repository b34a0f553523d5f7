/*
 * Holds one key card request as plain public fields filled from the request file's JSON, so fields
 * missing from the file keep their default values.
 */
namespace Infrastructure.Common.Structs
{
    /// <summary>
    /// One key card request, read from the request file's JSON.
    /// </summary>
    public struct KeyCardInfo
    {
        public int ReservationID;
        public int KeyCardProvider;
        public int KeyCardPortNumber;
        public int ContactID;
        /// <summary>
        /// KeyCardCreated marks a card that is already cut, and CutKey refuses a re-cut unless
        /// AllowDuplicateKeyCards is set.
        /// </summary>
        public bool AllowDuplicateKeyCards;
        public bool KeyCardCreated;
        public string VenueID;
        public string KeyCardHostName;
        public string KeyCardDeviceID;
        public string ProductName;
        public string ContactFirstName;
        public string ContactLastName;
        public string ArrivalDate;
        public string DepartureDate;
        public string ETA;
        public string ETD;
        public string UserLastName;
        public string KeyCardUserType;
        public string KeyCardUserGroup;
    }
}

namespace Infrastructure.Common.Structs
{
    /// <summary>
    /// The settings in LordaliaConfig.json: the Lordalia API's base URL and the request file.
    /// </summary>
    public class LordaliaConfig
    {
        public string LordaliaAPI;
        public string KeyCardPath;
    }
}

/*
 * Flat record joining a machine name and online flag with one product's id, version and IP
 * address, all set by the constructor. Values are stored as given, with no checks or parsing.
 */
namespace GalsaNia.Shared
{
    public class ClientProductIpAddress
    {
        public string MachineName { get; set; }
        public string ProductId { get; set; }
        public string ProductVersion { get; set; }
        public string IpAddress { get; set; }
        public bool IsOnline { get; set; }

        public ClientProductIpAddress(string machineName, bool isOnline, string productId, string productVersion, string ipAddress)
        {
            MachineName = machineName;
            IsOnline = isOnline;
            ProductId = productId;
            ProductVersion = productVersion;
            IpAddress = ipAddress;
        }
    }
}

using System.Threading.Tasks;
using LicenseServer;

namespace ScopemateShared.Models
{
    /// <summary>Full licence requests to the licence server.</summary>
    public static class ServerService
    {
        /// <summary>Asks the licence server for a full licence; true only when one is granted (the stand-in refuses).</summary>
        public static Task<bool> arx() => LicenseServerClient.RequestFullLicenseAsync();
    }
}

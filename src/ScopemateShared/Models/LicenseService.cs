using System.Threading.Tasks;
using LicenseServer;

namespace ScopemateShared.Models
{
    /// <summary>Trial requests to the licence server and licence file import.</summary>
    public static class LicenseService
    {
        /// <summary>Asks the licence server for this machine's trial status (the stand-in server refuses).</summary>
        public static bool bnk() => LicenseServerClient.RequestTrialStatus();

        /// <summary>Asks the licence server for a trial licence; true only when one is granted (the stand-in refuses).</summary>
        public static Task<bool> bnj() => LicenseServerClient.RequestTrialAsync();

        /// <summary>Imports a licence file only if it verifies; no key exists to verify one, so every file is refused and nothing is installed.</summary>
        public static bool bni(string path) => LicenseState.Verifies(path);
    }
}

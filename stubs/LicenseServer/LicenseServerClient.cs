// Stand-in for the licence server, which can't be had: it makes no network call and refuses every request,
// trial and full licence alike, so no licence is ever granted.
using System.Threading.Tasks;

namespace LicenseServer
{
    /// <summary>Requests to the licence server; the stand-in refuses each one.</summary>
    public static class LicenseServerClient
    {
        /// <summary>Asks the server for a trial licence; refused (false).</summary>
        public static Task<bool> RequestTrialAsync() => Task.FromResult(false);

        /// <summary>Asks the server for a full licence; refused (false).</summary>
        public static Task<bool> RequestFullLicenseAsync() => Task.FromResult(false);

        /// <summary>Asks the server whether this machine's trial is active; refused (false).</summary>
        public static bool RequestTrialStatus() => false;
    }
}

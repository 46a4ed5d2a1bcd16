/*
 * Fetches a small text file from the configured URL, reads three version strings from its first
 * three lines, and stores them in static fields that the comparison helpers check installed
 * versions against. Retrieve is async void, so callers cannot await it; they learn the outcome
 * through OnLatestVersionRetrieved or by reading Ready afterwards.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;

namespace SoltaRex
{
    /// <summary>
    /// Downloads a text file with the latest versions of this software
    /// </summary>
    internal static class LatestVersions
    {
        /// <summary>
        /// Read once when the class is first used, so later changes to Config.VersionFileURL do not
        /// reach it.
        /// </summary>
        private static readonly string LatestVersionURI = Config.VersionFileURL;

        public static Version LatestScriptHookVVersion;
        public static Version LatestScriptHookVDotNetVersion;
        public static Version LatestModVersion;
        /// <summary>
        /// True only after all three lines have parsed; Retrieve clears it first, so it stays false
        /// for the whole request and after any failure.
        /// </summary>
        public static bool    Ready             = false;
        public delegate void  LatestVersionRetrieved(bool ready);
        public static event   LatestVersionRetrieved OnLatestVersionRetrieved;
        
        public static async void Retrieve()
        {
            Ready = false; // just in case we are called more than once
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            using HttpClient client = new HttpClient();

            try
            {
                using HttpResponseMessage response = await client.GetAsync(LatestVersionURI);
                if (response.IsSuccessStatusCode)
                {
                    using StreamReader reader = new StreamReader(await response.Content.ReadAsStreamAsync());
                    // The && chain stops at the first line that fails to parse: that field becomes
                    // null, later fields keep whatever they held before, and Ready is false.
                    Ready = Version.TryParse(reader.ReadLine(), out LatestScriptHookVVersion)
                        && Version.TryParse(reader.ReadLine(), out LatestScriptHookVDotNetVersion)
                        && Version.TryParse(reader.ReadLine(), out LatestModVersion);

                    // Raised only for a successful HTTP status, passing false when the content did
                    // not parse.
                    OnLatestVersionRetrieved?.Invoke(Ready);
                }
            }
            catch (Exception e)
            {
                // Network and read errors are only logged; Ready stays false and the event is not
                // raised.
                Log.Error("Latest versions file retrieval failed. " + e.Message);
            }
        }

        // Although comparison is direct between versions, this function is included for clarity
        public static bool IsModUpToDate(Version version)
        {
            return (version >= LatestModVersion);
        }

        public static bool IsScriptHookVUpToDate(Version version)
        {
            return (version >= LatestScriptHookVVersion);
        }

        public static bool IsScriptHookVDotNetUpToDate(Version version)
        {
            return (version >= LatestScriptHookVDotNetVersion);
        }

        
    }
}

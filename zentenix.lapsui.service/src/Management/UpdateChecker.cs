/*
 * Queries an update service over HTTP for the latest published version and for release notes, and
 * compares the published version with the running file version. Both requests append the same
 * apiversion query parameter. Every failure is swallowed and reported as null or false.
 */
using zentenix.lapsui.configuration;
using zentenix.log;
using System;
using System.Net;

namespace zentenix.lapsui.service.Management
{
    class UpdateChecker
    {
        private const string LATEST_VERSION_URL = "https://updates.example/overlaps/latestversion/";
        private const string VERSION_CHECK_URL = "https://updates.example/overlaps/update/";
        private const int APIVERSION = 2;

        private static string GetLatestVersionURL()
        {
            return $"{LATEST_VERSION_URL}?apiversion={APIVERSION}";
        }
        private static string GetVersionCheckURL(string currentVersion)
        {
            return $"{VERSION_CHECK_URL}{currentVersion}/?apiversion={APIVERSION}";
        }
        /// <summary>
        /// Returns the trimmed response text, or null when it is blank or the request fails for any
        /// reason.
        /// </summary>
        public static string GetReleaseNotes()
        {
            try
            {
                string currentLocalVersion = ProgramUpdate.GetFileVersion();

                WebClient client = new WebClient();
                string webVersion = client.DownloadString(GetVersionCheckURL(currentLocalVersion)).Trim();

                if (!string.IsNullOrWhiteSpace(webVersion))
                {
                    return webVersion;
                }

                return null;
            } catch (Exception)
            {
                return null;
            }
        }

        public static bool IsUpdateAvailable(out string currentWebVersion, out string currentVersionUrl, out Boolean majorUpdate, out Boolean minorUpdate)
        {
            currentWebVersion = null;
            currentVersionUrl = null;
            majorUpdate = false;
            minorUpdate = false;

            try
            {
                WebClient client = new WebClient();
                currentWebVersion = client.DownloadString(GetLatestVersionURL()).Trim();
                if (string.IsNullOrWhiteSpace(currentWebVersion))
                {
                    currentWebVersion = "0.0.0.0";
                }

                // Only CRLF separators are split: the first line becomes the version and a second
                // line, if present, the URL.
                if (currentWebVersion.IndexOf("\r\n") > 0)
                {
                    var strings = currentWebVersion.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    currentWebVersion = strings[0];
                    if (strings.Length > 1)
                    {
                        currentVersionUrl = strings[1];
                    }
                }

                string currentLocalVersion = ProgramUpdate.GetFileVersion();

                if (string.IsNullOrWhiteSpace(currentLocalVersion))
                {
                    currentLocalVersion = "0.0.0.0";
                }

                Version webVersion = new Version(currentWebVersion);
                Version localVersion = new Version(currentLocalVersion);

                Log.Write("Comparing web version {0} to current program version {1}.", LogCat.Debug, webVersion, localVersion);

                if (webVersion > localVersion)
                {
                    if (webVersion.Major > localVersion.Major ||
                            webVersion.Minor > localVersion.Minor)
                    {
                        // Major Release
                        majorUpdate = true;
                        Log.Write("A major update is available.", LogCat.Debug);
                    }
                    else if (webVersion.Build > localVersion.Build)
                    {
                        // Minor Patch
                        Log.Write("A minor update is available.", LogCat.Debug);
                        minorUpdate = true;
                    }
                    return true;
                }

                return false;

            }
            catch (Exception)
            {
                // Any exception, including a version string that Version cannot parse, is logged
                // as a connection problem and returns false.
                Log.Write("The update check was unable to run - check the server's internet connection.", LogCat.System);
                return false;
            }
        }
    }
}

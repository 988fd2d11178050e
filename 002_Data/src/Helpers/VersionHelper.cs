/*
 * Converts version strings between their short and four-part forms for parsing and display.
 */
using System;
using System.Linq;

namespace Data.Helpers
{
    public class VersionHelper
    {
        public static string EnsureFullVersionFormat(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return version;

            var parts = version.Split('.');
            while (parts.Length < 4)
            {
                Array.Resize(ref parts, parts.Length + 1);
                parts[parts.Length - 1] = "0";
            }
            return string.Join(".", parts);
        }

        public static string TransformVersion(Version version)
        {
            string currentVersionString = version.ToString();
            string[] parts = currentVersionString.Split('.');

            if (parts.Length >= 2 && parts[parts.Length - 1] == "0" && parts[parts.Length - 2] == "0")
                return string.Join(".", parts, 0, parts.Length - 2);

            return currentVersionString;
        }
    }
}

/*
 * Builds the .exe file name for a downloaded update. It takes the save name, or the package name
 * when that is empty, strips ".exe", and falls back to a fixed default name. It then appends a tag
 * made from the latest version, unless the name already ends with that version.
 */
using System;
using ValriNo.Core;

namespace ValriNo.App
{
    internal static class KmUpdateNaming
    {
        /// <summary>
        /// An empty suffix, or one that is only "_v" or "_", yields "" and so adds no tag.
        /// </summary>
        internal static string VersionTag(string suffix)
        {
            if (string.IsNullOrEmpty(suffix)) return "";
            string s = suffix;
            // "_v1.2" and "_1.2" both become "_1.2"; NewVersionedName skips it when the name has it.
            if (s.StartsWith("_v", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
            else if (s.StartsWith("_", StringComparison.Ordinal)) s = s.Substring(1);
            if (s.Length == 0) return "";
            return "_" + s;
        }

        internal static string PlatformFileName(KmUpdateInfo u)
        {
            if (u == null) return "";
            string name = u.SaveFileName;
            if (string.IsNullOrEmpty(name)) name = u.PackageFileName;
            return name ?? "";
        }

        internal static string PlatformBaseName(KmUpdateInfo u)
        {
            string name = PlatformFileName(u);
            if (string.IsNullOrEmpty(name)) return "快马一键重装系统";
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);
            // A name that was exactly ".exe" is empty after stripping, so it also gets the
            // default.
            if (string.IsNullOrEmpty(name)) return "快马一键重装系统";
            return name;
        }

        internal static string NewVersionedName(KmUpdateInfo u)
        {
            string suffix = u != null ? KmSoftVersion.VersionFileSuffix(u.LatestVersion) : "";
            // Suffixes of two characters or fewer are dropped, so they add no tag.
            if (suffix.Length <= 2) suffix = "";
            string name = PlatformBaseName(u), tag = VersionTag(suffix);
            // SaveFileName often already ends with the version ("..._v3.0.0"); it gets no second tag.
            if (tag.Length > 0 && name.EndsWith(tag.Substring(1), StringComparison.OrdinalIgnoreCase)) tag = "";
            // For suffix "_v3.0.0", base "Setup" gives "Setup_3.0.0.exe", while base
            // "Setup_v3.0.0" already ends in "3.0.0" and gives "Setup_v3.0.0.exe".
            return name + tag + ".exe";
        }
    }
}

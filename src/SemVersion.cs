/*
 * Parses version strings with a single regular expression and prints them back in full
 * major.minor.patch form. Strict parsing demands all three numbers, while loose parsing fills the
 * missing ones with 0.
 */
using System;
using System.Text.RegularExpressions;

namespace java_launcher_wpf
{
    /// <summary>
    /// A semantic version: major.minor.patch with an optional -prerelease and +build.
    /// </summary>
    public class SemVersion
    {
        /// <summary>
        /// Groups are 1 major, 2 minor, 3 patch, 4 prerelease and 5 build; minor and patch are
        /// optional in the pattern, and strictness is checked only after matching.
        /// </summary>
        private static readonly Regex Pattern = new Regex(
            @"^(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:-([0-9A-Za-z.-]+))?(?:\+([0-9A-Za-z.-]+))?$");

        private readonly int major, minor, patch;
        private readonly string prerelease, build;

        private SemVersion(int major, int minor, int patch, string prerelease, string build)
        {
            this.major = major;
            this.minor = minor;
            this.patch = patch;
            this.prerelease = prerelease;
            this.build = build;
        }

        /// <summary>
        /// When not strict, minor and patch may be left out and count as 0.
        /// </summary>
        public static SemVersion Parse(string version, bool strict)
        {
            // Null is matched as the empty string, which fails the pattern and so throws
            // ArgumentException like any other bad input.
            var match = Pattern.Match(version ?? "");
            if (!match.Success || strict && !(match.Groups[2].Success && match.Groups[3].Success))
                throw new ArgumentException("invalid semantic version: " + version, nameof(version));

            // For example, "1.10" loosely gives 1, 10, 0, while strictly it throws.
            // "2.0.1-rc.1+b5" keeps both tails, and a digit run beyond int range makes int.Parse
            // throw.
            return new SemVersion(
                int.Parse(match.Groups[1].Value),
                match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 0,
                match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0,
                match.Groups[4].Success ? match.Groups[4].Value : null,
                match.Groups[5].Success ? match.Groups[5].Value : null);
        }

        public override string ToString()
        {
            // Always prints three numbers, so "1.10" parsed loosely comes back as "1.10.0".
            return $"{major}.{minor}.{patch}" + (prerelease == null ? "" : "-" + prerelease) + (build == null ? "" : "+" + build);
        }
    }
}

using System;
using System.Linq;
using System.Text.RegularExpressions;
using static System.MemoryExtensions;

namespace SDKScan.Core
{
    /// <summary>
    /// Provides class for malware detection name.
    /// </summary>
    public sealed class VerdictStructure
    {
        private static readonly Regex PlatformRegex = new Regex(@"^\w+$");
        private static readonly Regex FamilyRegex = new Regex(@"^\w+(-\w+){0,2}$");
        private static readonly Regex InfSuffixRegex = new Regex(@"^\w+(-\w+){0,2}$");
        private static readonly Regex SubFamilyRegex = new Regex(@"^\w+(-\w+)?$");

        /// <summary>
        /// Gets a value indicating whether verdict was marked as 'not-a-virus'.
        /// </summary>
        public bool NotAVirus { get; } = false;

        /// <summary>
        /// Gets detection prefix.
        /// </summary>
        public string Prefix { get; } = string.Empty;

        /// <summary>
        /// Gets detection behavior.
        /// </summary>
        public string Behavior { get; } = string.Empty;

        /// <summary>
        /// Gets detection platform.
        /// </summary>
        public string Platform { get; } = string.Empty;

        /// <summary>
        /// Gets detection family.
        /// </summary>
        public string Family { get; } = string.Empty;

        /// <summary>
        /// Gets detection variant.
        /// </summary>
        public string Variant { get; } = string.Empty;

        /// <summary>
        /// Gets infection suffix.
        /// </summary>
        public string InfSuffix { get; } = string.Empty;

        /// <summary>
        /// Gets infection details.
        /// </summary>
        public string InfDetails { get; } = string.Empty;


        /// <summary>
        /// Marker removed before parsing; it is matched case-sensitively.
        /// </summary>
        private const string Nav = "not-a-virus:";

        /// <summary>
        /// Initializes a new instance of the <see cref="VerdictStructure"/> class for verdict name or empty verdict instance.
        /// </summary>
        /// <param name="malwareName">Class instance allocation source.</param>
        public VerdictStructure(string malwareName)
        {
            // A null or empty name leaves all parts empty and IsValid false.
            if (string.IsNullOrEmpty(malwareName))
                return;

            IsValid = true;
            int i;

            if (malwareName.Length >= Nav.Length &&
                malwareName.AsSpan().Slice(0, Nav.Length).SequenceEqual(Nav))
            {
                NotAVirus = true;
                malwareName = malwareName.Substring(Nav.Length);
            }

            // The last colon splits the prefix, so "A:B:Trojan.Win32.X" has the prefix "A:B:".
            if ((i = malwareName.LastIndexOf(':')) != -1)
            {
                Prefix = malwareName.Substring(0, i + 1);
                malwareName = malwareName.Substring(i + 1);

                IsValid = VerdictPartComparer.CheckPrefix(Prefix);
            }

            var parts = malwareName.Split('.');
            int num_parts = parts.Length;

            // Split always yields at least one element, so parts[0] exists, possibly empty, which
            // CheckBehavior rejects.
            Behavior = parts[0];
            IsValid = IsValid && VerdictPartComparer.CheckBehavior(Behavior);

            if (num_parts > 1)
            {
                Platform = parts[1] ?? string.Empty;
                IsValid = IsValid && IsMatch(Platform, PlatformRegex);

                if (num_parts > 2)
                {
                    Family = parts[2] ?? string.Empty;
                    IsValid = IsValid && IsMatch(Family, FamilyRegex);

                    if (num_parts > 3)
                    {
                        Variant = parts[3] ?? string.Empty;
                        IsValid = IsValid && VerdictPartComparer.CheckModification(Variant);


                        if (num_parts > 4)
                        {
                            InfSuffix = parts[4] ?? string.Empty;
                            IsValid = IsValid && IsMatch(InfSuffix, InfSuffixRegex);

                            if (num_parts > 5)
                            {
                                // Details are kept only after a non-empty suffix and are joined
                                // back with dots; e.g. "B.P.F.a.S.x.y" gives InfDetails "x.y".
                                if (InfSuffix.Length > 0)
                                    InfDetails = parts.Skip(5).Aggregate((a, b) => a + '.' + b);
                            }
                        }
                    }
                }
                else
                {
                    // Behavior and Platform alone are not enough: a family is required.
                    Family = string.Empty;
                    IsValid = false;
                }
            }
            else
            {
                Platform = string.Empty;
                IsValid = false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether current verdict instance has valid structure.
        /// Empty string is a valid verdict.
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Check if verdict prefix has correct structure.
        /// Empty string is correct.
        /// </summary>
        /// <param name="prefix">Prefix string.</param>
        /// <returns>Boolean that indicates if verdict does have correct structure.</returns>
        public static bool IsPrefixValid(string prefix)
        {
            // The empty string is accepted here, though CheckPrefix alone rejects it.
            return prefix == string.Empty || VerdictPartComparer.CheckPrefix(prefix);
        }

        /// <summary>
        /// Check if verdict platform has correct structure.
        /// </summary>
        /// <param name="platform">Platform string.</param>
        /// <returns>Boolean that indicates if verdict does have correct structure.</returns>
        public static bool IsPlatformValid(string platform)
        {
            return IsMatch(platform, PlatformRegex);
        }

        /// <summary>
        /// Check if verdict family has correct structure.
        /// </summary>
        /// <param name="family">Family string.</param>
        /// <returns>Boolean that indicates if verdict does have correct structure.</returns>
        public static bool IsFamilyValid(string family)
        {
            return IsMatch(family, FamilyRegex);
        }

        /// <summary>
        /// Check if verdict modification has correct structure.
        /// Empty string is correct.
        /// </summary>
        /// <param name="modification">Modification string.</param>
        /// <returns>Boolean that indicates if verdict does have correct structure.</returns>
        public static bool IsModificationValid(string modification)
        {
            return modification == string.Empty || VerdictPartComparer.CheckModification(modification);
        }

        private static bool IsMatch(string s, Regex regex)
        {
            return regex.IsMatch(s);
        }
    }
}

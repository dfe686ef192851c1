/*
 * Represents a firmware version as major, minor, patch, build and branch, serialised with
 * protobuf-net, and converts it to and from a semantic-version string. GetSemanticVersion and
 * TryCreatefromString roughly invert each other: the develop branch is written as a -wip suffix
 * and read back as develop, while master is written with no suffix and inferred on reading only
 * when a b build tag is present. CreatefromBytes decodes the controller's eight-byte form.
 * Equality compares all five fields including branch, while CompareTo orders by the four numbers
 * only.
 */
using System;
using System.Linq;

using ProtoBuf;

namespace RenviRio.Protocol
{
    /// <summary>
    /// Version string consist of {Major}.{Minor}.{Patch}
    /// </summary>
    [ProtoContract]
    public struct SoftwareVersion : IComparable
    {
        /// <summary>
        /// Protobuf tags 1 to 5 identify the fields in serialised data, so changing a number stops
        /// data written with the old one from reading back correctly.
        /// </summary>
        [ProtoMember(1)]
        public ushort Build;

        [ProtoMember(2)]
        public ushort Patch;

        [ProtoMember(3)]
        public ushort Minor;

        [ProtoMember(4)]
        public ushort Major;

        [ProtoMember(5)]
        public string Branch;

        /// <summary>
        /// Build the semantic version, major.minor.path-branch+build
        /// </summary>
        public string GetSemanticVersion()
        {
            var branchString = string.Empty;

            // Removes every character other than ASCII letters, digits and hyphen, so a branch
            // like feature/x_y becomes featurexy.
            var pattern = @"[^0-9A-Za-z-]";
            var regex = new System.Text.RegularExpressions.Regex(pattern);
            if (string.IsNullOrEmpty(Branch))
            {
                branchString = string.Empty;
            }
            else if (Branch == "develop")
            {
                // develop is shortened to -wip, which TryCreatefromString maps back to develop.
                branchString = "-wip";
            }
            else if (Branch == "master")
            {
                branchString = string.Empty;
            }
            else
            {
                branchString = "-" + regex.Replace(Branch, "");
            }

            var semanticVersion =
                Major.ToString() + "." +
                Minor.ToString() + "." +
                Patch.ToString();

            // Build 0 means no build tag; otherwise it is padded to five digits, e.g. 1.2.3 on
            // develop with build 42 gives 1.2.3-wip+b00042.
            if (Build > 0)
            {
                return semanticVersion + branchString + "+b" + Build.ToString("00000");
            }

            return semanticVersion + branchString;
        }

        public override bool Equals(object obj)
        {
            if (obj is SoftwareVersion)
                return this == (SoftwareVersion)obj;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Branch is left out of the hash; versions equal under == still hash alike because
            // their numbers match.
            return Major.GetHashCode() ^ Minor.GetHashCode() ^ Patch.GetHashCode() ^ Build.GetHashCode();
        }

        public static bool operator ==(SoftwareVersion p1, SoftwareVersion p2)
        {
            // Branch uses ordinal string equality, so a null branch and an empty branch are
            // unequal.
            return (p1.Major == p2.Major && p1.Minor == p2.Minor && p1.Patch == p2.Patch && p1.Build == p2.Build && p1.Branch == p2.Branch);
        }

        public static bool operator !=(SoftwareVersion p1, SoftwareVersion p2)
        {
            return !(p1 == p2);
        }

        public override string ToString()
        {
            return GetSemanticVersion();
        }

        /// <summary>
        /// Create a software version structure from 8 byte array from the controller
        /// </summary>
        public static SoftwareVersion CreatefromBytes(byte[] bytes, string branch)
        {
            // Exactly eight bytes are required; any other length throws.
            if (bytes.Length != 8)
            {
                // Potentially could try to create version from a different sized array
                // This maybe allows greater flexibility in the software versioning and
                // also would allow support by older libraries.
                throw new ArgumentException("bytes must 8 in length");
            }

            // Fields are stored build first and major last, each ushort read in the machine's byte
            // order; e.g. bytes 05 00 at offset 6 give Major 5 on a little-endian host.
            return new SoftwareVersion()
            {
                Major = BitConverter.ToUInt16(bytes, 6),
                Minor = BitConverter.ToUInt16(bytes, 4),
                Patch = BitConverter.ToUInt16(bytes, 2),
                Build = BitConverter.ToUInt16(bytes, 0),
                Branch = branch
            };
        }

        /// <summary>
        /// Create a software version structure from the individual components
        /// </summary>
        public static bool TryCreatefromString(string versionString, out SoftwareVersion version)
        {
            version = new SoftwareVersion();

            // Group 3 to 5 are major, minor and patch, 6 is the optional suffix after '-', and 7
            // is the optional metadata after '+'. The pattern is anchored only at the end, so
            // leading text such as v in v1.2.3 is skipped.
            var pattern = @"((([0-9]+)\.([0-9]+)\.([0-9]+)(?:-([0-9a-zA-Z-]+(?:\.[0-9a-zA-Z-]+)*))?)(?:\+([0-9a-zA-Z-]+(?:\.[0-9a-zA-Z-]+)*))?)$";
            var RegexObj = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
            var matches = RegexObj.Matches(versionString);
            if ((matches.Count == 0) || (matches[0].Groups.Count < 8))
            {
                return false;
            }

            ushort majorParse;
            // ushort.TryParse rejects numbers above 65535, so 70000.0.0 returns false.
            if (ushort.TryParse(matches[0].Groups[3].Value, out majorParse))
            {
                version.Major = majorParse;
            }
            else
            {
                return false;
            }

            ushort minorParse;
            if (ushort.TryParse(matches[0].Groups[4].Value, out minorParse))
            {
                version.Minor = minorParse;
            }
            else
            {
                return false;
            }

            ushort patchParse;
            if (ushort.TryParse(matches[0].Groups[5].Value, out patchParse))
            {
                version.Patch = patchParse;
            }
            else
            {
                return false;
            }

            // A wip suffix maps back to develop; any other suffix is kept as the branch name
            // unchanged.
            if (!string.IsNullOrWhiteSpace(matches[0].Groups[6].Value))
            {
                version.Branch = matches[0].Groups[6].Value;
                if (version.Branch == "wip")
                {
                    version.Branch = "develop";
                }
            }
            else
            {
                // With no suffix, metadata starting with b implies master; otherwise Branch stays
                // null.
                if (matches[0].Groups[7].Value.StartsWith("b"))
                {
                    version.Branch = "master";
                }
            }

            ushort buildParse;
            // Build is set only for metadata of the form b followed by a number; other metadata
            // such as +abc leaves Build at 0 and still returns true.
            if (matches[0].Groups[7].Value.StartsWith("b") && ushort.TryParse(matches[0].Groups[7].Value.Substring(1), out buildParse))
            {
                version.Build = buildParse;
            }

            return true;
        }

		public int CompareTo(object obj)
		{
			// The cast throws for anything that is not a SoftwareVersion, including null.
			var v = (SoftwareVersion)obj;

			// The ushort operands are promoted to int, so the difference cannot overflow and its
			// sign gives the order, e.g. 2.0.0 against 1.9.9 gives 1. Branch is ignored, so two
			// branches of 1.2.3 compare as 0 although == says they differ.
			var result = this.Major - v.Major;
			if (result == 0)
			{
				result = this.Minor - v.Minor;
				if (result == 0)
				{
					result = this.Patch - v.Patch;
					if(result == 0)
					{
						result = this.Build - v.Build;
					}
				}
			}
			return result;
		}
    }
}

/*
 * Holds a three-part platform version (major, minor, service pack) as 16-bit values, with equality
 * over all three parts and ordering by major, then minor, then service pack. Equals(object) and
 * both operators route to the typed Equals, and GetHashCode combines the same three fields, so
 * equal values hash alike.
 */
using System;
namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Represents the platform version 
    /// </summary>
    public struct PlatformVersionInfo : IEquatable<PlatformVersionInfo>, IComparable<PlatformVersionInfo>
    {
        /// <summary>
        /// The service pack defaults to 0, so (5, 1) equals (5, 1, 0).
        /// </summary>
        public PlatformVersionInfo(int major, int minor): this(major, minor, 0)
        {
        }
        public PlatformVersionInfo(int major, int minor, int servicePack): this()
        {
            // In an unchecked context the casts keep only the low 16 bits, so 70000 is stored as
            // 4464.
            MajorVersion = (Int16)major;
            MinorVersion = (Int16)minor;
            ServicePack = (Int16)servicePack;
        }
        public Int16 MajorVersion { get; private set; }
        public Int16 MinorVersion { get; private set; }
        public Int16 ServicePack { get; private set; }

        public override bool Equals(object obj)
        {
            // A null argument yields false through ValueType.Equals.
            if (obj == null) return base.Equals(obj);
            // Any non-null argument of another type gives false.
            if (!(obj is PlatformVersionInfo)) return false;
            return Equals((PlatformVersionInfo)obj);
        }

        public bool Equals(PlatformVersionInfo other)
        {
            return MajorVersion == other.MajorVersion && MinorVersion == other.MinorVersion && ServicePack == other.ServicePack;
        }

        public override int GetHashCode()
        {
            return MajorVersion.GetHashCode() ^ MinorVersion.GetHashCode() ^ ServicePack.GetHashCode();
        }

        public static bool operator == (PlatformVersionInfo ver1, PlatformVersionInfo ver2)
        {
            return ver1.Equals(ver2);
        }

        public static bool operator != (PlatformVersionInfo ver1, PlatformVersionInfo ver2)
        {
            return !ver1.Equals(ver2);
        }

        public int CompareTo(PlatformVersionInfo other)
        {
            int retVal;
            // Later parts are checked only on a tie, so 5.2.0 sorts after 5.1.3 because the minor
            // part decides.
            retVal = MajorVersion.CompareTo(other.MajorVersion);
            if (retVal != 0) return retVal;
            retVal = MinorVersion.CompareTo(other.MinorVersion);
            if (retVal != 0) return retVal;
            return ServicePack.CompareTo(other.ServicePack);
        }
    }
}

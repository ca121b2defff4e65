/*
 * Holds a three-part version number, prints it as Major.Minor.Build, and orders versions part by
 * part.
 */
namespace ZENVIRO
{
    class SoftwareVersion
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }

        public SoftwareVersion(int major, int minor, int build)
        {
            this.Major = major;
            this.Minor = minor;
            this.Build = build;
        }

        public override string ToString()
        {
            return Major + "." + Minor + "." + Build;
        }

        /// <summary>
        /// Compares Major first, then Minor, then Build, so 1.2.9 &lt; 1.3.0 is true because Minor
        /// decides; equal versions make both &lt; and &gt; false.
        /// </summary>
        public static bool operator <(SoftwareVersion a, SoftwareVersion b)
        {
            if (a.Major != b.Major)
                return a.Major < b.Major;
            if (a.Minor != b.Minor)
                return a.Minor < b.Minor;
            if (a.Build < b.Build)
                return true;

            return false;
        }

        public static bool operator >(SoftwareVersion a, SoftwareVersion b)
        {
            if (a.Major != b.Major)
                return a.Major > b.Major;
            if (a.Minor != b.Minor)
                return a.Minor > b.Minor;
            if (a.Build > b.Build)
                return true;

            return false;
        }

    }
}

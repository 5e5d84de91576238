using System;
using System.Linq;

namespace WG.Common
{
    /// <summary>
    /// Program or site ini version "a.b.c.d"; missing parts count as 0, a leading 'V' is ignored.
    /// </summary>
    public class ConsoleVersion : IComparable<ConsoleVersion>
    {
        private readonly int[] parts = new int[4];

        public ConsoleVersion() { }

        public ConsoleVersion(string version)
        {
            var versionParts = (version ?? "").Trim().TrimStart('V', 'v').Split('.', '/', ' ');
            for (var i = 0; i < 4 && i < versionParts.Length; i++)
                int.TryParse(new string(versionParts[i].TakeWhile(char.IsDigit).ToArray()), out parts[i]);
        }

        public static implicit operator ConsoleVersion(Version version)
        {
            return version == null ? new ConsoleVersion() : new ConsoleVersion(version.ToString());
        }

        public static explicit operator ConsoleVersion(string version) { return new ConsoleVersion(version); }

        public int CompareTo(ConsoleVersion other)
        {
            for (var i = 0; i < 4; i++)
                if (parts[i] != other.parts[i]) return parts[i].CompareTo(other.parts[i]);
            return 0;
        }

        public static bool operator <(ConsoleVersion left, ConsoleVersion right) { return left.CompareTo(right) < 0; }

        public static bool operator >(ConsoleVersion left, ConsoleVersion right) { return left.CompareTo(right) > 0; }

        public override string ToString() { return string.Join(".", parts); }
    }
}

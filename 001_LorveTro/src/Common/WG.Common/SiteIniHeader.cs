using System.Text.RegularExpressions;

namespace WG.Common
{
    /// <summary>
    /// The header lines of a site ini: * @MinSWversion: ..., * @Revision N - [dd/mm/yyyy] ...
    /// </summary>
    public class SiteIniHeader
    {
        public class RevisionInfo
        {
            public int Number;
            public string NumberString => Number.ToString();
        }

        public string MinSw = "V0.0.0.0"; // "V" + version, as MDB.cs compares it as text with "V1.56.12"
        public RevisionInfo Revision = new RevisionInfo();

        private static readonly Regex header = new Regex(@"^\*\s*@(\w+)\s*:?\s*(.*)$");

        /// <summary>
        /// Reads a header line; returns false when the line was a header line (nothing left to process), true otherwise.
        /// </summary>
        public bool parseLine(string line)
        {
            var match = header.Match(line.Trim());
            if (!match.Success) return true;
            var value = match.Groups[2].Value.Trim();
            switch (match.Groups[1].Value.ToLowerInvariant())
            {
                case "minswversion":
                    MinSw = "V" + value.TrimStart('V', 'v').Trim();
                    break;
                case "revision":
                    var revisionMatch = Regex.Match(value, @"^(\d+)");
                    if (revisionMatch.Success)
                        Revision.Number = int.Parse(revisionMatch.Groups[1].Value);
                    break;
            }
            return false;
        }
    }
}

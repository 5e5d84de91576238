using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using WG.common.timezone;

namespace WG.Common
{
    /// <summary>
    /// Shared helpers: text matching, time conversion, element attributes, encryption.
    /// </summary>
    public static class Utils
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// Pauses the program for a number of seconds.
        /// </summary>
        public static void Wait(double seconds)
        {
            if (seconds > 0) Thread.Sleep(TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// First number in the text ('.' or ',' as decimal sign), 0 if none.
        /// </summary>
        public static double ConvertToDouble(string text)
        {
            var match = Regex.Match(text ?? "", @"[-+]?\d*[.,]?\d+");
            return match.Success ? double.Parse(match.Value.Replace(',', '.'), CultureInfo.InvariantCulture) : 0;
        }

        private static DateTime ParseXmltvTime(string xmltvTime, out TimeSpan? offset)
        {
            var match = Regex.Match(xmltvTime ?? "", @"^\s*(\d{8,14})\s*(?:([+-])(\d\d):?(\d\d))?");
            if (!match.Success) throw new FormatException("Invalid xmltv time: " + xmltvTime);
            offset = null;
            if (match.Groups[2].Success)
            {
                var absoluteOffset = new TimeSpan(int.Parse(match.Groups[3].Value), int.Parse(match.Groups[4].Value), 0);
                offset = match.Groups[2].Value == "-" ? absoluteOffset.Negate() : absoluteOffset;
            }
            return DateTime.ParseExact(match.Groups[1].Value.PadRight(14, '0'), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The time as written in an xmltv time "yyyyMMddHHmmss +zzzz" (offset ignored).
        /// </summary>
        public static DateTime ConvertToTime(string xmltvTime)
        {
            return ParseXmltvTime(xmltvTime, out _);
        }

        /// <summary>
        /// Converts an xmltv time: toLocal gives the local time of this computer, else the local time of zone
        /// (UTC when zone is null). A time without offset is returned as written.
        /// </summary>
        public static DateTime ConvertToTime(string xmltvTime, bool toLocal, TimeZones.Zone zone)
        {
            var time = ParseXmltvTime(xmltvTime, out var offset);
            if (offset == null) return time;
            var utc = DateTime.SpecifyKind(time - offset.Value, DateTimeKind.Utc);
            if (toLocal) return utc.ToLocalTime();
            return zone != null ? zone.ConvertToLocal(utc) : utc;
        }

        /// <summary>
        /// Splits "value(attr=x attr2=y)" into the value and the supported attributes.
        /// </summary>
        public static void ParseElementAttributes(string text, List<string> supported, out string value, out Dictionary<string, string> attributes)
        {
            attributes = new Dictionary<string, string>();
            value = text ?? "";
            if (supported == null || supported.Count == 0) return;
            var names = string.Join("|", supported.Select(Regex.Escape));
            Match match;
            while ((match = Regex.Match(value, @"^(.*?)\s*\(\s*((?:" + names + @")\s*=[^()]*)\)\s*$", RegexOptions.Singleline)).Success)
            {
                foreach (Match attributeMatch in Regex.Matches(match.Groups[2].Value, @"(" + names + @")\s*=\s*(.*?)\s*(?=\s(?:" + names + @")\s*=|$)"))
                    if (!attributes.ContainsKey(attributeMatch.Groups[1].Value))
                        attributes[attributeMatch.Groups[1].Value] = attributeMatch.Groups[2].Value.Trim('"', '\'');
                value = match.Groups[1].Value;
            }
            value = value.Trim();
        }

        /// <summary>
        /// Removes the characters that are not allowed in XML 1.0.
        /// </summary>
        public static string StripNonValidXMLCharacters(this string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            var sb = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                if (XmlConvert.IsXmlChar(text[i])) sb.Append(text[i]);
                else if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], text[i])) sb.Append(text[i]).Append(text[++i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins the elements with joiner, ending each with terminator unless it ends with terminator or one of endChars;
        /// the last element only when terminateLast.
        /// </summary>
        public static string MergeElements(List<string> elements, string terminator, string joiner, List<string> endChars, bool terminateLast)
        {
            var items = elements.Select(e => e.Trim()).Where(e => e != "").ToList();
            for (var i = 0; i < items.Count; i++)
                if ((i < items.Count - 1 || terminateLast) && !items[i].EndsWith(terminator) && !endChars.Any(c => items[i].EndsWith(c)))
                    items[i] += terminator;
            return string.Join(joiner, items);
        }

        private static string Normalize(string text)
        {
            text = RemoveDiacritics((text ?? "").ToLowerInvariant());
            return Regex.Replace(Regex.Replace(text, @"[^\p{L}\p{N}]+", " "), @"\s+", " ").Trim();
        }

        private static int Levenshtein(string first, string second)
        {
            var distances = new int[second.Length + 1];
            for (var j = 0; j <= second.Length; j++) distances[j] = j;
            for (var i = 1; i <= first.Length; i++)
            {
                var prev = distances[0];
                distances[0] = i;
                for (var j = 1; j <= second.Length; j++)
                {
                    var previousRowValue = distances[j];
                    distances[j] = Math.Min(Math.Min(distances[j] + 1, distances[j - 1] + 1), prev + (first[i - 1] == second[j - 1] ? 0 : 1));
                    prev = previousRowValue;
                }
            }
            return distances[second.Length];
        }

        private static float LevPercent(string first, string second)
        {
            var max = Math.Max(first.Length, second.Length);
            return max == 0 ? 100f : 100f * (max - Levenshtein(first, second)) / max;
        }

        /// <summary>
        /// Similarity 0..100 of two titles (Levenshtein, ignoring case, accents and punctuation).
        /// </summary>
        public static float TitleMatchLev(string first, string second)
        {
            return LevPercent(Normalize(first), Normalize(second));
        }

        /// <summary>
        /// Similarity 0..100 of two person names, also in another word order ("Smith, John" = "John Smith").
        /// </summary>
        public static float NameMatchLev(string first, string second)
        {
            string sorted(string s) => string.Join(" ", Normalize(s).Split(' ').OrderBy(w => w, StringComparer.Ordinal));
            return Math.Max(TitleMatchLev(first, second), LevPercent(sorted(first), sorted(second)));
        }

        /// <summary>
        /// A person name without the parts that are no name: (role), [notes], "as ...".
        /// </summary>
        public static string RemoveNoNameComponents(string name)
        {
            name = Regex.Replace(name ?? "", @"\(.*?\)|\[.*?\]|\s+as\s+.*$", " ");
            return Regex.Replace(name, @"\s+", " ").Trim(' ', ',', '-', ':', ';');
        }

        public static string RemoveDiacritics(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var sb = new StringBuilder();
            foreach (var c in text.Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Decodes \uXXXX escapes.
        /// </summary>
        public static string Unidecode(string text, CultureInfo culture)
        {
            return Regex.Replace(text ?? "", @"\\u([0-9A-Fa-f]{4})", m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, culture)).ToString());
        }

        /// <summary>
        /// Removes duplicates; style equal (same text), name (NameMatchLev) or title (TitleMatchLev) at matchPercentage or more;
        /// span: "all" or the max distance in positions; keepMode keepfirst/keeplast.
        /// Result: [0] the removed (zero based) indexes joined by ',', then the remaining items.
        /// </summary>
        public static string[] RemoveDuplicates(string[] items, string style, int matchPercentage, bool ignoreCase, string span, string keepMode)
        {
            var maxDistance = int.TryParse(span, out var spanValue) ? spanValue : int.MaxValue;
            var removed = new bool[items.Length];
            bool same(string first, string second)
            {
                if (style.StartsWith("name")) return NameMatchLev(first, second) >= matchPercentage;
                if (style.StartsWith("title")) return TitleMatchLev(first, second) >= matchPercentage;
                return string.Equals(first.Trim(), second.Trim(), ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            }
            var last = keepMode == "keeplast";
            for (var i = 0; i < items.Length; i++)
                for (var j = i + 1; j < items.Length && j - i <= maxDistance; j++)
                    if (!removed[i] && !removed[j] && same(items[i], items[j]))
                        removed[last ? i : j] = true;
            var result = new List<string> { string.Join(",", Enumerable.Range(0, items.Length).Where(i => removed[i])) };
            result.AddRange(items.Where((s, i) => !removed[i]));
            return result.ToArray();
        }

        /// <summary>
        /// mode "full" (equal) or "contains"; with "exact" case sensitive.
        /// </summary>
        public static bool Match(string text, string pattern, string mode)
        {
            var comparison = mode.Contains("exact") ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return mode.StartsWith("full") ? string.Equals(text, pattern, comparison) : (text ?? "").IndexOf(pattern ?? "", comparison) >= 0;
        }

        /// <summary>
        /// Evaluates a list of "true"/"false", operators "&amp;" "|" "!" and brackets "(" ")", via reverse polish notation.
        /// </summary>
        public static bool Rpn_bool(List<string> pieces, bool log)
        {
            int prec(string op) => op == "!" ? 3 : op == "&" ? 2 : op == "|" ? 1 : 0;
            var output = new List<string>();
            var operators = new Stack<string>();
            foreach (var piece in pieces.Select(x => x.Trim()).Where(x => x != ""))
            {
                if (piece == "(") operators.Push(piece);
                else if (piece == ")")
                {
                    while (operators.Count > 0 && operators.Peek() != "(") output.Add(operators.Pop());
                    if (operators.Count > 0) operators.Pop();
                }
                else if (prec(piece) > 0)
                {
                    while (piece != "!" && operators.Count > 0 && prec(operators.Peek()) >= prec(piece)) output.Add(operators.Pop());
                    operators.Push(piece);
                }
                else output.Add(piece);
            }
            while (operators.Count > 0) output.Add(operators.Pop());
            var stack = new Stack<bool>();
            foreach (var token in output)
            {
                if (token == "!") stack.Push(!stack.Pop());
                else if (token == "&" || token == "|")
                {
                    var right = stack.Pop();
                    var left = stack.Pop();
                    stack.Push(token == "&" ? left && right : left || right);
                }
                else if (token != "(") stack.Push(token.ToLower() == "true");
            }
            var result = stack.Count > 0 && stack.Pop();
            if (log) WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.logall, "   " + string.Join(" ", pieces) + " = " + result);
            return result;
        }

        /// <summary>
        /// A random word of lowercase letters, length minLength..maxLength.
        /// </summary>
        public static string RandomWord(int minLength, int maxLength)
        {
            lock (random)
            {
                var length = random.Next(minLength, maxLength + 1);
                return new string(Enumerable.Range(0, length).Select(_ => (char)('a' + random.Next(26))).ToArray());
            }
        }

        /// <summary>
        /// Puts a block marker ("loop=3 ") in the arguments of a site ini line, like the scope.
        /// </summary>
        public static string Target(string operation, string target)
        {
            var open = operation.IndexOf('(');
            var pipe = operation.IndexOf('|');
            if (open != -1 && (pipe > open || pipe == -1)) return operation.Insert(open + 1, target);
            return operation.Insert(pipe == -1 ? operation.Length : pipe, "(" + target + ")");
        }

        /// <summary>
        /// Replaces the "end" of loop and if statements by their line count.
        /// </summary>
        public static void CalcEndIndex(Dictionary<int, string> operations, string iniName)
        {
            Xmltv.SiteIniConfig.CloseBlockStatements(operations, iniName);
        }

        public static string EncodeSha1(string text)
        {
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text ?? ""))).ToLowerInvariant();
        }

        /// <summary>
        /// Path of iniName.ini in folder, folder/siteini.user or (any depth) folder/siteini.pack; folder/iniName if not found.
        /// </summary>
        public static string LocateIni(string folder, string iniName)
        {
            var file = iniName + ".ini";
            foreach (var dir in new[] { folder, Path.Combine(folder, Xmltv.Grabber.SiteIniUserFile) })
                if (File.Exists(Path.Combine(dir, file))) return Path.Combine(dir, file);
            var pack = Path.Combine(folder, Xmltv.Grabber.SiteIniPackFile);
            var found = Directory.Exists(pack) ? Directory.EnumerateFiles(pack, file, SearchOption.AllDirectories).FirstOrDefault() : null;
            return found ?? Path.Combine(folder, iniName);
        }

        /// <summary>
        /// The text as an XPath string literal.
        /// </summary>
        public static string XPathEscapeDoubleQuotes(string text)
        {
            text ??= "";
            if (!text.Contains('"')) return "\"" + text + "\"";
            return "concat(\"" + text.Replace("\"", "\", '\"', \"") + "\")";
        }

        /// <summary>
        /// AES encryption, key from the SHA-256 of a pass phrase; base64 text with the IV in front.
        /// </summary>
        public static class Encrypt
        {
            private static byte[] Key(string key) => SHA256.HashData(Encoding.UTF8.GetBytes("LorveTro+Plus" + key));

            public static string EncryptString(string text, string key)
            {
                using var aes = Aes.Create();
                aes.Key = Key(key);
                var data = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
                return Convert.ToBase64String(aes.IV.Concat(data).ToArray());
            }

            public static string DecryptString(string text, string key)
            {
                var bytes = Convert.FromBase64String(text.Trim());
                using var aes = Aes.Create();
                aes.Key = Key(key);
                return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16).ToArray(), bytes.AsSpan(0, 16).ToArray()));
            }
        }

        /// <summary>
        /// Light obfuscation of (licence) xml with a user key: marker, then base64 of the text xor the key hash.
        /// </summary>
        public static class Scramble
        {
            private const string Marker = "#scr#";

            private static byte[] Xor(string key, byte[] data)
            {
                var k = SHA256.HashData(Encoding.UTF8.GetBytes(key ?? ""));
                return data.Select((b, i) => (byte)(b ^ k[i % k.Length])).ToArray();
            }

            public static bool Scrambled(string text) => text != null && text.StartsWith(Marker);

            public static void Descramble(string key, string text, out string result)
            {
                result = Scrambled(text) ? Encoding.UTF8.GetString(Xor(key, Convert.FromBase64String(text.Substring(Marker.Length)))) : text;
            }

            public static void Enscramble(string key, string text, out string result)
            {
                result = Marker + Convert.ToBase64String(Xor(key, Encoding.UTF8.GetBytes(text ?? "")));
            }
        }
    }
}

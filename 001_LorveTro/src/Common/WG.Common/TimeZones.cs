using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace WG.common.timezone
{
    // time zones of the site inis, on top of .NET's TimeZoneInfo (system tzdata)
    public static class TimeZones
    {
        public static ZoneDatabase Database { get; private set; } = new ZoneDatabase();

        public static void Initialize()
        {
            Database = new ZoneDatabase();
        }

        // "+01:00", "-0530", "+1" -> "UTC+01:00"; null when the value is not an offset
        public static string ConvertOffsetToTimezone(string offset)
        {
            Match match = Regex.Match(offset ?? "", @"^\s*(?:UTC|GMT)?\s*([+-])(\d{1,2}):?(\d{2})?\s*\??$");
            if (!match.Success)
            {
                return null;
            }
            return "UTC" + match.Groups[1].Value + int.Parse(match.Groups[2].Value).ToString("00") + ":" + (match.Groups[3].Success ? match.Groups[3].Value : "00");
        }

        public class ZoneDatabase
        {
            private readonly Dictionary<string, Zone> zones = new Dictionary<string, Zone>(StringComparer.OrdinalIgnoreCase);

            // null when the zone is unknown
            public Zone GetZone(string id)
            {
                id = (id ?? "").Trim().TrimEnd('?');
                lock (zones)
                {
                    if (zones.TryGetValue(id, out Zone zone))
                    {
                        return zone;
                    }
                    TimeZoneInfo info = null;
                    Match match = Regex.Match(id, @"^UTC([+-]\d\d):(\d\d)$");
                    if (match.Success)
                    {
                        TimeSpan offset = new TimeSpan(int.Parse(match.Groups[1].Value), (id[3] == '-' ? -1 : 1) * int.Parse(match.Groups[2].Value), 0);
                        info = TimeZoneInfo.CreateCustomTimeZone(id, offset, id, id);
                    }
                    else
                    {
                        try { info = TimeZoneInfo.FindSystemTimeZoneById(id); } catch (Exception) { return null; }
                    }
                    zone = new Zone(id, info);
                    zones[id] = zone;
                    return zone;
                }
            }

            public string[] GetZoneNames()
            {
                return TimeZoneInfo.GetSystemTimeZones().Select(z => z.Id).ToArray();
            }
        }

        public class Offsets
        {
            public TimeSpan DstOffset { get; set; }
            public DateTime CutoverDate { get; set; }
        }

        // all DateTime arguments and results are wall-clock times of the zone, unless named utc
        public class Zone
        {
            private readonly TimeZoneInfo info;

            public Zone(string name, TimeZoneInfo info)
            {
                Name = name;
                this.info = info;
            }

            public string Name { get; }

            public DateTime Now => ConvertToLocal(DateTime.UtcNow);

            private static DateTime Wall(DateTime time) => DateTime.SpecifyKind(time, DateTimeKind.Unspecified);

            public DateTime ConvertToLocal(DateTime utc)
            {
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), info);
            }

            // standard (base) offset in force at that time
            public TimeSpan GetUtcOffset(DateTime time)
            {
                DateTime wallTime = Wall(time);
                TimeZoneInfo.AdjustmentRule rule = info.GetAdjustmentRules().FirstOrDefault(r => r.DateStart <= wallTime && wallTime <= r.DateEnd);
                return info.BaseUtcOffset + (rule == null ? TimeSpan.Zero : rule.BaseUtcOffsetDelta);
            }

            // actual offset, daylight saving included
            public TimeSpan GetOffset(DateTime time)
            {
                return info.GetUtcOffset(Wall(time));
            }

            // a time skipped by the spring change counts as daylight saving time
            public bool IsDst(DateTime time)
            {
                DateTime wallTime = Wall(time);
                return info.IsInvalidTime(wallTime) || info.IsDaylightSavingTime(wallTime);
            }

            // the time does not exist: it falls in the gap of a change
            public bool InTransition(DateTime time)
            {
                return info.IsInvalidTime(Wall(time));
            }

            // wall-clock times (before the change) of the offset changes between from and to
            public List<DateTime> GetCutoverWindows(DateTime from, DateTime to)
            {
                return Cutovers(from, to).Select(c => c.Key).ToList();
            }

            // the change nearest to that time: its wall-clock time and its size
            public Offsets GetOffsets(DateTime time)
            {
                Offsets result = new Offsets { CutoverDate = DateTime.MinValue, DstOffset = TimeSpan.Zero };
                foreach (KeyValuePair<DateTime, TimeSpan> cutover in Cutovers(time.AddYears(-1), time.AddYears(1)))
                {
                    if (result.CutoverDate == DateTime.MinValue || Math.Abs((cutover.Key - time).Ticks) < Math.Abs((result.CutoverDate - time).Ticks))
                    {
                        result.CutoverDate = cutover.Key;
                        result.DstOffset = cutover.Value.Duration();
                    }
                }
                return result;
            }

            private List<KeyValuePair<DateTime, TimeSpan>> Cutovers(DateTime from, DateTime to)
            {
                List<KeyValuePair<DateTime, TimeSpan>> result = new List<KeyValuePair<DateTime, TimeSpan>>();
                DateTime utc = DateTime.SpecifyKind(Wall(from) - GetOffset(from), DateTimeKind.Utc);
                DateTime end = DateTime.SpecifyKind(Wall(to) - GetOffset(to), DateTimeKind.Utc);
                for (; utc < end; utc = utc.AddHours(6))
                {
                    TimeSpan before = info.GetUtcOffset(utc);
                    DateTime next = utc.AddHours(6) < end ? utc.AddHours(6) : end;
                    if (info.GetUtcOffset(next) == before)
                    {
                        continue;
                    }
                    // first minute with the new offset
                    long lo = 0, hi = (long)(next - utc).TotalMinutes;
                    while (hi - lo > 1)
                    {
                        long mid = (lo + hi) / 2;
                        if (info.GetUtcOffset(utc.AddMinutes(mid)) == before) lo = mid; else hi = mid;
                    }
                    DateTime change = utc.AddMinutes(hi);
                    result.Add(new KeyValuePair<DateTime, TimeSpan>(Wall(change + before), info.GetUtcOffset(change) - before));
                }
                return result;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    // Часовой пояс Москвы — по истории смен смещения.
    public static class MoscowTime
    {
        /// <summary>
        /// Offsets are in seconds.
        /// </summary>
        const int Lmt = 9028;                               // LMT Москвы, 2:30:28

        struct Change
        {
            public DateTime Utc;   // момент смены, в UTC
            public int Offset;     // смещение с этого момента, в секундах (сдвиг Москва − UTC)
            public Change(DateTime utc, int offset) { Utc = utc; Offset = offset; }
        }

        // Стенное время с заданным смещением → момент в UTC.
        static DateTime Wall(int y, int mo, int d, int h, int offset)
        {
            // Subtracting the offset turns wall time into UTC, e.g. 02:00 at +3h becomes 23:00 UTC
            // the day before.
            return new DateTime(y, mo, d, h, 0, 0, DateTimeKind.Utc).AddSeconds(-offset);
        }

        static DateTime LastSunday(int y, int month)
        {
            // Walks back from the last day of the month to its last Sunday.
            var d = new DateTime(y, month, DateTime.DaysInMonth(y, month));
            while (d.DayOfWeek != DayOfWeek.Sunday) d = d.AddDays(-1);
            return d;
        }

        static List<Change> Build()
        {
            var list = new List<Change>();

            list.Add(new Change(Wall(1924, 5, 2, 0, Lmt), 2*3600));
            list.Add(new Change(Wall(1930, 6, 21, 0, 2*3600), 3*3600));

            // 1981–1984: 1 апреля — 4ч, 1 октября — 3ч.
            for (int y = 1981; y <= 1984; y++)
            {
                list.Add(new Change(Wall(y, 4, 1, 0, 3*3600), 4*3600));
                if (y <= 1983) list.Add(new Change(Wall(y, 10, 1, 0, 4*3600), 3*3600));
            }
            // This entry keeps 3h and does not change the offset.
            list.Add(new Change(Wall(1984, 9, 30, 2, 3*3600), 3*3600));

            for (int y = 1985; y <= 2010; y++)
            {
                // 1991 gets its own rules and adds no regular March/autumn pair.
                if (y == 1991)
                {
                    // 1991: 31 марта — 3ч, последнее воскресенье сентября — 2ч.
                    list.Add(new Change(Wall(1991, 3, 31, 2, 3*3600), 3*3600));
                    var sep = LastSunday(1991, 9);
                    list.Add(new Change(Wall(1991, 9, sep.Day, 2, 2*3600), 2*3600));
                    continue;
                }

                var start = LastSunday(y, 3);
                list.Add(new Change(Wall(y, 3, start.Day, 2, 3*3600), 4*3600));

                DateTime end;
                if (y <= 1995)
                    end = LastSunday(y, 9);
                else
                    end = LastSunday(y, 10);               // с 1996 — последнее воскресенье октября
                list.Add(new Change(Wall(y, end.Month, end.Day, 2, 3*3600), 3*3600));
            }

            // 19.01.1992 — возврат к 3ч.
            list.Add(new Change(Wall(1992, 1, 19, 2, 2*3600), 3*3600));
            // 2011 — постоянные 4ч, с 26.10.2014 — 3ч.
            list.Add(new Change(Wall(2011, 3, 27, 2, 3*3600), 4*3600));
            list.Add(new Change(Wall(2014, 10, 26, 2, 4*3600), 3*3600));

            // Entries are added out of order (the 1992 entry last), so sorting is required for the
            // early break in OffsetAtUtc.
            list.Sort((a, b) => a.Utc.CompareTo(b.Utc));
            return list;
        }

        static readonly List<Change> changes = Build();

        // Смещение московского времени в данный UTC-момент.
        public static TimeSpan OffsetAtUtc(DateTime utc)
        {
            // Before the first change, local mean time applies.
            int off = Lmt;
            foreach (var c in changes)
            {
                // The list is sorted, so the last passed change gives the current offset.
                if (utc < c.Utc) break;
                off = c.Offset;
            }
            return TimeSpan.FromSeconds(off);
        }

        // Московское стенное время → UTC.
        public static DateTime ToUtc(DateTime local)
        {
            var asUtc = DateTime.SpecifyKind(local, DateTimeKind.Utc);      // условная запись московского времени
            // The first guess looks up the offset at local time minus 3h; the second pass corrects
            // it near a change. Wall times skipped or repeated at a transition resolve to one of
            // the offsets.
            var off = OffsetAtUtc(asUtc - TimeSpan.FromHours(3));            // грубое приближение
            var utc = asUtc - off;
            // Уточнение: если вычисленный UTC приходится на другое смещение.
            var off2 = OffsetAtUtc(utc);
            if (off2 != off) utc = asUtc - off2;
            return utc;
        }

        public static DateTime FromUtc(DateTime utc)
        {
            // The result is marked Unspecified because it is wall time, not UTC.
            return DateTime.SpecifyKind(utc + OffsetAtUtc(utc), DateTimeKind.Unspecified);
        }
    }
}

using System;

namespace SoulFormula.Core
{
    /// <summary>Перевод между местным временем и UTC.</summary>
    public sealed class Clock
    {
        /// <summary>Режим Москвы: перевод ведёт таблица московского времени.</summary>
        public bool UseMoscow = true;
        /// <summary>Фиксированная смещёная зона (часов от UTC), например Алма-Ата — UTC+6.</summary>
        public TimeSpan FixedOffset = TimeSpan.FromHours(3);

        /// <summary>Местное → UTC.</summary>
        public DateTime ToUtc(DateTime local)
        {
            // Moscow mode defers to the time table, so historical offset changes apply instead of
            // the fixed offset.
            if (UseMoscow) return MoscowTime.ToUtc(local);
            // With the default three-hour offset, 12:00 local becomes 09:00 UTC; the result is
            // marked as UTC.
            return DateTime.SpecifyKind(local - FixedOffset, DateTimeKind.Utc);
        }

        /// <summary>UTC → местное.</summary>
        public DateTime FromUtc(DateTime utc)
        {
            if (UseMoscow) return MoscowTime.FromUtc(utc);
            // The result is left unspecified so it is not mistaken for the machine's own local
            // time.
            return DateTime.SpecifyKind(utc + FixedOffset, DateTimeKind.Unspecified);
        }

        /// <summary>Смещение местного времени от UTC в заданный момент (UTC). Для подписи «UTC+3».</summary>
        public TimeSpan OffsetAt(DateTime utc)
        {
            // The Moscow offset depends on the moment, while the fixed offset is the same at every
            // instant.
            return UseMoscow ? MoscowTime.OffsetAtUtc(utc) : FixedOffset;
        }
    }
}

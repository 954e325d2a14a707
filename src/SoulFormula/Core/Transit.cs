using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    /// <summary>
    /// Транзит: формула рождения рядом с формулой другого момента, чаще всего дня рождения года.
    /// </summary>
    public static class Transit
    {
        static string T(params string[] path)
        {
            return Methods.Text(new[] { "transit" }.Concat(path).ToArray());
        }

        /// <summary>
        /// The birth's month, day and time of day in the given year; 29 February falls on
        /// 28 February in a common year.
        /// </summary>
        public static DateTime Birthday(DateTime birthLocal, int year)
        {
            int day = Math.Min(birthLocal.Day, DateTime.DaysInMonth(year, birthLocal.Month));
            return new DateTime(year, birthLocal.Month, day) + birthLocal.TimeOfDay;
        }

        public static List<InterpretationBlock> Build(Formula natal, Formula transit, DateTime transitLocal, bool birthday)
        {
            var w = new BlockWriter();
            w.Section("Транзит на " + transitLocal.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));
            w.Text(T("intro"));
            if (birthday) w.Text(T("birthday"));

            w.Sub("Центр момента: " + Methods.BodyList(Methods.CenterOf(transit)));
            w.Text(T("center"));

            var common = Compatibility.CommonCenter(natal, transit);
            w.Sub(common.Count > 0 ? "Общий центр: " + Methods.BodyList(common) : "Общего центра нет");
            w.Text(T(common.Count > 0 ? "common" : "no_common"));

            // Планеты центра рождения, которые момент уводит на орбиты.
            var moved = Methods.CenterOf(natal).Where(p => transit[p].Orbit > 0).ToList();
            if (moved.Count > 0)
            {
                w.Sub("Уходят на орбиты");
                w.Text(T("orbits"));
                w.Text(string.Join("; ", moved.Select(p => Methods.Glyph(p) + " " + Methods.Name(p) + " — " + Names.OrbitOn(transit[p].Orbit))) + ".");
            }

            var clash = Compatibility.Clashes(natal, transit);
            if (clash.Count > 0)
            {
                w.Sub("Столкновение: " + Methods.BodyList(clash), clash[0], true);
                w.Text(T("clash"));
            }

            w.Sub("Главное");
            w.Text(T("advice"));
            return w.Blocks;
        }
    }
}

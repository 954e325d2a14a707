/*
 * Holds the reference list of famous people and ranks them by how closely their formulas match a
 * given one. All loads the list once from the embedded JSON resource, computing each person's
 * formula for noon Moscow time on the birth date. Similar scores every person with Compare and
 * keeps the best.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    public sealed class FamousPerson
    {
        public string Name;
        public DateTime Date;
        public Formula Formula;
        /// <summary>Луна меняет знак в течение дня — угол определён без времени рождения.</summary>
        public bool MoonUncertain;
    }

    public sealed class SimilarMatch
    {
        public FamousPerson Person;
        public int Score;
        public List<Body> Common;
        public bool SameCenter;
        public bool SameFormula;
    }

    public static class Famous
    {
        private static List<FamousPerson> all;
        private static readonly object sync = new object();

        public static List<FamousPerson> All
        {
            get
            {
                // The lock makes concurrent first calls share one Load. If Load throws, the field
                // stays null and the next access tries again.
                lock (sync)
                {
                    if (all == null)
                    {
                        all = Load();
                    }
                    return all;
                }
            }
        }

        private static List<FamousPerson> Load()
        {
            string json;
            using (Stream stream = typeof(Famous).Assembly.GetManifestResourceStream("SoulFormula.Data.people.json"))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                json = reader.ReadToEnd();
            }
            List<FamousPerson> result = new List<FamousPerson>();
            foreach (Dictionary<string, object> item in ((List<object>)Json.Parse(json)).OfType<Dictionary<string, object>>())
            {
                DateTime date;
                // Entries whose date is missing or not in dd.MM.yyyy form are skipped silently.
                if (!DateTime.TryParseExact(Json.Text(item, "date"), "dd.MM.yyyy", CultureInfo.InvariantCulture,
                                            DateTimeStyles.None, out date))
                {
                    continue;
                }
                // Формула для полудня
                Formula f = Formula.Compute(MoscowTime.ToUtc(date.AddHours(12)));
                // The Moon is checked at the first and last second of the birth day. A sign change
                // between them means the noon Moon sign may not be the real one.
                int moonStart = Formula.SignOf(Ephemeris.Position(Body.Moon, AstroMath.JulianDay(MoscowTime.ToUtc(date))));
                int moonEnd = Formula.SignOf(Ephemeris.Position(Body.Moon, AstroMath.JulianDay(MoscowTime.ToUtc(date.AddSeconds(86399)))));
                result.Add(new FamousPerson { Name = Json.Text(item, "name"), Date = date, Formula = f, MoonUncertain = moonStart != moonEnd });
            }
            return result;
        }

        public static SimilarMatch Compare(Formula a, FamousPerson p)
        {
            Formula f = p.Formula;
            List<Body> common = Compatibility.CommonCenter(a, f);
            // differ counts planets that are central in one formula but not the other. sameOrbit
            // counts planets on the same nonzero orbit.
            int differ = Formula.Planets.Count(x => (a[x].Orbit == 0) != (f[x].Orbit == 0));
            int sameOrbit = Formula.Planets.Count(x => a[x].Orbit > 0 && a[x].Orbit == f[x].Orbit);
            bool sameFormula = Formula.Planets.All(x => a[x].Orbit == f[x].Orbit && a[x].Ruler == f[x].Ruler);
            // For example, 2 common center planets, 1 differing and 3 on the same orbit give 3*2 -
            // 2*1 + 3 = 7. A full match of every orbit and ruler adds 5.
            return new SimilarMatch
            {
                Person = p,
                Common = common,
                SameCenter = differ == 0,
                SameFormula = sameFormula,
                Score = 3 * common.Count - 2 * differ + sameOrbit + (sameFormula ? 5 : 0),
            };
        }

        public static List<SimilarMatch> Similar(Formula a, int count)
        {
            // People with no common center planet are dropped. Ties in score go to more common
            // planets, then to the name in alphabetical order.
            return All.Select(p => Compare(a, p))
                      .Where(m => m.Common.Count > 0)
                      .OrderByDescending(m => m.Score).ThenByDescending(m => m.Common.Count).ThenBy(m => m.Person.Name)
                      .Take(count).ToList();
        }
    }
}

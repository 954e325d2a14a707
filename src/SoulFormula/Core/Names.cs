/*
 * Russian display strings looked up by index. The body name, dative and glyph arrays share one
 * order of 15 entries, and the sign arrays share indexes 0–11. The state arrays share one order of
 * seven, and the orbit arrays map orbits 1–8 to planets. Also builds orbit phrases and year counts
 * with the correct plural.
 */
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    public static class Names
    {
        /// <summary>
        /// These three arrays are parallel, so a new body must be added at the same position in
        /// each.
        /// </summary>
        public static readonly string[] Body = { "Солнце", "Луна", "Меркурий", "Венера", "Марс", "Юпитер", "Сатурн", "Уран", "Нептун", "Плутон", "Узел", "Лилит", "Селена", "Хирон", "Фортуна" };
        public static readonly string[] BodyDative = { "Солнцу", "Луне", "Меркурию", "Венере", "Марсу", "Юпитеру", "Сатурну", "Урану", "Нептуну", "Плутону", "Узлу", "Лилит", "Селене", "Хирону", "Фортуне" };
        public static readonly string[] BodyGlyph = { "☉", "☽", "☿", "♀", "♂", "♃", "♄", "♅", "♆", "♇", "☊", "⚸", "☾", "⚷", "⊗" };

        public static readonly string[] Sign = { "Овен", "Телец", "Близнецы", "Рак", "Лев", "Дева", "Весы", "Скорпион", "Стрелец", "Козерог", "Водолей", "Рыбы" };
        public static readonly string[] SignIn = { "В Овне", "В Тельце", "В Близнецах", "В Раке", "Во Льве", "В Деве", "В Весах", "В Скорпионе", "В Стрельце", "В Козероге", "В Водолее", "В Рыбах" };
        public static readonly string[] SignGlyph = { "♈", "♉", "♊", "♋", "♌", "♍", "♎", "♏", "♐", "♑", "♒", "♓" };

        public static readonly string[] State = { "в изгнании", "в падении", "во вражде", "в нейтралитете", "в родстве", "в экзальтации", "в обители" };
        public static readonly string[] StateShort = { "изгнание", "падение", "вражда", "нейтралитет", "родство", "экзальтация", "обитель" };

        /// <summary>
        /// The index is orbit minus 1, so orbit 1 maps to the first entry.
        /// </summary>
        public static readonly string[] OrbitGenitive = { "Меркурия", "Венеры", "Марса", "Юпитера", "Сатурна", "Урана", "Нептуна", "Плутона" };
        public static readonly Body[] OrbitPlanet =
        {
            SoulFormula.Astro.Body.Mercury, SoulFormula.Astro.Body.Venus, SoulFormula.Astro.Body.Mars, SoulFormula.Astro.Body.Jupiter,
            SoulFormula.Astro.Body.Saturn, SoulFormula.Astro.Body.Uranus, SoulFormula.Astro.Body.Neptune, SoulFormula.Astro.Body.Pluto
        };

        public static string OrbitName(int orbit)
        {
            // Orbits outside 1..8, including centre orbit 0, fall back to the bare number, as in
            // "Орбита 0".
            if (orbit >= 1 && orbit <= OrbitGenitive.Length) return "Орбита " + OrbitGenitive[orbit - 1];
            return "Орбита " + orbit;
        }

        public static string OrbitOn(int orbit)
        {
            if (orbit >= 1 && orbit <= OrbitGenitive.Length) return "на орбите " + OrbitGenitive[orbit - 1];
            return "на орбите " + orbit;
        }

        // Число лет с согласованным словом: «1 год», «2 года», «5 лет».
        public static string Years(int n)
        {
            // Zero and negative counts give a fixed phrase instead of a number.
            if (n <= 0) return "меньше года";
            int mod100 = n % 100;
            int mod10 = n % 10;
            string word;
            // Numbers ending in 11–14 always take "лет" whatever the last digit: 111 gives "111
            // лет", 21 gives "21 год", 23 gives "23 года".
            if (mod100 >= 11 && mod100 <= 14) word = "лет";
            else if (mod10 == 1) word = "год";
            else if (mod10 >= 2 && mod10 <= 4) word = "года";
            else word = "лет";
            return n + " " + word;
        }
    }
}

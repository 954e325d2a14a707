using ThemeLibrary;

namespace SoulFormula.UI
{
    /// <summary>Русские названия тем и их групп для списка тем.</summary>
    public static class ThemeNames
    {
        /// <summary>The theme's display name; an id without a translation is shown as it is.</summary>
        public static string Name(Theme t)
        {
            switch (t.Id)
            {
                case "Cosmos": return "Космос";
                case "Dawn": return "Рассвет";
                case "Graphite": return "Графит";
                case "Scroll": return "Свиток";
                case "Marble": return "Мрамор";
                case "Phosphor": return "Фосфор";
                default: return t.Id;
            }
        }

        /// <summary>The group heading: the theme's family.</summary>
        public static string Group(Theme t)
        {
            switch (t.Family)
            {
                case ThemeFamily.Glass: return "Стекло";
                case ThemeFamily.Steel: return "Металл";
                case ThemeFamily.Parchment: return "Бумага";
                case ThemeFamily.Stone: return "Камень";
                case ThemeFamily.Terminal: return "Терминал";
                default: return "Другие";
            }
        }
    }
}

/*
 * Builds a theme drop-down grouped by ThemeNames.Group and keeps the chosen theme id in a
 * theme.txt file under the user's application-data folder. Saved reads that file and falls back to
 * DefaultTheme when it is missing, unreadable or names an unknown theme. Save writes it only after
 * the user picks a theme in the box. Create wires the box to ThemeManager in both directions: a
 * user pick applies and saves the theme, and while the box is loaded any ThemeChanged re-selects
 * the current theme. A local quiet flag stops those programmatic selections from being treated as
 * user picks.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ThemeLibrary;

namespace SoulFormula.UI
{
    /// <summary>Список тем с группировкой и запоминанием выбора.</summary>
    public static class ThemePicker
    {
        /// <summary>Пока пользователь ничего не выбрал — программа сразу в ярком облике.</summary>
        public const string DefaultTheme = "Cosmos";

        /// <summary>
        /// Recomputed on every access as &lt;ApplicationData&gt;/&lt;assembly name&gt;/theme.txt.
        /// </summary>
        static string SettingsFile
        {
            get
            {
                string app = typeof(ThemePicker).Assembly.GetName().Name;
                string folder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), app);
                return System.IO.Path.Combine(folder, "theme.txt");
            }
        }

        /// <summary>Запомненная тема. Нет выбора или тема не найдена — яркая по умолчанию.</summary>
        public static string Saved()
        {
            try
            {
                if (System.IO.File.Exists(SettingsFile))
                {
                    // Trim drops a trailing newline or spaces. The Id from the library is returned
                    // rather than the raw text.
                    string id = System.IO.File.ReadAllText(SettingsFile, System.Text.Encoding.UTF8).Trim();
                    if (ThemeLibrary.Themes.Find(id) != null) return ThemeLibrary.Themes.Find(id).Id;
                }
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
            return DefaultTheme;
        }

        static void Save(string id)
        {
            try
            {
                // The folder may not exist before the first save. CreateDirectory does nothing if
                // it already exists.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SettingsFile));
                System.IO.File.WriteAllText(SettingsFile, id, System.Text.Encoding.UTF8);
            }
            catch (System.IO.IOException) { }      // выбор не запомнился — программа работает
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>Раскрывающийся список тем для вставки в верхнюю полосу окна.</summary>
        public static ComboBox Create()
        {
            var items = ThemeLibrary.Themes.All
                .Select(t => new Item { Id = t.Id, Name = ThemeNames.Name(t), Group = ThemeNames.Group(t) })
                .ToList();

            // Grouping is by each Item's Group string, so themes with the same group name share
            // one header.
            var coll = new ListCollectionView(items);
            coll.GroupDescriptions.Add(new PropertyGroupDescription("Group"));

            // In a group header the data context is the collection group, so "Name" binds to the
            // group's value. The accent colour is a resource reference, so it follows theme
            // switches.
            var header = new FrameworkElementFactory(typeof(TextBlock));
            header.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            header.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            header.SetValue(TextBlock.MarginProperty, new Thickness(8, 8, 8, 2));
            header.SetResourceReference(TextBlock.ForegroundProperty, "Theme.Accent");

            var box = new ComboBox
            {
                ItemsSource = coll,
                DisplayMemberPath = "Name",
                Width = 230,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Focusable = false,
                ToolTip = "Оформление программы",
                MaxDropDownHeight = 560,
            };
            box.GroupStyle.Add(new GroupStyle { HeaderTemplate = new DataTemplate { VisualTree = header } });

            // Shared by select and the SelectionChanged handler: while true, selection changes
            // come from code and are ignored.
            bool quiet = false;
            Action select = () =>
            {
                var cur = ThemeLibrary.ThemeManager.Current;
                quiet = true;
                // With no current theme, or with an id that is not in the list, the selection is
                // cleared.
                box.SelectedItem = cur == null ? null : items.FirstOrDefault(i => i.Id == cur.Id);
                quiet = false;
            };
            select();

            box.SelectionChanged += (s, e) =>
            {
                var item = box.SelectedItem as Item;
                if (quiet || item == null) return;
                // Re-choosing the active theme neither applies nor saves it again.
                if (ThemeLibrary.ThemeManager.Current != null && ThemeLibrary.ThemeManager.Current.Id == item.Id) return;
                ThemeLibrary.ThemeManager.Apply(item.Id, true);
                Save(item.Id);
            };

            // Тему сменили — активную нужно показать выделенной. The static event holds the box only
            // while it is on screen; on return it catches up with a theme chosen meanwhile.
            EventHandler changed = (s, e) => select();
            box.Loaded += (s, e) => { select(); ThemeLibrary.ThemeManager.ThemeChanged += changed; };
            box.Unloaded += (s, e) => ThemeLibrary.ThemeManager.ThemeChanged -= changed;
            return box;
        }

        /// <summary>Строка списка тем. Привязки работают по свойствам, у которых есть имена.</summary>
        public sealed class Item
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Group { get; set; }
            /// <summary>
            /// Anything that turns the item into text without DisplayMemberPath still shows the
            /// theme name rather than the type name.
            /// </summary>
            public override string ToString() { return Name; }
        }
    }
}

/*
 * Turns the local moment into a computed formula and shows it in two phases. Recompute converts
 * the moment to UTC and synchronously redraws the formula, the cosmogram, the titles and the
 * tables, then restarts the details timer. When the timer fires, ComputeDetails runs the slower
 * period, description, interpretation and cosmic-time work on a pool thread and applies the
 * results on the UI thread. The shared version counter ties the phases together: Recompute bumps
 * it, and a background result whose captured token no longer matches is dropped. BuildTables runs
 * twice per moment, first without a period and again once the period is known.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SoulFormula.Astro;
using SoulFormula.Core;
using SoulFormula.UI;

namespace SoulFormula
{
    public partial class MainWindow
    {
        // ===================================================================
        // Расчёт момента и таблицы
        // ===================================================================

        private void Recompute()
        {
            // If the clock cannot convert the moment, the previous display and version stay
            // untouched and nothing is recomputed.
            DateTime utc;
            try
            {
                // ToUtc can throw ArgumentOutOfRangeException for moments the clock cannot map;
                // the catch below turns that into a silent no-op.
                utc = clock.ToUtc(local);
            }
            catch (ArgumentOutOfRangeException)
            {
                return;
            }
            Formula f = Formula.Compute(utc);
            // Set before the version bump so that ComputeDetails and the tab refreshes read the
            // formula being shown now.
            current = f;
            TimeSpan off = clock.OffsetAt(utc);
            var box = FormulaView.Build(f);
            // The formula box may grow to 1.5 times its natural size, e.g. a 400×300 drawing can
            // stretch to at most 600×450.
            FormulaBox.MaxWidth = box.Width * 1.5;
            FormulaBox.MaxHeight = box.Height * 1.5;
            FormulaHost.Content = box;
            CosmoHost.Content = CosmogramView.Build(f);
            MomentTitle.Text = local.ToString("dd.MM.yyyy  HH:mm:ss", Inv) + "   UTC" + FormatOffset(off);
            string name = NameBox.Text.Trim();
            // The name and three spaces are prepended only when the name box is not blank;
            // otherwise the subtitle is the moment title alone.
            textWindow.Subtitle = (name.Length > 0 ? name + "   " : "") + MomentTitle.Text;
            // The offset is echoed only in Moscow mode, where the user did not type it; in
            // fixed-offset mode the label is cleared.
            OffsetInfo.Text = clock.UseMoscow ? "UTC" + FormatOffset(off) : "";
            // A null period makes the formula-time table show its placeholder until ComputeDetails
            // supplies the real period.
            BuildTables(f, null, off);
            // Bumping the version discards in-flight background results and makes every tab cached
            // in tabVersion stale.
            version++;
            // Stop followed by Start restarts the 180 ms interval, so a burst of changes such as a
            // slider drag ends in one details pass after the input settles.
            detailsTimer.Stop();
            detailsTimer.Start();
        }

        // Описание, толкование, космическое время и период формулы — в фоне;
        // результат устаревшей версии не показывается.
        private void ComputeDetails()
        {
            // Snapshot of the formula at timer time; the task and its continuation work on this
            // one even if current is replaced meanwhile.
            Formula f = current;
            if (f == null) return;
            // Captured so the continuation can tell whether a newer Recompute or type change
            // happened while the task ran.
            int token = version;
            TimeSpan off = clock.OffsetAt(f.Utc);
            PersonType type = SelectedType;
            DateTime birth = local;
            // A separate Clock with the same two settings, so later input parsing on the UI thread
            // does not alter the zone the task converts with.
            var clk = new Clock { UseMoscow = clock.UseMoscow, FixedOffset = clock.FixedOffset };
            // Today's date in the same zone as the birth moment, passed to CosmicTime.
            DateTime today = clk.FromUtc(DateTime.UtcNow);
            // The four results are computed one after another on a single pool thread and come
            // back as Item1 to Item4.
            System.Threading.Tasks.Task.Run(() => Tuple.Create(
                    f.FormulaTime(),
                    Description.Build(f, off),
                    Interpretation.Build(f, type, birth, clk.ToUtc),
                    CosmicTime.Build(f, birth, today)))
                .ContinueWith(t =>
                {
                    // Runs on the UI thread through the captured synchronization context; a stale
                    // token means a newer moment is on screen, so nothing is shown.
                    if (token != version) return;
                    // A failure in any of the four steps is reported only on the interpretation
                    // tab; the other tabs keep their previous content.
                    if (t.IsFaulted) { ShowError(InterpretationHost, t.Exception); return; }
                    // Second BuildTables pass for this moment, now with the formula period filled
                    // in.
                    BuildTables(f, t.Result.Item1, off);
                    BuildText(t.Result.Item2);
                    lastDescription = t.Result.Item2;
                    lastInterpretation = t.Result.Item3;
                    BuildInterpretation(t.Result.Item3);
                    lastTime = t.Result.Item4;
                    RenderBlocks(TimeHost, lastTime, null);
                    // false refreshes the active tab only if its cached version differs from the
                    // current one.
                    RefreshActiveTab(false);
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Formats an offset as signed hours:minutes with optional seconds, using a Unicode minus;
        /// e.g. −3h30m gives "−3:30" and 5h45m30s gives "+5:45:30". RecordsBox_SelectionChanged
        /// strips the plus and swaps the minus back to "-" so TryParseOffset can read it.
        /// </summary>
        private static string FormatOffset(TimeSpan off)
        {
            string sign = off < TimeSpan.Zero ? "−" : "+";
            // Duration makes the value positive so hours, minutes and seconds below are
            // non-negative and the cast to int floors the hours.
            off = off.Duration();
            string s = sign + (int)off.TotalHours + ":" + off.Minutes.ToString("00");
            if (off.Seconds != 0) s += ":" + off.Seconds.ToString("00");
            return s;
        }

        /// <summary>
        /// Looks up a brush from application resources at call time; the element keeps that brush,
        /// which is why a palette change rebuilds the views.
        /// </summary>
        private static Brush B(string key)
        {
            return (Brush)Application.Current.Resources[key];
        }

        /// <summary>
        /// Glyph cells switch to the symbol font at size 16 so zodiac and planet glyphs render; the
        /// default foreground is TextBrush.
        /// </summary>
        private static TextBlock Cell(string text, Brush brush = null, bool glyph = false, bool bold = false, HorizontalAlignment align = HorizontalAlignment.Center)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = brush ?? B("TextBrush"),
                FontFamily = glyph ? new FontFamily("Segoe UI Symbol") : new FontFamily("Segoe UI"),
                FontSize = glyph ? 16 : 13,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                HorizontalAlignment = align,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 3, 4, 3),
            };
        }

        /// <summary>
        /// widths are star weights, one per column; null gives equal columns, otherwise the array
        /// needs at least columns entries.
        /// </summary>
        private static Grid Table(int columns, double[] widths)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            for (int i = 0; i < columns; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths == null ? 1 : widths[i], GridUnitType.Star) });
            return grid;
        }

        /// <summary>
        /// Appends an auto-height row and places the cells left to right, one per column starting
        /// at column 0.
        /// </summary>
        private static void AddRow(Grid g, bool stripe, params UIElement[] cells)
        {
            int row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (stripe)
            {
                // The stripe band is added before the cells, so it sits under them in the grid's
                // drawing order and spans every column.
                var band = new Border { Background = Palette.Brush(Palette.Text, 16), CornerRadius = new CornerRadius(6) };
                Grid.SetRow(band, row);
                Grid.SetColumnSpan(band, g.ColumnDefinitions.Count);
                g.Children.Add(band);
            }
            for (int i = 0; i < cells.Length; i++)
            {
                Grid.SetRow(cells[i], row);
                Grid.SetColumn(cells[i], i);
                g.Children.Add(cells[i]);
            }
        }

        private static TextBlock SectionTitle(string text)
        {
            return new TextBlock { Text = text, Style = (Style)Application.Current.Resources["CardTitle"] };
        }

        /// <summary>
        /// Rebuilds all four sections from scratch, so calling it again for the same formula simply
        /// replaces the earlier tables.
        /// </summary>
        private void BuildTables(Formula f, Period? time, TimeSpan off)
        {
            TablesHost.Children.Clear();

            TablesHost.Children.Add(SectionTitle("Сила планет"));
            var power = Table(3, new[] { 1.4, 1, 1 });
            AddRow(power, false, Cell(""), Cell("Балл", B("DimBrush")), Cell("%", B("DimBrush")));
            // Max(1, …) keeps the percentage division from dividing by zero; with a zero total
            // every percentage shows as 0.
            int total = Math.Max(1, f.Total);
            var groups = new[]
            {
                Tuple.Create("Личные", f.Personal), Tuple.Create("Социальные", f.Social), Tuple.Create("Трансперс.", f.Transpersonal),
                Tuple.Create("Центр", f.Center), Tuple.Create("Внешние", f.Outer), Tuple.Create("Всего", f.Total),
            };
            int row = 0;
            foreach (var g in groups)
            {
                // The total row is recognised by its label and gets the accent colour, bold text
                // and a whole-number percentage.
                bool sum = g.Item1 == "Всего";
                // Data rows alternate stripes starting with the first one; the header row above is
                // unstriped. Percentages use the ru-RU culture, so 7 of 20 prints "35,0".
                AddRow(power, row++ % 2 == 0,
                    Cell(g.Item1, sum ? B("AccentBrush") : B("DimBrush"), bold: sum, align: HorizontalAlignment.Left),
                    Cell(g.Item2.ToString(), B("GoldBrush"), bold: true),
                    Cell((100.0 * g.Item2 / total).ToString(sum ? "0" : "0.0", CultureInfo.GetCultureInfo("ru-RU"))));
            }
            TablesHost.Children.Add(power);

            TablesHost.Children.Add(SectionTitle("Планеты"));
            var planets = Table(5, new double[] { 1, 1, 1, 1, 1 });
            AddRow(planets, false, Cell("Пл", B("DimBrush")), Cell("Знак", B("DimBrush")), Cell("Угол", B("DimBrush")), Cell("Сила", B("DimBrush")), Cell("Орб", B("DimBrush")));
            row = 0;
            // Rows cover the planets, then the fictive points, then Fortune; bodies whose state is
            // not Available get no row.
            foreach (var p in Formula.Planets.Concat(Formula.FictivePoints).Concat(new[] { Astro.Body.Fortune }))
            {
                BodyState state = f[p];
                if (!state.Available) continue;
                // The retrograde colour and " R" mark apply only to bodies for which
                // Formula.HasMotionPeriod is true.
                bool retro = state.Retrograde && Formula.HasMotionPeriod(p);
                Brush color = state.Fictive ? new SolidColorBrush(FormulaView.Fictive) : retro ? B("RetroBrush") : B("DirectBrush");
                var bodyCell = Cell(Names.BodyGlyph[(int)p], color, glyph: true);
                bodyCell.ToolTip = FormulaView.Tip(f, p);
                var signCell = Cell(Names.SignGlyph[state.Sign], B("TextBrush"), glyph: true);
                signCell.ToolTip = Names.SignIn[state.Sign];
                AddRow(planets, row++ % 2 == 0,
                    bodyCell,
                    signCell,
                    Cell(state.DegreeRounded + "°"),
                    Cell(state.Fictive ? "—" : state.Strength + (retro ? " R" : ""), state.Fictive ? B("DimBrush") : B("GoldBrush"), bold: !state.Fictive),
                    Cell(p == Astro.Body.Fortune ? "—" : state.Orbit.ToString(), state.Orbit == 0 && p != Astro.Body.Fortune ? B("AccentBrush") : B("TextBrush")));
            }
            TablesHost.Children.Add(planets);

            TablesHost.Children.Add(SectionTitle("Время формулы"));
            var period = Table(2, new[] { 0.5, 1.5 });
            // The period is shown only when both Julian-day bounds fall inside the range the code
            // accepts; otherwise a "считается…" placeholder row is shown.
            if (time != null && time.Value.Start > 0 && time.Value.End < 1e8)
            {
                AddRow(period, true, Cell("с", B("DimBrush")),
                    Cell((AstroMath.DateFromJulianDay(time.Value.Start) + off).ToString("dd.MM.yyyy  HH:mm:ss", Inv), bold: true));
                AddRow(period, false, Cell("по", B("DimBrush")),
                    Cell((AstroMath.DateFromJulianDay(time.Value.End) + off).ToString("dd.MM.yyyy  HH:mm:ss", Inv), bold: true));
            }
            else AddRow(period, false, Cell(""), Cell("считается…", B("DimBrush")));
            TablesHost.Children.Add(period);

            TablesHost.Children.Add(SectionTitle("Возраст и годы"));
            var ages = Table(4, new[] { 1, 1.4, 1, 1.4 });
            // Seven rows pair ages 0–42 with 49–91 in steps of 7, each next to birth year plus
            // age; ages above 84 leave the right cells blank, e.g. the last row shows 42 but not
            // 91.
            int year = local.Year;
            for (int i = 0; i <= 6; i++)
            {
                int young = i * 7;
                int old = 49 + i * 7;
                AddRow(ages, i % 2 == 0,
                    Cell(young.ToString(), B("GoldBrush"), bold: true),
                    Cell((year + young).ToString()),
                    Cell(old <= 84 ? old.ToString() : "", B("GoldBrush"), bold: true),
                    Cell(old <= 84 ? (year + old).ToString() : ""));
            }
            TablesHost.Children.Add(ages);
            TablesHost.Children.Add(new TextBlock
            {
                Text = "Круг зодиака — 84 года, по 7 лет на знак от 0° Овна. Возраст планеты — её место на этом круге.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = B("DimBrush"),
                FontSize = 12,
                Margin = new Thickness(4, -8, 4, 0),
            });
        }
    }
}

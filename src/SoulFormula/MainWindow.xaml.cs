/*
 * Main window of the app: reads the date, time, zone and coordinates, moves the moment by slider,
 * wheel, buttons and formula jumps, and runs the compatibility, transit, best-day and
 * similar-formula tabs, saved records and export. Input handlers parse through ReadInputs into
 * local and clock, then Moved or ShowMoment write the fields back under suppress and call
 * Recompute. The version counter stamps each moment; tabVersion remembers which version each tab
 * last built, and background tasks capture a token and drop stale results on the UI thread. The
 * suppress flag keeps change handlers from reapplying values that the code itself is writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ThemeLibrary;
using SoulFormula.Astro;
using SoulFormula.Core;
using SoulFormula.UI;

namespace SoulFormula
{
    public partial class MainWindow : ThemedWindow
    {
        /// <summary>
        /// Invariant culture for every fixed-format date and number in inputs, titles and file
        /// names.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Tab key to the version that tab was last refreshed for; RefreshActiveTab and
        /// BuildAllForExport compare it with version.
        /// </summary>
        private readonly Dictionary<string, int> tabVersion = new Dictionary<string, int>();
        /// <summary>
        /// Names of records ticked for compatibility; keyed by name, which Save_Click keeps unique
        /// by replacing a record of the same name.
        /// </summary>
        private readonly HashSet<string> compatChecked = new HashSet<string>();
        /// <summary>
        /// Zone settings shared by the whole window; background work copies them into its own
        /// Clock.
        /// </summary>
        private readonly Clock clock = new Clock();
        private List<InterpretationBlock> lastTime;
        private List<InterpretationBlock> lastCompat;
        private List<InterpretationBlock> lastTransit;
        private List<InterpretationBlock> lastSuccess;
        /// <summary>
        /// The transit date fields are prefilled with a birthday only the first time the transit
        /// tab or export needs them, so later edits stay.
        /// </summary>
        private bool transitInitialized;
        private List<DayScore> lastDays;
        /// <summary>Bumped by each best-day search, so only the latest one fills the list.</summary>
        private int successSearch;
        private List<SimilarMatch> lastSimilar;
        /// <summary>
        /// Day picked in the best-day list; while set, the success tab describes that day and
        /// SuccessOpen can move the main moment there.
        /// </summary>
        private DateTime? successPicked;
        private readonly System.Windows.Threading.DispatcherTimer detailsTimer;
        private DateTime local;
        /// <summary>
        /// Incremented by Recompute and Type_Changed; compared against captured tokens and against
        /// tabVersion entries.
        /// </summary>
        private int version;
        /// <summary>
        /// Null until the first successful Recompute; handlers that need a formula return early
        /// while it is null.
        /// </summary>
        private Formula current;
        private List<Record> records;
        private List<DescriptionGroup> lastDescription;
        private List<InterpretationBlock> lastInterpretation;
        private bool expanded;
        private readonly TextWindow textWindow;

        public MainWindow()
        {
            InitializeComponent();

            // Текст — в отдельном окне. Карточка переносится туда
            // вместе со всем, что в ней есть: вкладками и кнопками сохранения.
            ResultArea.Children.Remove(TextCard);
            TextCard.Margin = new Thickness(0);
            ExpandButton.Visibility = Visibility.Collapsed;
            TextRow.Height = new GridLength(0);
            textWindow = new TextWindow();
            textWindow.Body.Content = TextCard;
            // The text window is shown only after loading, so it can be owned by this window and
            // placed against its final position and size.
            Loaded += (s, e) => ShowTextWindow(true);
            // Closing the main window sets AllowClose and closes the text window along with it.
            Closed += (s, e) => { textWindow.AllowClose = true; textWindow.Close(); };

            // Таблицы и формула показываются сразу, а описание и даты появляются,
            // когда успеет отстояться ввод. Период формулы считается здесь же.
            detailsTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            // The tick stops the timer first, so each restart yields exactly one ComputeDetails
            // call.
            detailsTimer.Tick += (s, e) => { detailsTimer.Stop(); ComputeDetails(); };
            TitleBarContent = ThemePicker.Create();
            // A palette change rebuilds the charts, the tables, the best-day rows and the record
            // chips so that brushes fetched at build time pick up the new colours.
            Palette.Changed += (s, e) =>
            {
                // Recompute rebuilds the formula, cosmogram and tables with fresh brushes; the
                // best-day rows and record chips are rebuilt separately below.
                Recompute();
                if (lastDays != null)
                {
                    SuccessList.Children.Clear();
                    foreach (var d in lastDays) SuccessList.Children.Add(DayRow(d));
                }
                RefreshCompatChoices();
            };

            // Records must be loaded before RefreshRecords, because RefreshCompatChoices iterates
            // them.
            records = Records.Load();
            InitTabs();
            RefreshRecords();

            // The first moment is now in the clock's zone, cut to whole seconds; the slider is
            // based on it.
            local = Truncate(clock.FromUtc(DateTime.UtcNow));
            sliderBase = local;
            ShowMoment();
        }

        // Срез долей секунды у момента «сейчас».
        private static DateTime Truncate(DateTime t)
        {
            // Rebuilds the value from its parts, dropping fractions of a second; the result's Kind
            // is Unspecified.
            return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
        }

        // ===================================================================
        // Ввод даты и времени
        // ===================================================================

        private DateTime sliderBase;
        /// <summary>
        /// Set while code writes the input controls, so their change, focus and selection handlers
        /// do not reapply the moment.
        /// </summary>
        private bool suppress;

        private void ShowText_Click(object sender, RoutedEventArgs e)
        {
            ShowTextWindow(false);
        }

        /// <summary>
        /// first sizes and places the text window: at most 1100×620 or the work area minus 40,
        /// centred on the main window and bottom-aligned 30 pixels above its bottom, clamped inside
        /// the work area. On a 1366-wide work area with the main window at Left 100 and Width 1200,
        /// the width is 1100 and the left edge 150.
        /// </summary>
        private void ShowTextWindow(bool first)
        {
            if (textWindow.Owner == null) textWindow.Owner = this;
            if (first)
            {
                var work = SystemParameters.WorkArea;
                textWindow.Width = Math.Min(1100, work.Width - 40);
                textWindow.Height = Math.Min(620, work.Height - 40);
                textWindow.Left = Math.Max(work.Left, Math.Min(work.Right - textWindow.Width, Left + (Width - textWindow.Width) / 2));
                textWindow.Top = Math.Max(work.Top, Math.Min(work.Bottom - textWindow.Height, Top + Height - textWindow.Height - 30));
            }
            // A minimised text window is restored before Show and Activate bring it forward.
            if (textWindow.WindowState == WindowState.Minimized)
                textWindow.WindowState = WindowState.Normal;
            textWindow.Show();
            textWindow.Activate();
        }

        /// <summary>
        /// Writes the moment into the fields under suppress, then redraws; the slider is left as it
        /// is.
        /// </summary>
        private void ShowMoment()
        {
            suppress = true;
            DateBox.Text = local.ToString("dd.MM.yyyy", Inv);
            TimeBox.Text = local.ToString("HH:mm:ss", Inv);
            suppress = false;
            Recompute();
        }

        // Разбирает поля ввода. false — что-то записано не так, момент не меняется.
        private bool ReadInputs()
        {
            DateTime d;
            DateTime t;
            // Two-digit years are accepted too; the invariant calendar maps them to a four-digit
            // year.
            var dateFormats = new[] { "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy", "d.M.yy" };
            var timeFormats = new[] { "HH:mm:ss", "H:mm:ss", "HH:mm", "H:mm", "H" };
            // Years outside 1000–2999 are rejected like unparsable text.
            if (!DateTime.TryParseExact(DateBox.Text.Trim(), dateFormats, Inv, DateTimeStyles.None, out d) || d.Year < 1000 || d.Year > 2999)
            {
                Reject(DateBox);
                return false;
            }
            if (!DateTime.TryParseExact(TimeBox.Text.Trim(), timeFormats, Inv, DateTimeStyles.None, out t))
            {
                Reject(TimeBox);
                return false;
            }
            // The zone is read before the offset: in Moscow mode a bad offset is ignored, in fixed
            // mode it rejects the input.
            clock.UseMoscow = ZoneMoscow.IsChecked == true;
            TimeSpan fixedOffset;
            if (TryParseOffset(OffsetBox.Text, out fixedOffset)) clock.FixedOffset = fixedOffset;
            else if (!clock.UseMoscow) { Reject(OffsetBox); return false; }

            double lat;
            // Commas are accepted as decimal points; an unparsable or out-of-range latitude or
            // longitude is not rejected, it just leaves the previous Ephemeris value in place.
            if (double.TryParse(LatBox.Text.Replace(',', '.'), NumberStyles.Float, Inv, out lat) && Math.Abs(lat) < 89.9)
                Ephemeris.Latitude = lat;
            double lon;
            if (double.TryParse(LonBox.Text.Replace(',', '.'), NumberStyles.Float, Inv, out lon) && Math.Abs(lon) <= 180)
                Ephemeris.Longitude = lon;

            // local changes only when every check has passed; on false the moment shown stays as
            // it was.
            local = d.Date + t.TimeOfDay;
            return true;
        }

        /// <summary>
        /// Accepts forms such as "3", "+3:30", "-5" or "−9:30": hours 0–14 and minutes 0–59, with
        /// any part after a second colon ignored. E.g. "−3:30" gives −03:30:00; "15" fails.
        /// </summary>
        private static bool TryParseOffset(string text, out TimeSpan offset)
        {
            offset = TimeSpan.Zero;
            text = text.Trim().Replace("+", "");
            bool negative = text.StartsWith("-") || text.StartsWith("−");
            text = text.TrimStart('-', '−');
            var parts = text.Split(':');
            int hours;
            int minutes = 0;
            if (!int.TryParse(parts[0], out hours) || hours > 14) return false;
            if (parts.Length > 1 && (!int.TryParse(parts[1], out minutes) || minutes > 59)) return false;
            offset = new TimeSpan(hours, minutes, 0);
            if (negative) offset = -offset;
            return true;
        }

        /// <summary>
        /// Beeps and selects the whole bad field so the user can retype it.
        /// </summary>
        private void Reject(TextBox box)
        {
            System.Media.SystemSounds.Beep.Play();
            box.Focus();
            box.SelectAll();
        }

        /// <summary>
        /// Parses the inputs and restarts the slider from the new moment, resetting it to 0 under
        /// suppress so ValueChanged does not shift again.
        /// </summary>
        private void Apply()
        {
            if (!ReadInputs()) return;
            sliderBase = local;
            suppress = true;
            ShiftSlider.Value = 0;
            suppress = false;
            ShowMoment();
        }

        private void Input_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) Apply();
        }

        private void Input_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Skipped while the code is filling the fields and before the window has loaded.
            if (!suppress && IsLoaded) Apply();
        }

        private void Calculate_Click(object sender, RoutedEventArgs e)
        {
            Apply();
        }

        private void Zone_Changed(object sender, RoutedEventArgs e)
        {
            // Returns until OffsetBox exists, as the zone radio buttons can fire during
            // construction.
            if (OffsetBox == null) return;
            OffsetBox.IsEnabled = ZoneFixed.IsChecked == true;
            // Code that writes a whole moment into the fields sets suppress and applies it once.
            if (!suppress && IsLoaded) Apply();
        }

        private void Now_Click(object sender, RoutedEventArgs e)
        {
            // Inputs are read first so a just-edited zone or offset decides which local "now" is
            // taken.
            if (!ReadInputs()) return;
            local = Truncate(clock.FromUtc(DateTime.UtcNow));
            Moved();
        }

        private void Shift_Click(object sender, RoutedEventArgs e)
        {
            if (!ReadInputs()) return;
            // The button's Tag holds the hour count as an invariant number string, e.g. "-24"
            // moves back one day.
            double hours = double.Parse((string)((Button)sender).Tag, Inv);
            local = Shift(local, TimeSpan.FromHours(hours));
            Moved();
        }

        // Сдвиг за пределы календаря оставляет момент прежним.
        private static DateTime Shift(DateTime t, TimeSpan by)
        {
            try
            {
                // Adding beyond the DateTime range throws ArgumentOutOfRangeException, caught
                // below.
                return t + by;
            }
            catch (ArgumentOutOfRangeException)
            {
                return t;
            }
        }

        // Шаги по формуле: к концу текущего периода плюс секунда
        // или к его началу минус секунда.
        private void PrevFormula_Click(object sender, RoutedEventArgs e) { JumpFormula(false); }

        private void NextFormula_Click(object sender, RoutedEventArgs e) { JumpFormula(true); }

        /// <summary>
        /// Computes the period of the formula for the current moment and targets one second
        /// (1/86400 of a day) past its end or before its start.
        /// </summary>
        private void JumpFormula(bool forward)
        {
            if (!ReadInputs()) return;
            Period period = Formula.Compute(clock.ToUtc(local)).FormulaTime();
            double t = forward ? period.End + 1.0 / 86400 : period.Start - 1.0 / 86400;
            // A period with no finite or sensible bound leaves the moment unchanged.
            if (double.IsNaN(t) || double.IsInfinity(t) || Math.Abs(t) > 1e8) return;
            // Только секунды: уезжать в устоявшуюся миллисекунду нельзя — после неё
            // следующий шаг в ту же сторону отскакивал назад, и «далее» не ехал.
            local = Truncate(clock.FromUtc(AstroMath.DateFromJulianDay(t)));
            // If the truncated second still lies before the period end, one more second is added
            // so the jump lands in the next formula.
            if (forward && clock.ToUtc(local) < AstroMath.DateFromJulianDay(period.End)) local = local.AddSeconds(1);
            Moved();
        }

        /// <summary>
        /// Same as the tail of Apply, for handlers that have already set local themselves.
        /// </summary>
        private void Moved()
        {
            sliderBase = local;
            suppress = true;
            ShiftSlider.Value = 0;
            suppress = false;
            ShowMoment();
        }

        private void DateBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!ReadInputs()) return;
            // The character under the mouse picks the field of "dd.MM.yyyy": index 0–2 steps days,
            // 3–5 months, later years; AddMonths clamps the day, so 31.01 plus one month gives the
            // last day of February.
            int pos = DateBox.GetCharacterIndexFromPoint(e.GetPosition(DateBox), true);
            int step = e.Delta > 0 ? 1 : -1;
            try
            {
                if (pos <= 2) local = local.AddDays(step);
                else if (pos <= 5) local = local.AddMonths(step);
                else local = local.AddYears(step);
            }
            catch (ArgumentOutOfRangeException) { }
            // Marked handled so the wheel changes the date instead of scrolling the panel.
            e.Handled = true;
            Moved();
        }

        private void TimeBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!ReadInputs()) return;
            // Same field choice for "HH:mm:ss": hours, minutes, then seconds; steps past the
            // calendar limits leave the moment as it was.
            int pos = TimeBox.GetCharacterIndexFromPoint(e.GetPosition(TimeBox), true);
            int step = e.Delta > 0 ? 1 : -1;
            if (pos <= 2) local = Shift(local, TimeSpan.FromHours(step));
            else if (pos <= 5) local = Shift(local, TimeSpan.FromMinutes(step));
            else local = Shift(local, TimeSpan.FromSeconds(step));
            e.Handled = true;
            Moved();
        }

        private void ShiftSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (suppress || !IsLoaded) return;
            // The slider value is a whole-hour offset from sliderBase, not from the previous
            // slider position, so dragging back to 0 returns to the base moment.
            local = Shift(sliderBase, TimeSpan.FromHours(Math.Round(e.NewValue)));
            double hours = Math.Round(e.NewValue);
            ShiftLabel.Text = hours == 0 ? "Сдвиг времени" : "Сдвиг: " + (hours > 0 ? "+" : "−") + FormatShift(Math.Abs(hours));
            suppress = true;
            DateBox.Text = local.ToString("dd.MM.yyyy", Inv);
            TimeBox.Text = local.ToString("HH:mm:ss", Inv);
            suppress = false;
            // Recompute is called directly because the fields were just written here.
            Recompute();
        }

        /// <summary>
        /// Splits whole hours into days and remaining hours, e.g. 50 gives "2 сут 2 ч", 48 gives "2
        /// сут" and 5 gives "5 ч".
        /// </summary>
        private static string FormatShift(double hours)
        {
            int days = (int)(hours / 24);
            int rest = (int)(hours % 24);
            return (days > 0 ? days + " сут " : "") + (rest > 0 || days == 0 ? rest + " ч" : "");
        }

        private void ShiftSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // After a drag the reached moment becomes the new base and the slider returns to 0, so
            // the next drag starts from there.
            sliderBase = local;
            suppress = true;
            ShiftSlider.Value = 0;
            suppress = false;
            ShiftLabel.Text = "Сдвиг времени";
        }

        // ===================================================================
        // Вычисления
        // ===================================================================

        private void Gender_Changed(object sender, RoutedEventArgs e)
        {
            if (suppress || !IsLoaded) return;
            // Gender enters only through CurrentPerson in compatibility, so the active tab is
            // refreshed without bumping the version.
            RefreshActiveTab(true);
        }

        // ===================================================================
        // Совместимость
        // ===================================================================

        private void RefreshCompatChoices()
        {
            // Returns while the chip panel does not exist yet; afterwards the chips are rebuilt
            // from records each time.
            if (CompatRecords == null) return;
            CompatRecords.Children.Clear();
            // Ticks for names no longer among the records are dropped.
            compatChecked.IntersectWith(records.Select(r => r.Name));
            foreach (var r in records)
            {
                var rec = r;
                // IsChecked is set before the handlers are attached, so rebuilding the chips
                // triggers no refresh.
                var box = new CheckBox
                {
                    Style = (Style)FindResource("ToggleChip"),
                    Content = r.Name + (r.Gender == Gender.Male ? " ♂" : r.Gender == Gender.Female ? " ♀" : ""),
                    IsChecked = compatChecked.Contains(r.Name),
                    FontFamily = new FontFamily("Segoe UI, Segoe UI Symbol"),
                    ToolTip = r.Local.ToString("dd.MM.yyyy HH:mm:ss", Inv),
                };
                box.Checked += (s, e) => { compatChecked.Add(rec.Name); RefreshActiveTab(true); };
                box.Unchecked += (s, e) => { compatChecked.Remove(rec.Name); RefreshActiveTab(true); };
                CompatRecords.Children.Add(box);
            }
            if (records.Count == 0)
                CompatRecords.Children.Add(Hint("Сохранённых записей пока нет. Введите дату человека, дайте имя и нажмите «Сохранить» — он появится здесь."));
        }

        /// <summary>
        /// Each record's formula uses that record's own zone settings, independent of the main
        /// clock.
        /// </summary>
        private static Formula FormulaOf(Record r)
        {
            var clk = new Clock { UseMoscow = r.UseMoscow, FixedOffset = r.Offset };
            return Formula.Compute(clk.ToUtc(r.Local));
        }

        // Текущий человек — то, что сейчас в окне: формулу можно считать до
        // сохранения, и синастрия уже будет видна.
        private Person CurrentPerson()
        {
            string name = NameBox.Text.Trim();
            // The unsaved formula on screen takes part as "me", with a default name when the name
            // box is blank.
            return new Person { Name = name.Length > 0 ? name : "Эта формула", Formula = current, Gender = SelectedGender };
        }

        private void RefreshCompat()
        {
            Person me = CurrentPerson();
            var chosen = records.Where(r => compatChecked.Contains(r.Name)).ToList();
            if (chosen.Count == 0)
            {
                lastCompat = null;
                CompatHost.Children.Clear();
                CompatHost.Children.Add(Hint("Отметьте одну запись — получится разбор пары с формулой в главном окне. Отметьте несколько — добавится разбор коллектива. Пол каждого указывается при сохранении записи."));
                return;
            }
            // Captured so a newer moment discards this result; ticking chips alone does not change
            // version.
            int token = version;
            System.Threading.Tasks.Task.Run(() =>
            {
                var people = chosen.Select(r => new Person { Name = r.Name, Formula = FormulaOf(r), Gender = r.Gender }).ToList();
                var blocks = new List<InterpretationBlock>();
                bool first = true;
                foreach (var other in people)
                {
                    // Запись с тем же именем и моментом рождения — это, скорее всего,
                    // та же формула: синастрию с собой не описывают.
                    if (other.Name == me.Name && other.Formula.Utc == me.Formula.Utc) continue;
                    // first is true only for the first pair actually added.
                    blocks.AddRange(Compatibility.Pair(me, other, first));
                    first = false;
                }
                // The group analysis starts once two records are ticked, even if one of them is
                // the shown person; that person is then skipped so "me" is not listed twice.
                if (people.Count >= 2)
                {
                    var all = new List<Person> { me };
                    all.AddRange(people.Where(o => o.Name != me.Name || o.Formula.Utc != me.Formula.Utc));
                    blocks.AddRange(Compatibility.Group(all));
                }
                return blocks;
            }).ContinueWith(t =>
            {
                if (token != version) return;
                if (t.IsFaulted) { ShowError(CompatHost, t.Exception); return; }
                lastCompat = t.Result;
                RenderBlocks(CompatHost, t.Result, null);
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        private static void ShowError(StackPanel host, AggregateException ex)
        {
            // GetBaseException gives the innermost exception's message, not the AggregateException
            // wrapper.
            host.Children.Clear();
            host.Children.Add(new TextBlock
            {
                Text = "Ошибка расчёта: " + ex.GetBaseException().Message,
                TextWrapping = TextWrapping.Wrap,
                Foreground = B("RetroBrush"),
            });
        }

        // ===================================================================
        // Транзиты
        // ===================================================================

        private void SetTransit(DateTime t)
        {
            TransitDateBox.Text = t.ToString("dd.MM.yyyy", Inv);
            TransitTimeBox.Text = t.ToString("HH:mm:ss", Inv);
        }

        private void TransitYear_Click(object sender, RoutedEventArgs e)
        {
            // Tag 0 means "this year"; other values step from the year in the transit fields,
            // falling back to the current year if they do not parse.
            int delta = int.Parse((string)((Button)sender).Tag, Inv);
            DateTime current;
            int year = DateTime.Today.Year;
            if (delta != 0 && ReadTransit(out current)) year = current.Year + delta;
            // Transit years start at the birth year; above 2999 the click does nothing.
            if (year < local.Year) year = local.Year;
            if (year > 2999) return;
            SetTransit(Transit.Birthday(local, year));
            RefreshActiveTab(true);
        }

        private void TransitToday_Click(object sender, RoutedEventArgs e)
        {
            SetTransit(Truncate(clock.FromUtc(DateTime.UtcNow)));
            RefreshActiveTab(true);
        }

        private void TransitCalc_Click(object sender, RoutedEventArgs e)
        {
            RefreshActiveTab(true);
        }

        private void TransitBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) RefreshActiveTab(true);
        }

        private bool ReadTransit(out DateTime t)
        {
            t = default(DateTime);
            DateTime date;
            DateTime time;
            // Only four-digit years are accepted here, unlike the main date field.
            var dateFormats = new[] { "dd.MM.yyyy", "d.M.yyyy" };
            var timeFormats = new[] { "HH:mm:ss", "H:mm:ss", "HH:mm", "H:mm", "H" };
            if (!DateTime.TryParseExact(TransitDateBox.Text.Trim(), dateFormats, Inv, DateTimeStyles.None, out date))
            { Reject(TransitDateBox); return false; }
            if (!DateTime.TryParseExact(TransitTimeBox.Text.Trim(), timeFormats, Inv, DateTimeStyles.None, out time))
            { Reject(TransitTimeBox); return false; }
            t = date.Date + time.TimeOfDay;
            return true;
        }

        private void RefreshTransit()
        {
            DateTime trLocal;
            if (!transitInitialized)
            {
                transitInitialized = true;
                // First use fills the fields with the birthday in the later of the birth year and
                // the current year, capped at 2999.
                int y = Math.Max(local.Year, DateTime.Today.Year);
                SetTransit(Transit.Birthday(local, Math.Min(2999, y)));
            }
            if (!ReadTransit(out trLocal)) return;
            Formula natal = current;
            var clk = new Clock { UseMoscow = clock.UseMoscow, FixedOffset = clock.FixedOffset };
            // A transit on the birth month and day of another year counts as a birthday.
            bool birthday = trLocal.Month == local.Month && trLocal.Day == local.Day && trLocal.Year != local.Year;

            int token = version;
            System.Threading.Tasks.Task.Run(() =>
            {
                // The transit formula and its analysis are computed off the UI thread with the
                // copied clock.
                Formula tr = Formula.Compute(clk.ToUtc(trLocal));
                return Tuple.Create(tr, Transit.Build(natal, tr, trLocal, birthday));
            }).ContinueWith(t =>
            {
                if (token != version) return;
                if (t.IsFaulted) { ShowError(TransitHost, t.Exception); return; }
                var box = FormulaView.Build(t.Result.Item1);
                // The transit formula may grow to 1.2 times its natural size.
                TransitFormulaBox.MaxWidth = box.Width * 1.2;
                TransitFormulaBox.MaxHeight = box.Height * 1.2;
                TransitFormulaHost.Content = box;
                lastTransit = t.Result.Item2;
                RenderBlocks(TransitHost, t.Result.Item2, null);
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        private List<Astro.Body> WantedPlanets()
        {
            // Each planet chip's Tag holds its Astro.Body, set in InitTabs.
            return SuccessPlanets.Children.OfType<CheckBox>()
                .Where(c => c.IsChecked == true).Select(c => (Astro.Body)c.Tag).ToList();
        }

        // ===================================================================
        // Успех — поиск лучших дней
        // ===================================================================

        private void RefreshSuccess()
        {
            // Runs synchronously. Without a picked day it describes the shown moment with no
            // reference; with one, it describes that day's formula and uses the shown formula as
            // reference only when SuccessNatal is checked.
            var wanted = WantedPlanets();
            Formula natal = current;
            DateTime shown = local;
            Formula reference = SuccessNatal.IsChecked == true ? current : null;
            if (successPicked != null)
            {
                shown = successPicked.Value;
                natal = Formula.Compute(clock.ToUtc(shown));
            }
            else reference = null;

            lastSuccess = Success.Build(natal, reference, wanted, shown);
            RenderBlocks(SuccessHost, lastSuccess, null);
        }

        private void SuccessSearch_Click(object sender, RoutedEventArgs e)
        {
            DateTime fromDate;
            if (!DateTime.TryParseExact(SuccessFromBox.Text.Trim(), new[] { "dd.MM.yyyy", "d.M.yyyy" }, Inv, DateTimeStyles.None, out fromDate))
            { Reject(SuccessFromBox); return; }
            DateTime fromTime;
            if (!DateTime.TryParseExact(SuccessTimeBox.Text.Trim(), new[] { "HH:mm", "H:mm", "HH:mm:ss", "H" }, Inv, DateTimeStyles.None, out fromTime))
            { Reject(SuccessTimeBox); return; }
            int days;
            // The number of days must be 1–3660.
            if (!int.TryParse(SuccessDaysBox.Text.Trim(), out days) || days < 1 || days > 3660)
            { Reject(SuccessDaysBox); return; }

            var wanted = WantedPlanets();
            Formula natal = SuccessNatal.IsChecked == true ? current : null;
            var clk = new Clock { UseMoscow = clock.UseMoscow, FixedOffset = clock.FixedOffset };
            DateTime start = fromDate.Date + fromTime.TimeOfDay;
            SuccessStatus.Text = "ищу…";
            SuccessList.Children.Clear();
            // The rows on screen are always lastDays': a theme change mid-search rebuilds none.
            lastDays = null;
            // A dedicated counter, so moving the moment does not cancel a search; only a newer
            // search does.
            int token = ++successSearch;
            System.Threading.Tasks.Task.Run(() => Success.Scan(start, days, clk.ToUtc, natal, wanted))
                .ContinueWith(t =>
                {
                    if (token != successSearch) return;
                    SuccessStatus.Text = "";
                    if (t.IsFaulted) { ShowError(SuccessList, t.Exception); return; }
                    // Only the first 40 results are listed, and the status shows how many were
                    // found in total.
                    var list = t.Result.Take(40).ToList();
                    lastDays = list;
                    SuccessStatus.Text = "лучшие " + list.Count + " из " + t.Result.Count;
                    foreach (var d in list) SuccessList.Children.Add(DayRow(d));
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        // Строка дня — сводка: баллы, дата, планеты в центре и знак Луны;
        // в подсказке — что за и что против. Щелчок показывает разбор этого дня.
        private UIElement DayRow(DayScore d)
        {
            // The glyphs of planets with orbit 0 make up the day's centre.
            string center = string.Join(" ", Formula.Planets.Where(p => d.Formula[p].Orbit == 0).Select(p => Names.BodyGlyph[(int)p]));
            var text = new TextBlock { FontFamily = new FontFamily("Segoe UI, Segoe UI Symbol"), FontSize = 13.5, TextWrapping = TextWrapping.Wrap };
            // Points carry a sign, with a Unicode minus for negatives; zero prints without a sign
            // and takes the non-positive colour.
            text.Inlines.Add(new Run((d.Points > 0 ? "+" : d.Points < 0 ? "−" : "") + Math.Abs(d.Points) + "  ")
            {
                Foreground = d.Points > 0 ? B("GoldBrush") : B("RetroBrush"),
                FontWeight = FontWeights.SemiBold,
            });
            text.Inlines.Add(new Run(d.Local.ToString("dd.MM.yyyy ddd", CultureInfo.GetCultureInfo("ru-RU")) + "   ") { Foreground = B("TextBrush") });
            text.Inlines.Add(new Run(center + "   ☽" + Names.SignGlyph[d.Formula[Astro.Body.Moon].Sign]) { Foreground = B("DirectBrush") });

            // Tooltip lists the reasons for with "+" and against with "−", one per line.
            string tip = string.Join("\n", d.Plus.Select(x => "+ " + x).Concat(d.Minus.Select(x => "− " + x)));
            return ClickRow(text, tip, () =>
            {
                // Picking a day shows the open button and forces the success tab to describe that
                // day.
                successPicked = d.Local;
                SuccessOpen.Visibility = Visibility.Visible;
                RefreshActiveTab(true);
            });
        }

        private void SuccessOpen_Click(object sender, RoutedEventArgs e)
        {
            if (successPicked == null) return;
            local = successPicked.Value;
            successPicked = null;
            SuccessOpen.Visibility = Visibility.Collapsed;
            // The name is cleared because the picked day is not a saved person.
            NameBox.Text = "";
            Moved();
        }

        // ===================================================================
        // Похожие формулы
        // ===================================================================

        private void RefreshSimilar()
        {
            var f = current;
            int token = version;
            // The waiting hint appears only when the list is empty, so an earlier list stays until
            // the new one arrives.
            if (SimilarHost.Children.Count == 0)
                SimilarHost.Children.Add(Hint("считаю формулы известных людей…"));
            System.Threading.Tasks.Task.Run(() => Famous.Similar(f, 40))
                .ContinueWith(t =>
                {
                    if (token != version) return;
                    if (t.IsFaulted) { ShowError(SimilarHost, t.Exception); return; }
                    SimilarHost.Children.Clear();
                    lastSimilar = t.Result;
                    // An empty result shows an explanatory hint instead of rows.
                    if (t.Result.Count == 0)
                        SimilarHost.Children.Add(Hint("Ни у кого из известных людей нет общих планет в центре с этой формулой."));
                    foreach (var m in t.Result) SimilarHost.Children.Add(SimilarRow(m));
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        private UIElement SimilarRow(SimilarMatch m)
        {
            FamousPerson p = m.Person;
            var text = new TextBlock { FontFamily = new FontFamily("Segoe UI, Segoe UI Symbol"), FontSize = 13.5, TextWrapping = TextWrapping.Wrap };
            text.Inlines.Add(new Run(p.Name) { Foreground = B("TextBrush"), FontWeight = FontWeights.SemiBold });
            text.Inlines.Add(new Run("   " + p.Date.ToString("dd.MM.yyyy", Inv) + (p.MoonUncertain ? " ≈" : "")) { Foreground = B("DimBrush") });
            text.Inlines.Add(new Run("   общее в центре: " + string.Join(" ", m.Common.Select(b => Names.BodyGlyph[(int)b]))) { Foreground = B("DirectBrush") });
            // "Same formula" takes precedence over "same centre" when both flags are set.
            string extra = m.SameFormula ? "   — та же формула" : m.SameCenter ? "   — тот же центр" : "";
            if (extra.Length > 0) text.Inlines.Add(new Run(extra) { Foreground = B("GoldBrush") });

            string planets = string.Join(" ", Formula.Planets.Where(b => p.Formula[b].Orbit == 0).Select(b => Names.BodyGlyph[(int)b]));
            return ClickRow(text, "Центр: " + planets + "\nЩелчок — открыть формулу (12:00 по Москве)", () =>
            {
                // У известных людей есть только дата: время берётся 12:00 по Москве.
                suppress = true;
                ZoneMoscow.IsChecked = true;
                ZoneFixed.IsChecked = false;
                OffsetBox.IsEnabled = false;
                NameBox.Text = p.Name;
                GenderUnknown.IsChecked = true;
                TypeUnknown.IsChecked = true;
                suppress = false;
                // Set directly because Moved does not call ReadInputs to read the zone radio
                // buttons.
                clock.UseMoscow = true;
                // Only the date is known, so the moment is noon of that day in Moscow time.
                local = p.Date.AddHours(12);
                Moved();
            });
        }

        // Запись таблицы, по которой кликают: фон показывает, что это не текст,
        // подсказка объясняет, куда выведет щелчок.
        private static Border ClickRow(UIElement content, string tip, Action click)
        {
            var row = new Border
            {
                Child = content,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = Cursors.Hand,
                ToolTip = tip,
            };
            // Resource references, unlike B, follow theme changes without rebuilding the row.
            row.SetResourceReference(Border.BackgroundProperty, "Theme.Item.Hover");
            row.SetResourceReference(Border.BorderBrushProperty, "Theme.Button.Border");
            row.MouseEnter += (s, e) => row.SetResourceReference(Border.BackgroundProperty, "Theme.Caption.Hover");
            row.MouseLeave += (s, e) => row.SetResourceReference(Border.BackgroundProperty, "Theme.Item.Hover");
            // The click action runs on mouse-up anywhere on the row.
            row.MouseLeftButtonUp += (s, e) => click();
            return row;
        }

        // ===================================================================
        // Вывод
        // ===================================================================

        private void InitTabs()
        {
            // One toggle chip per planet for the best-day search; toggling forces the active tab
            // to refresh.
            foreach (var b in Formula.Planets)
            {
                var box = new CheckBox
                {
                    Style = (Style)FindResource("ToggleChip"),
                    Content = Names.BodyGlyph[(int)b] + " " + Names.Body[(int)b],
                    Tag = b,
                    FontFamily = new FontFamily("Segoe UI, Segoe UI Symbol"),
                    ToolTip = Methods.Planet(b, "success", "tasks"),
                };
                box.Checked += (s, e) => { RefreshActiveTab(true); };
                box.Unchecked += (s, e) => { RefreshActiveTab(true); };
                SuccessPlanets.Children.Add(box);
            }
            // The search starts from today by default.
            SuccessFromBox.Text = DateTime.Today.ToString("dd.MM.yyyy", Inv);
        }

        private string ActiveTab
        {
            get
            {
                if (TabTime.IsChecked == true) return "time";
                if (TabCompat.IsChecked == true) return "compat";
                if (TabTransit.IsChecked == true) return "transit";
                if (TabSuccess.IsChecked == true) return "success";
                if (TabSimilar.IsChecked == true) return "similar";
                // "text" also stands for the interpretation tab: both are filled by
                // ComputeDetails, so RefreshActiveTab has no case for them.
                return "text";
            }
        }

        private void RefreshActiveTab(bool force)
        {
            if (current == null) return;
            string tab = ActiveTab;
            int done;
            // A non-forced refresh is skipped when the tab was already built for this version.
            if (!force && tabVersion.TryGetValue(tab, out done) && done == version) return;
            // Recorded before the work starts, so asynchronous tabs are not restarted while their
            // task is running.
            tabVersion[tab] = version;
            switch (tab)
            {
                case "compat": RefreshCompat(); break;
                case "transit": RefreshTransit(); break;
                case "success": RefreshSuccess(); break;
                case "similar": RefreshSimilar(); break;
            }
        }

        private string CurrentTab
        {
            get
            {
                // Unlike ActiveTab, tells the interpretation tab apart, since its copy and save
                // text differ from the description.
                if (TabInterpretation.IsChecked == true) return "interp";
                return ActiveTab;
            }
        }

        /// <summary>
        /// Plain text for one tab from the last computed results; tabs never computed give an empty
        /// string after Trim.
        /// </summary>
        private string TabText(string tab)
        {
            var s = new System.Text.StringBuilder();
            switch (tab)
            {
                case "text": s.Append(DescriptionText()); break;
                case "time": s.Append(Plain(lastTime)); break;
                case "interp": s.Append(Plain(lastInterpretation)); break;
                case "compat": s.Append(Plain(lastCompat)); break;
                case "transit": s.Append(Plain(lastTransit)); break;
                case "success":
                    // The best-day list, if any, comes before the success analysis, each day with
                    // its points, date, centre and reasons.
                    if (lastDays != null && lastDays.Count > 0)
                    {
                        s.AppendLine("ЛУЧШИЕ ДНИ");
                        foreach (var d in lastDays)
                            s.AppendLine((d.Points > 0 ? "+" : d.Points < 0 ? "−" : "") + Math.Abs(d.Points) + "  "
                                + d.Local.ToString("dd.MM.yyyy HH:mm", Inv) + "  центр: "
                                + string.Join(" ", Formula.Planets.Where(p => d.Formula[p].Orbit == 0).Select(p => Names.Body[(int)p]))
                                + (d.Plus.Count > 0 ? ";  за: " + string.Join("; ", d.Plus) : "")
                                + (d.Minus.Count > 0 ? ";  против: " + string.Join("; ", d.Minus) : ""));
                        s.AppendLine();
                    }
                    s.Append(Plain(lastSuccess));
                    break;
                case "similar":
                    if (lastSimilar != null)
                        foreach (var m in lastSimilar)
                            s.AppendLine(m.Person.Name + "  " + m.Person.Date.ToString("dd.MM.yyyy", Inv) + (m.Person.MoonUncertain ? " ≈" : "")
                                + "  общее в центре: " + string.Join(", ", m.Common.Select(b => Names.Body[(int)b]))
                                + (m.SameFormula ? " — та же формула" : m.SameCenter ? " — тот же центр" : ""));
                    break;
            }
            return s.ToString().Trim();
        }

        // Сохранение не показывает вкладки: перед записью считается всё, чего
        // бы ещё не было. Неважно, что из этого посмотрел человек, — в файле всё.
        private void BuildAllForExport()
        {
            if (current == null) return;
            // Stale or missing transit, success and similar results are recomputed synchronously;
            // compatibility is exported as last shown.
            if (lastTransit == null || !tabVersion.ContainsKey("transit") || tabVersion["transit"] != version)
            {
                if (!transitInitialized)
                {
                    transitInitialized = true;
                    // Same first-use birthday prefill as RefreshTransit.
                    SetTransit(Transit.Birthday(local, Math.Min(2999, Math.Max(local.Year, DateTime.Today.Year))));
                }
                DateTime trLocal;
                if (ReadTransit(out trLocal))
                {
                    bool bd = trLocal.Month == local.Month && trLocal.Day == local.Day && trLocal.Year != local.Year;
                    lastTransit = Transit.Build(current, Formula.Compute(clock.ToUtc(trLocal)), trLocal, bd);
                }
            }
            if (lastSuccess == null || !tabVersion.ContainsKey("success") || tabVersion["success"] != version)
                lastSuccess = Success.Build(current, null, WantedPlanets(), local);
            if (lastSimilar == null || !tabVersion.ContainsKey("similar") || tabVersion["similar"] != version)
                lastSimilar = Famous.Similar(current, 40);
        }

        private void CopyText_Click(object sender, RoutedEventArgs e)
        {
            string text = TabText(CurrentTab);
            // Nothing to copy gives a beep instead of an empty clipboard.
            if (text.Length == 0) { System.Media.SystemSounds.Beep.Play(); return; }
            try
            {
                // The clipboard can be held by another process; the COMException this raises
                // becomes a beep.
                Clipboard.SetText(Header() + "\r\n" + TabTitle[CurrentTab].ToUpper() + "\r\n\r\n" + text);
            }
            catch (System.Runtime.InteropServices.COMException) { System.Media.SystemSounds.Beep.Play(); }
        }

        private void SaveText_Click(object sender, RoutedEventArgs e)
        {
            string tab = CurrentTab;
            string text = TabText(tab);
            if (text.Length == 0) { System.Media.SystemSounds.Beep.Play(); return; }
            WriteFile(TabTitle[tab], Header() + "\r\n" + TabTitle[tab].ToUpper() + "\r\n\r\n" + text);
        }

        private void SaveAll_Click(object sender, RoutedEventArgs e)
        {
            BuildAllForExport();
            var s = new System.Text.StringBuilder();
            s.AppendLine(Header()).AppendLine();
            // Sections follow this fixed order; tabs with no text are left out.
            foreach (string tab in new[] { "text", "interp", "time", "compat", "transit", "success", "similar" })
            {
                string text = TabText(tab);
                if (text.Length == 0) continue;
                s.AppendLine(TabTitle[tab].ToUpper()).AppendLine().AppendLine(text).AppendLine().AppendLine();
            }
            WriteFile("все вкладки", s.ToString());
        }

        private void WriteFile(string what, string content)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Текст|*.txt",
                FileName = "Формула Души " + local.ToString("yyyy-MM-dd HH-mm-ss", Inv) + " — " + what + ".txt",
            };
            // The dialog is owned by the text window when it is visible, so it opens over the
            // window the user is working in.
            if (dialog.ShowDialog(textWindow.IsVisible ? textWindow : this) != true) return;
            // Encoding.UTF8 writes a byte-order mark before the text.
            System.IO.File.WriteAllText(dialog.FileName, content, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Keys must match the strings from CurrentTab and the export list; a missing key would
        /// throw in copy and save.
        /// </summary>
        private static readonly Dictionary<string, string> TabTitle = new Dictionary<string, string>
        {
            { "text", "Описание" }, { "interp", "Толкование" }, { "time", "Космическое время" },
            { "compat", "Совместимость" }, { "transit", "Транзит" }, { "success", "Успех" }, { "similar", "Похожие формулы" },
        };

        // ===================================================================
        // Сохранённые записи и картинка
        // ===================================================================

        private void RefreshRecords()
        {
            // Clearing ItemsSource first makes the list box re-read the plain List, which raises
            // no change notifications.
            RecordsBox.ItemsSource = null;
            RecordsBox.ItemsSource = records;
            RefreshCompatChoices();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!ReadInputs()) return;
            string name = NameBox.Text.Trim();
            // A blank name becomes "Формула" plus the moment, so saving never creates an empty
            // name.
            if (name.Length == 0) name = "Формула " + local.ToString("dd.MM.yyyy HH:mm", Inv);
            var r = new Record
            {
                Name = name,
                Local = local,
                UseMoscow = clock.UseMoscow,
                Offset = clock.FixedOffset,
                Latitude = Ephemeris.Latitude,
                Longitude = Ephemeris.Longitude,
                Type = SelectedType,
                Gender = SelectedGender,
            };
            // A record with the same name is replaced, which keeps names unique for the
            // compatibility ticks.
            records.RemoveAll(x => x.Name == name);
            records.Add(r);
            records.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            Records.Save(records);
            RefreshRecords();
            suppress = true;
            // Selecting the new record under suppress keeps the selection handler from reapplying
            // it.
            RecordsBox.SelectedItem = r;
            suppress = false;
        }

        private void RecordsBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (suppress) return;
            var r = RecordsBox.SelectedItem as Record;
            if (r == null) return;
            // All fields are written under suppress so none of their handlers fire, then Apply
            // parses and shows the moment once.
            suppress = true;
            NameBox.Text = r.Name;
            ZoneMoscow.IsChecked = r.UseMoscow;
            ZoneFixed.IsChecked = !r.UseMoscow;
            OffsetBox.IsEnabled = !r.UseMoscow;
            // Converted to the form TryParseOffset reads, e.g. "−3:30" becomes "-3:30" and "+5:00"
            // becomes "5:00".
            OffsetBox.Text = FormatOffset(r.Offset).TrimStart('+').Replace("−", "-");
            LatBox.Text = r.Latitude.ToString(Inv);
            LonBox.Text = r.Longitude.ToString(Inv);
            DateBox.Text = r.Local.ToString("dd.MM.yyyy", Inv);
            TimeBox.Text = r.Local.ToString("HH:mm:ss", Inv);
            TypeUnknown.IsChecked = r.Type == PersonType.Unknown;
            TypeSolar.IsChecked = r.Type == PersonType.Solar;
            TypeLunar.IsChecked = r.Type == PersonType.Lunar;
            GenderUnknown.IsChecked = r.Gender == Gender.Unknown;
            GenderMale.IsChecked = r.Gender == Gender.Male;
            GenderFemale.IsChecked = r.Gender == Gender.Female;
            suppress = false;
            Apply();
        }

        private void DeleteRecord_Click(object sender, RoutedEventArgs e)
        {
            var r = RecordsBox.SelectedItem as Record;
            if (r == null) return;
            records.Remove(r);
            Records.Save(records);
            // RefreshRecords also prunes the deleted name from the compatibility ticks.
            RefreshRecords();
        }

        // Снимок области результатов: фон окна и VisualBrush рисуются в DrawingVisual,
        // а тот — в картинку с двойным разрешением.
        private void ExportImage_Click(object sender, RoutedEventArgs e)
        {
            // Snapshot of the result area as a PNG; the dialog comes first, so cancelling renders
            // nothing.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Картинка PNG|*.png",
                FileName = "Формула Души " + local.ToString("yyyy-MM-dd HH-mm-ss", Inv) + ".png",
            };
            if (dialog.ShowDialog(this) != true) return;
            var area = ResultArea;
            double w = area.ActualWidth, h = area.ActualHeight;
            double scale = 2;
            var bg = (Brush)FindResource("Theme.Window.Background");
            var drawing = new System.Windows.Media.DrawingVisual();
            using (var dc = drawing.RenderOpen())
            {
                // The theme background is drawn first so transparent parts of the area are not
                // left empty in the PNG.
                dc.DrawRectangle(bg, null, new Rect(0, 0, w, h));
                dc.DrawRectangle(new System.Windows.Media.VisualBrush(area), null, new Rect(0, 0, w, h));
            }
            // Twice the size at 192 DPI keeps the layout scale while doubling the detail, e.g. an
            // 800×600 area gives a 1600×1200 image.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)(w * scale), (int)(h * scale), 96 * scale, 96 * scale,
                System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(drawing);
            var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
            png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using (var stream = System.IO.File.Create(dialog.FileName)) png.Save(stream);
        }
    }
}

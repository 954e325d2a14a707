/*
 * Builds a fixed-size WPF Canvas that draws one Formula as a round chart. The chart has a tinted
 * band of twelve sign sectors, a tick scale, seven strength rings, a glowing core, and a dot for
 * each planet and each available fictive point. All positions go through P, which turns a
 * longitude and a radius into canvas coordinates around one center. Build collects the bodies into
 * Mark records and lets Spread nudge their longitudes apart. It then adds rays, core and dots in
 * that order, because later children paint over earlier ones.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SoulFormula.Astro;
using SoulFormula.Core;

namespace SoulFormula.UI
{
    /// <summary>Стилизация космограммы: эклиптика, знаки, градусная сетка, 7 концентрических кругов силы (29px), тело в радиусе силы. Координаты в системе 564×564 (центр 282,282).</summary>
    public static class CosmogramView
    {
        /// <summary>
        /// The band between ROuter = 272 and RSigns - 24 = 238 holds the signs; RCore and RStep set
        /// the strength rings.
        /// </summary>
        private const double Size = 564, C = 282, ROuter = 272, RSigns = 262, RAge = 250, RCore = 58, RStep = 29;

        private static readonly Color[] ElementBase = {
            Color.FromRgb(255, 134, 94), Color.FromRgb(134, 224, 143), Color.FromRgb(255, 227, 122), Color.FromRgb(111, 184, 255),
        };
        /// <summary>Цвета стихий из базы, выровненные к читаемости (свои для тёмной / светлой темы).</summary>
        private static Color[] ElementColors => ElementBase.Select(Palette.Readable).ToArray();

        /// <summary>
        /// Longitude 0 lies left of the center, and angles grow counterclockwise on screen because
        /// y points down: P(0, 100) = (182, 282) and P(90, 100) = (282, 382).
        /// </summary>
        private static Point P(double lon, double r)
        {
            double a = lon * Math.PI / 180;
            return new Point(C - r * Math.Cos(a), C + r * Math.Sin(a));
        }
        /// <summary>
        /// Strength s maps to 58 + 29·s, so 0 gives 58 and 6 gives 232; both the rings and the
        /// planet positions use this.
        /// </summary>
        private static double StrengthRadius(int s) => RCore + s * RStep;

        public static Canvas Build(Formula f)
        {
            var canvas = new Canvas { Width = Size, Height = Size };
            var ec = ElementColors;
            Color text = Palette.Text, dim = Palette.TextDim, gold = Palette.Accent, bg = Palette.Back;

            // Sign i spans 30·i to 30·i + 30 degrees. Its glow is transparent up to 86% of ROuter
            // (about 234 px) and peaks at 95%.
            for (int i = 0; i < 12; i++)
            {
                Color el = ec[i % 4];
                canvas.Children.Add(Sector(i * 30, i * 30 + 30, RSigns - 24, ROuter, new RadialGradientBrush
                {
                    MappingMode = BrushMappingMode.Absolute, Center = new Point(C, C), GradientOrigin = new Point(C, C), RadiusX = ROuter, RadiusY = ROuter,
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(0, el.R, el.G, el.B), 0.86),
                        new GradientStop(Color.FromArgb(64, el.R, el.G, el.B), 0.95),
                        new GradientStop(Color.FromArgb(22, el.R, el.G, el.B), 1.0),
                    },
                }));
                var glyph = Label(Names.SignGlyph[i], P(i * 30 + 15, RSigns - 7), 20, el, glow: true);
                glyph.ToolTip = Names.Sign[i];
                canvas.Children.Add(glyph);
            }

            canvas.Children.Add(Circle(ROuter, Palette.WithAlpha(text, 96), 1.2));
            canvas.Children.Add(Circle(RSigns - 24, Palette.WithAlpha(text, 80), 1.0));
            for (int i = 0; i < 12; i++)
                canvas.Children.Add(Segment(P(i * 30, RSigns - 24), P(i * 30, ROuter), Palette.WithAlpha(text, 69)));
            // Each sign is cut into seven steps of 30/7 ≈ 4.29°, with six short ticks inward from
            // the band edge. A label showing i·7 sits 3.2° past the sign's start.
            for (int i = 0; i < 12; i++)
            {
                int deg = i * 7;
                canvas.Children.Add(Label(deg.ToString(), P(i * 30 + 3.2, RSigns - 34), 10.5, Palette.WithAlpha(dim, 192), false));
                for (int k = 1; k < 7; k++)
                    canvas.Children.Add(Segment(P(i * 30 + k * 30.0 / 7, RSigns - 24), P(i * 30 + k * 30.0 / 7, RSigns - 29), Palette.WithAlpha(text, 64)));
            }

            // These are the rings for strength 0 to 6. Only the outermost (s = 6, radius 232) is
            // solid and brighter; the others are dashed 2-on-4.
            for (int s = 0; s <= 6; s++)
            {
                var ring = Circle(StrengthRadius(s), Palette.WithAlpha(gold, (byte)(s == 6 ? 80 : 48)), s == 6 ? 1.2 : 1.0);
                ring.StrokeDashArray = s == 6 ? null : new DoubleCollection { 2, 4 };
                canvas.Children.Add(ring);
                canvas.Children.Add(Label(s.ToString(), new Point(C + StrengthRadius(s) - 5, C - 8), 10,
                    Palette.WithAlpha(Palette.Gold, (byte)(Palette.IsDark ? 144 : 208)), false));
            }

            // Сияние Сути в ядре
            var core = new Ellipse
            {
                Width = 92.8, Height = 92.8,
                Fill = new RadialGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(224, 255, 255, 255), 0),
                        new GradientStop(Palette.WithAlpha(gold, 112), 0.25),
                        new GradientStop(Palette.WithAlpha(gold, 0), 1),
                    },
                },
            };
            // The 92.8 px disc is centered by offsetting half its size. It is added after the rays
            // so that it covers their starting ends.
            Canvas.SetLeft(core, C - 46.4); Canvas.SetTop(core, C - 46.4);

            // План тел: (Body, долгота, радиус расстановки, тон, малая)
            var marks = new System.Collections.Generic.List<Mark>();
            // Planets sit on their strength ring, with a tone set by retrograde motion. Fictive
            // points and Fortune go on a fixed 36 px circle as small marks, and are skipped when
            // not available.
            foreach (Body b in Formula.Planets)
            {
                BodyState st = f[b];
                marks.Add(new Mark { Body = b, Lon = st.Longitude, R = StrengthRadius(st.Strength), Tone = st.Retrograde ? FormulaView.Retro : FormulaView.Direct });
            }
            foreach (Body b in Formula.FictivePoints.Concat(new[] { Body.Fortune }))
            {
                BodyState st = f[b];
                if (st.Available) marks.Add(new Mark { Body = b, Lon = st.Longitude, R = 36, Tone = FormulaView.Fictive, Small = true });
            }
            Spread(marks);

            foreach (Mark m in marks) if (!m.Small) canvas.Children.Add(Ray(m));
            canvas.Children.Add(core);
            foreach (Mark m in marks)
            {
                Point pt = P(m.Lon, m.R);
                // Spread changes only Mark.Lon. This tick reads the true longitude from f, so it
                // marks the exact degree even when the dot has been shifted.
                canvas.Children.Add(Segment(P(f[m.Body].Longitude, RSigns - 24), P(f[m.Body].Longitude, RSigns - 34),
                    Color.FromArgb(192, m.Tone.R, m.Tone.G, m.Tone.B), 1.5));
                // The dot radius is 16 for planets and 11 for small marks; Ray stops 16 px short
                // so the line ends at a planet dot's rim.
                double dr = m.Small ? 11 : 16;
                var dot = new Ellipse
                {
                    Width = dr * 2, Height = dr * 2,
                    Stroke = new SolidColorBrush(Color.FromArgb(176, m.Tone.R, m.Tone.G, m.Tone.B)), StrokeThickness = 1.0,
                    Fill = new RadialGradientBrush
                    {
                        GradientOrigin = new Point(0.35, 0.3),
                        GradientStops =
                        {
                            new GradientStop(Color.FromArgb(112, 255, 255, 255), 0),
                            new GradientStop(Palette.WithAlpha(bg, 80), 0.7),
                            new GradientStop(Palette.WithAlpha(bg, 128), 1),
                        },
                    },
                    ToolTip = FormulaView.Tip(f, m.Body), Cursor = Cursors.Hand,
                };
                canvas.Children.Add(Palette.Halo(pt.X, pt.Y, dr, m.Tone, 0.7));
                Canvas.SetLeft(dot, pt.X - dr); Canvas.SetTop(dot, pt.Y - dr);
                canvas.Children.Add(dot);
                var glyph = Label(Names.BodyGlyph[(int)m.Body], pt, m.Small ? 13 : 18, m.Tone, glow: true);
                // The glyph ignores hit tests so the mouse reaches the dot underneath, keeping its
                // tooltip and hand cursor working.
                glyph.IsHitTestVisible = false;
                canvas.Children.Add(glyph);
            }
            return canvas;
        }

        private sealed class Mark { public Body Body; public double Lon, R; public Color Tone; public bool Small; }

        /// <summary>
        /// Runs up to 40 passes over all pairs and stops early once a pass moves nothing. Pairs
        /// whose radii differ by more than 20 px never interact, so small marks at 36 never push
        /// planets, whose lowest radius is 58.
        /// </summary>
        private static void Spread(System.Collections.Generic.List<Mark> marks)
        {
            for (int iter = 0; iter < 40; iter++)
            {
                bool moved = false;
                for (int a = 0; a < marks.Count; a++)
                    for (int b = a + 1; b < marks.Count; b++)
                    {
                        Mark x = marks[a], y = marks[b];
                        if (Math.Abs(x.R - y.R) > 20) continue;
                        // The minimum gap is an arc of 34 px (24 if both marks are small),
                        // converted to degrees at radius max(R, 30). At R = 145 that is about
                        // 13.4°, so two marks 5° apart each move about 4.4°.
                        double minSep = (x.Small && y.Small ? 24.0 : 34) / Math.Max(x.R, 30) * 180 / Math.PI;
                        double d = AstroMath.Norm180(y.Lon - x.Lon);
                        if (Math.Abs(d) >= minSep) continue;
                        // Each mark takes half the shortfall, plus 0.2° so the pair ends slightly
                        // past minSep.
                        double push = (minSep - Math.Abs(d)) / 2 + 0.2;
                        // A non-negative d means y is ahead of x, so x moves back and y forward.
                        // Lon may leave 0–360, which P tolerates because it uses only sine and
                        // cosine.
                        if (d >= 0) { x.Lon -= push; y.Lon += push; }
                        else { x.Lon += push; y.Lon -= push; }
                        moved = true;
                    }
                if (!moved) break;
            }
        }

        /// <summary>
        /// The ray runs from the center to 16 px short of the mark, fading from nearly clear at the
        /// center to strong at the tip.
        /// </summary>
        private static System.Windows.UIElement Ray(Mark m)
        {
            Point to = P(m.Lon, m.R - 16);
            return new Line
            {
                X1 = C, Y1 = C, X2 = to.X, Y2 = to.Y, StrokeThickness = 2.2,
                Stroke = new LinearGradientBrush
                {
                    MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(C, C), EndPoint = to,
                    GradientStops = { new GradientStop(Color.FromArgb(16, m.Tone.R, m.Tone.G, m.Tone.B), 0), new GradientStop(Color.FromArgb(160, m.Tone.R, m.Tone.G, m.Tone.B), 1) },
                },
                IsHitTestVisible = false,
            };
        }

        private static Ellipse Circle(double r, Color color, double thickness)
        {
            var e = new Ellipse { Width = r * 2, Height = r * 2, Stroke = new SolidColorBrush(color), StrokeThickness = thickness, IsHitTestVisible = false };
            Canvas.SetLeft(e, C - r); Canvas.SetTop(e, C - r);
            return e;
        }
        private static Line Segment(Point a, Point b, Color color, double thickness = 1.0) => new Line
        {
            X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = new SolidColorBrush(color), StrokeThickness = thickness, IsHitTestVisible = false,
        };
        /// <summary>
        /// Measuring with unlimited space gives DesiredSize at once, so the text can be centered on
        /// the point before any layout pass.
        /// </summary>
        private static TextBlock Label(string text, Point center, double size, Color color, bool glow)
        {
            var tb = new TextBlock
            {
                Text = text, FontSize = size, FontFamily = new FontFamily("Segoe UI Symbol, Segoe UI"),
                Foreground = new SolidColorBrush(color),
            };
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(tb, center.X - tb.DesiredSize.Width / 2); Canvas.SetTop(tb, center.Y - tb.DesiredSize.Height / 2);
            return tb;
        }
        /// <summary>
        /// Builds the ring slice between r0 and r1: out along lon0, counterclockwise on the outer
        /// arc to lon1, inward, then clockwise back on the inner arc. The segments are unstroked,
        /// so only the fill shows.
        /// </summary>
        private static Path Sector(double lon0, double lon1, double r0, double r1, Brush fill)
        {
            var f = new PathFigure { StartPoint = P(lon0, r0), IsClosed = true };
            f.Segments.Add(new LineSegment(P(lon0, r1), false));
            f.Segments.Add(new ArcSegment(P(lon1, r1), new Size(r1, r1), 0, false, SweepDirection.Counterclockwise, false));
            f.Segments.Add(new LineSegment(P(lon1, r0), false));
            f.Segments.Add(new ArcSegment(P(lon0, r0), new Size(r0, r0), 0, false, SweepDirection.Clockwise, false));
            var g = new PathGeometry();
            g.Figures.Add(f);
            return new Path { Data = g, Fill = fill, IsHitTestVisible = false };
        }
    }
}

using System;
using System.Collections.Generic;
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
    /// <summary>
    /// Схема формулы: кольца центра посередине, планеты орбит дальше от центра со стрелками к
    /// управителям, фиктивные точки — маленькими кружками рядом с управителем.
    /// </summary>
    public static class FormulaView
    {
        private const double NodeR = 17, FictiveR = 10, Step = 70, Pad = 24, MaxSpan = 120;

        private static readonly Color DirectBase = Color.FromRgb(120, 200, 255);
        private static readonly Color RetroBase = Color.FromRgb(255, 120, 120);
        private static readonly Color FictiveBase = Color.FromRgb(200, 160, 255);

        /// <summary>Planets moving forward; adjusted to the current theme by Palette.Readable.</summary>
        public static Color Direct => Palette.Readable(DirectBase);
        public static Color Retro => Palette.Readable(RetroBase);
        public static Color Fictive => Palette.Readable(FictiveBase);

        /// <summary>
        /// The body, its sign and degree, strength, place in the formula and ruler, e.g.
        /// "♂ Марс: Лев 12°; в нейтралитете (сила 3); на орбите Меркурия; управитель — Солнце".
        /// </summary>
        public static string Tip(Formula f, Body b)
        {
            BodyState s = f[b];
            string text = Names.BodyGlyph[(int)b] + " " + Names.Body[(int)b];
            if (!s.Available) return text + ": нет данных на эту дату";
            text += ": " + Names.Sign[s.Sign] + " " + s.DegreeRounded + "°";
            if (s.Retrograde && Formula.HasMotionPeriod(b)) text += ", ретроградно";
            if (s.Fictive) text += "; фиктивная точка";
            else text += "; " + Names.State[s.Strength] + " (сила " + s.Strength + "); " + (s.Orbit == 0 ? "в центре" : Names.OrbitOn(s.Orbit));
            return text + (s.Ruler == b ? "; управляет собой" : "; управитель — " + Names.Body[(int)s.Ruler]);
        }

        /// <summary>
        /// Draws the formula. Layout runs around the origin first (rings, then each planet in the
        /// middle of its ruler's angular sector, one orbit further out), then the canvas is sized
        /// to the drawing and everything is shifted inside it.
        /// </summary>
        public static Canvas Build(Formula f)
        {
            var pos = new Dictionary<Body, Point>();
            var rings = new List<Tuple<Point, double>>();
            double core = PlaceRings(f, pos, rings);

            // Angular sectors: the full circle is shared among the centre planets in proportion to
            // the size of what hangs on them, in their order around the origin, and turned so that
            // the sectors lie as close as possible to their planets. Each planet then hands its
            // sector down to its satellites the same way.
            var angle = new Dictionary<Body, double>();
            var roots = Formula.Planets.Where(p => f[p].Orbit == 0).OrderBy(p => AngleOf(pos[p])).ToList();
            double unit = 360.0 / roots.Sum(p => Weight(f, p));
            var starts = new List<double>();
            double sum = 0, sx = 0, sy = 0;
            foreach (Body p in roots)
            {
                starts.Add(sum);
                double d = (AngleOf(pos[p]) - sum - Weight(f, p) * unit / 2) * Math.PI / 180;
                sx += Math.Cos(d); sy += Math.Sin(d);
                sum += Weight(f, p) * unit;
            }
            double turn = Math.Atan2(sy, sx) * 180 / Math.PI;
            for (int i = 0; i < roots.Count; i++)
                Split(f, roots[i], turn + starts[i], turn + starts[i] + Weight(f, roots[i]) * unit, angle);

            // Orbit radii: at least one step apart, and wide enough that neighbours on an orbit do
            // not touch.
            int maxOrbit = angle.Keys.Select(p => f[p].Orbit).DefaultIfEmpty(0).Max();
            var radius = new double[maxOrbit + 1];
            radius[0] = core;
            for (int o = 1; o <= maxOrbit; o++)
            {
                var onOrbit = angle.Where(x => f[x.Key].Orbit == o).Select(x => AstroMath.Norm360(x.Value)).OrderBy(x => x).ToList();
                double minGap = 360;
                for (int i = 0; i < onOrbit.Count; i++)
                    minGap = Math.Min(minGap, AstroMath.Norm360(onOrbit[(i + 1) % onOrbit.Count] - onOrbit[i]));
                double need = onOrbit.Count < 2 ? 0 : (2 * NodeR + 8) / (2 * Math.Sin(Math.Max(minGap, 1) * Math.PI / 360));
                radius[o] = Math.Max(radius[o - 1] + (o == 1 ? 2 * NodeR + 14 : Step), need);
            }
            foreach (var x in angle) pos[x.Key] = Polar(radius[f[x.Key].Orbit], x.Value);

            // Fictive points sit beside their ruler: of the spots around it, the one farthest from
            // everything already placed.
            foreach (Body fp in Formula.FictivePoints.Where(p => f[p].Available))
            {
                Point ruler = pos[f[fp].Ruler];
                double bestClear = double.MinValue;
                for (int k = 0; k < 18; k++)
                {
                    Point spot = ruler + (Vector)Polar(NodeR + FictiveR + 7, AngleOf(ruler) + k * 20);
                    double clear = pos.Where(x => x.Key != f[fp].Ruler)
                        .Select(x => (x.Value - spot).Length - (f[x.Key].Fictive ? FictiveR : NodeR))
                        .DefaultIfEmpty(double.MaxValue).Min();
                    if (clear > bestClear) { bestClear = clear; pos[fp] = spot; }
                }
            }

            // Canvas size from the extent of everything placed.
            double minX = pos.Values.Min(pt => pt.X) - NodeR - Pad, maxX = pos.Values.Max(pt => pt.X) + NodeR + Pad;
            double minY = pos.Values.Min(pt => pt.Y) - NodeR - Pad, maxY = pos.Values.Max(pt => pt.Y) + NodeR + Pad;
            foreach (var r in rings)
            {
                minX = Math.Min(minX, r.Item1.X - r.Item2 - Pad); maxX = Math.Max(maxX, r.Item1.X + r.Item2 + Pad);
                minY = Math.Min(minY, r.Item1.Y - r.Item2 - Pad); maxY = Math.Max(maxY, r.Item1.Y + r.Item2 + Pad);
            }
            var canvas = new Canvas { Width = maxX - minX, Height = maxY - minY };
            var shift = new Vector(-minX, -minY);
            Point origin = new Point(0, 0) + shift;

            Color line = Palette.WithAlpha(Palette.TextDim, 200), ringColor = Palette.WithAlpha(Palette.Accent, 190);
            // The glow reaches twice the given radius, so half of core keeps it within the centre.
            canvas.Children.Add(Palette.Halo(origin.X, origin.Y, core / 2, Palette.Accent, 0.35));
            for (int o = 1; o <= maxOrbit; o++)
            {
                var guide = new Ellipse
                {
                    Width = radius[o] * 2, Height = radius[o] * 2, IsHitTestVisible = false,
                    Stroke = Palette.Brush(Palette.TextDim, 56), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 5 },
                };
                Canvas.SetLeft(guide, origin.X - radius[o]); Canvas.SetTop(guide, origin.Y - radius[o]);
                canvas.Children.Add(guide);
            }

            // Rings: a circle through the members, with an arrowhead in the middle of each arc,
            // pointing along the growing angle, i.e. from a planet to its ruler (see PlaceRings).
            for (int i = 0; i < f.Rings.Count; i++)
            {
                int n = f.Rings[i].Count;
                Point c = rings[i].Item1 + shift;
                double r = rings[i].Item2;
                var circle = new Ellipse { Width = r * 2, Height = r * 2, Stroke = new SolidColorBrush(ringColor), StrokeThickness = 1.4, IsHitTestVisible = false };
                Canvas.SetLeft(circle, c.X - r); Canvas.SetTop(circle, c.Y - r);
                canvas.Children.Add(circle);
                for (int j = 0; j < n; j++)
                {
                    double mid = n == 1 ? 90 : RingAngle(i, f.Rings.Count, j + 1, n);
                    double rad = mid * Math.PI / 180;
                    canvas.Children.Add(Head(c + (Vector)Polar(r, mid), new Vector(-Math.Sin(rad), -Math.Cos(rad)), ringColor));
                }
            }

            // Arrows from each orbit planet to its ruler, dashed links from fictive points.
            foreach (Body p in Formula.Planets.Where(p => f[p].Orbit > 0))
                Arrow(canvas, pos[p] + shift, pos[f[p].Ruler] + shift, line);
            foreach (Body p in Formula.FictivePoints.Where(p => pos.ContainsKey(p)))
            {
                Point a = pos[p] + shift, b = pos[f[p].Ruler] + shift;
                canvas.Children.Add(new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = new SolidColorBrush(line), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 2 }, IsHitTestVisible = false });
            }

            foreach (var x in pos)
            {
                BodyState s = f[x.Key];
                Color tone = s.Fictive ? Fictive : s.Retrograde ? Retro : Direct;
                Node(canvas, x.Value + shift, s.Fictive ? FictiveR : NodeR, x.Key, tone, Tip(f, x.Key));
            }
            return canvas;
        }

        /// <summary>
        /// Places the rings around the origin (one ring at the origin itself, several on a circle)
        /// with each ring's planets evenly on a small circle, in ring order, so that a planet's
        /// ruler follows it counterclockwise; members sit half a step off the ring's own direction,
        /// so no two of them lie on one line with the origin. Returns the radius the centre takes.
        /// </summary>
        private static double PlaceRings(Formula f, Dictionary<Body, Point> pos, List<Tuple<Point, double>> rings)
        {
            var loopR = f.Rings.Select(r => r.Count == 1 ? NodeR + 8 : Math.Max(30, (NodeR + 13) / Math.Sin(Math.PI / r.Count))).ToList();
            double biggest = loopR.DefaultIfEmpty(0).Max() + NodeR;
            double spread = f.Rings.Count < 2 ? 0 : (biggest + 16) / Math.Sin(Math.PI / f.Rings.Count);
            for (int i = 0; i < f.Rings.Count; i++)
            {
                List<Body> ring = f.Rings[i];
                Point c = Polar(spread, RingAngle(i, f.Rings.Count, 0, 1));
                rings.Add(Tuple.Create(c, loopR[i]));
                for (int j = 0; j < ring.Count; j++)
                    pos[ring[j]] = ring.Count == 1 ? c : c + (Vector)Polar(loopR[i], RingAngle(i, f.Rings.Count, j + 0.5, ring.Count));
            }
            return spread + biggest;
        }

        /// <summary>
        /// Direction of ring i of count (upwards first, then counterclockwise), turned by
        /// step / n of a full circle: the place of a member, or with half steps of an arc middle.
        /// </summary>
        private static double RingAngle(int i, int count, double step, int n)
        {
            return 90 + i * 360.0 / count + step * 360.0 / n;
        }

        /// <summary>
        /// Gives each satellite of the ruler a share of [from, to] by subtree size, recursively.
        /// At most MaxSpan in the middle of the range is used, so that satellites stay in front of
        /// their ruler instead of spreading around the whole chart.
        /// </summary>
        private static void Split(Formula f, Body ruler, double from, double to, Dictionary<Body, double> angle)
        {
            double span = Math.Min(to - from, MaxSpan);
            from = (from + to - span) / 2;
            to = from + span;
            var sats = f.Satellites(ruler).ToList();
            double total = sats.Sum(s => Weight(f, s));
            foreach (Body s in sats)
            {
                double width = (to - from) * Weight(f, s) / total;
                angle[s] = from + width / 2;
                Split(f, s, from, from + width, angle);
                from += width;
            }
        }

        private static int Weight(Formula f, Body b)
        {
            return Math.Max(1, f.Satellites(b).Sum(s => Weight(f, s)));
        }

        /// <summary>Screen point at a distance and angle (degrees, counterclockwise from the right).</summary>
        private static Point Polar(double r, double degrees)
        {
            double a = degrees * Math.PI / 180;
            return new Point(r * Math.Cos(a), -r * Math.Sin(a));
        }

        /// <summary>Angle of a point seen from the origin, 0..360; the origin itself counts as 90 (up).</summary>
        private static double AngleOf(Point p)
        {
            if (Math.Abs(p.X) < 1e-6 && Math.Abs(p.Y) < 1e-6) return 90;
            return AstroMath.Norm360(Math.Atan2(-p.Y, p.X) * 180 / Math.PI);
        }

        private static void Arrow(Canvas canvas, Point from, Point to, Color color)
        {
            Vector d = to - from;
            if (d.Length < 2 * NodeR + 4) return;
            d.Normalize();
            Point a = from + d * (NodeR + 2), b = to - d * (NodeR + 3);
            canvas.Children.Add(new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = new SolidColorBrush(color), StrokeThickness = 1.3, IsHitTestVisible = false });
            canvas.Children.Add(Head(b, d, color));
        }

        /// <summary>A filled arrowhead with its tip at the point, pointing along the direction.</summary>
        private static Polygon Head(Point tip, Vector dir, Color color)
        {
            dir.Normalize();
            var side = new Vector(-dir.Y, dir.X);
            return new Polygon
            {
                Points = new PointCollection { tip, tip - dir * 9 + side * 4.5, tip - dir * 9 - side * 4.5 },
                Fill = new SolidColorBrush(color),
                IsHitTestVisible = false,
            };
        }

        private static void Node(Canvas canvas, Point c, double r, Body b, Color tone, string tip)
        {
            canvas.Children.Add(Palette.Halo(c.X, c.Y, r, tone, 0.6));
            var node = new Grid { Width = r * 2, Height = r * 2, ToolTip = tip, Cursor = Cursors.Hand };
            node.Children.Add(new Ellipse
            {
                Fill = Palette.Brush(Palette.Back, 230),
                Stroke = new SolidColorBrush(tone),
                StrokeThickness = 1.5,
            });
            node.Children.Add(new TextBlock
            {
                Text = Names.BodyGlyph[(int)b],
                FontFamily = new FontFamily("Segoe UI Symbol, Segoe UI"),
                FontSize = r * 1.05,
                Foreground = new SolidColorBrush(tone),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            Canvas.SetLeft(node, c.X - r); Canvas.SetTop(node, c.Y - r);
            canvas.Children.Add(node);
        }
    }
}

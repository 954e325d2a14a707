using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ThemeLibrary;

namespace SoulFormula.UI
{
    /// <summary>
    /// The current theme's colours for charts drawn in code, and the application brushes
    /// (TextBrush, DimBrush, AccentBrush, GoldBrush, DirectBrush, RetroBrush) kept in step with
    /// the theme.
    /// </summary>
    public static class Palette
    {
        /// <summary>
        /// Raised after a theme change, once the application brushes hold the new colours, so
        /// that views built from colours copied at build time can rebuild.
        /// </summary>
        public static event EventHandler Changed;

        static Palette()
        {
            ThemeManager.ThemeChanged += (s, e) =>
            {
                Sync();
                Changed?.Invoke(null, EventArgs.Empty);
            };
        }

        /// <summary>
        /// Before the first Apply there is no current theme; the first built-in one stands in so
        /// that the colours are never empty.
        /// </summary>
        private static Theme Theme => ThemeManager.Current ?? Themes.All[0];

        public static Color Accent => Theme.Accent;
        public static Color Text => Theme.Text;
        public static Color TextDim => Theme.TextDim;
        public static Color Back => Theme.Background;
        public static Color Gold => Theme.Gold;

        /// <summary>A theme without a declared tone counts as dark when its background is.</summary>
        public static bool IsDark
        {
            get
            {
                if (Theme.Tone == ThemeTone.Any) return Luma(Theme.Background) < 0.5;
                return Theme.Tone == ThemeTone.Dark;
            }
        }

        /// <summary>
        /// Writes the application brushes from the current theme. The start calls it once; after
        /// that a theme change calls it before Changed is raised.
        /// </summary>
        public static void Sync()
        {
            ResourceDictionary res = Application.Current.Resources;
            res["TextBrush"] = Brush(Text, 255);
            res["DimBrush"] = Brush(TextDim, 255);
            res["AccentBrush"] = Brush(Accent, 255);
            res["GoldBrush"] = Brush(Gold, 255);
            res["DirectBrush"] = Brush(FormulaView.Direct, 255);
            res["RetroBrush"] = Brush(FormulaView.Retro, 255);
        }

        /// <summary>A frozen brush of the colour with the given opacity (0–255).</summary>
        public static SolidColorBrush Brush(Color c, byte alpha)
        {
            var brush = new SolidColorBrush(WithAlpha(c, alpha));
            brush.Freeze();
            return brush;
        }

        public static Color WithAlpha(Color c, byte alpha)
        {
            return Color.FromArgb(alpha, c.R, c.G, c.B);
        }

        /// <summary>
        /// The colour adjusted for the current background: on a light theme a bright colour is
        /// darkened to a luma of at most 0.42 (the yellow 255,227,122 becomes about 122,108,58);
        /// on a dark theme a dim colour is mixed with white up to a luma of 0.55.
        /// </summary>
        public static Color Readable(Color c)
        {
            double luma = Luma(c);
            if (IsDark)
            {
                if (luma >= 0.55) return c;
                double t = (0.55 - luma) / (1 - luma);
                return Color.FromArgb(c.A, Mix(c.R, 255, t), Mix(c.G, 255, t), Mix(c.B, 255, t));
            }
            if (luma <= 0.42) return c;
            double k = 0.42 / luma;
            return Color.FromArgb(c.A, (byte)(c.R * k), (byte)(c.G * k), (byte)(c.B * k));
        }

        /// <summary>
        /// A soft round glow centred on (x, y) for a Canvas, reaching out to twice the radius r
        /// and fading from the colour at the centre to transparent at its edge. Strength 0..1 scales its opacity;
        /// it is weaker on a light theme, where a glow reads as a stain.
        /// </summary>
        public static UIElement Halo(double x, double y, double r, Color c, double strength)
        {
            double size = r * 2;
            byte a = (byte)Math.Round(Math.Max(0, Math.Min(1, strength)) * (IsDark ? 150 : 90));
            var glow = new Ellipse
            {
                Width = size * 2,
                Height = size * 2,
                IsHitTestVisible = false,
                Fill = new RadialGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(WithAlpha(c, a), 0),
                        new GradientStop(WithAlpha(c, (byte)(a * 0.45)), 0.5),
                        new GradientStop(WithAlpha(c, 0), 1),
                    },
                },
            };
            Canvas.SetLeft(glow, x - size);
            Canvas.SetTop(glow, y - size);
            return glow;
        }

        /// <summary>Perceived brightness 0..1 (Rec. 601 weights).</summary>
        private static double Luma(Color c)
        {
            return (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255;
        }

        private static byte Mix(byte from, byte to, double t)
        {
            return (byte)Math.Round(from + (to - from) * t);
        }
    }
}

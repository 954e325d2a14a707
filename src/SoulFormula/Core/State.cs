using System;
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    /// <summary>Состояние планеты по её положению и скорости.</summary>
    public sealed class BodyState
    {
        public Body Body;
        public double Longitude;
        /// <summary>0..11.</summary>
        public int Sign;
        public double DegreeInSign;
        public double Speed;
        public bool Retrograde;
        public int Strength;
        public int Age;
        public Body Ruler;
        /// <summary>0 — планета в центре.</summary>
        public int Orbit;
        /// <summary>Фиктивная планета.</summary>
        public bool Fictive;
        /// <summary>Доступна во времени расчёта.</summary>
        public bool Available = true;

        /// <summary>
        /// Fictive points never count as centre planets, even with orbit 0.
        /// </summary>
        public bool InCenter
        {
            get { return !Fictive && Orbit == 0; }
        }

        /// <summary>Градус знака, округлённый к целому.</summary>
        public int DegreeRounded
        {
            // Rounding can reach 30, which is why DegreeWhole floors and clamps instead.
            get { return (int)Math.Round(DegreeInSign, MidpointRounding.AwayFromZero); }
        }

        /// <summary>0..29 — целый градус в знаке.</summary>
        public int DegreeWhole
        {
            // The clamp keeps values near 30° inside the sign, so the result never reads 30.
            get { return Math.Min(29, (int)Math.Floor(DegreeInSign)); }
        }
    }

    public struct Period
    {
        public double Start;
        public double End;
        public bool Retrograde;

        /// <summary>
        /// A period counts as found only when both bounds are known; Date shows any unknown bound
        /// as a dash.
        /// </summary>
        public bool Found
        {
            get { return !double.IsNaN(Start) && !double.IsNaN(End); }
        }
    }
}

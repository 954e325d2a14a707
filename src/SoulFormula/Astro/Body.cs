namespace SoulFormula.Astro;

/// <summary>
/// The bodies of a chart. Names.Body, Formula.StrengthTable and EphemerisTable.For index by the
/// integer value, so the order must not change.
/// </summary>
public enum Body
{
    Sun, Moon, Mercury, Venus, Mars, Jupiter, Saturn, Uranus, Neptune, Pluto,
    Node, Lilith, Selena, Chiron, Fortune
}

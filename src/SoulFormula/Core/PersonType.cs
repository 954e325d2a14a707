namespace SoulFormula.Core;

/// <summary>
/// Sex at birth.
/// </summary>
public enum Gender { Unknown, Male, Female }

/// <summary>
/// Unknown is 0, so it is the default for unset values.
/// </summary>
public enum PersonType { Unknown, Solar, Lunar }

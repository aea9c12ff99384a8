/// <summary>
/// Declares line brightness, join and continuity options as plain enums.
/// </summary>
public enum Brightness
{
    Fog,
    Normal,
    None,
}

public enum Joins
{
    Fill,
    Open,
    None,
}

public enum LineType
{
    Continuous,
    Discrete,
}

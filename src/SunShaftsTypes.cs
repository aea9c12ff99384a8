/// <summary>
/// Declares sun shaft blend modes and resolution levels as plain enums.
/// </summary>
public enum ShaftsScreenBlendMode
{
    Screen,
    Add,
}

public enum SunShaftsResolution
{
    Low,
    Normal,
    High,
}

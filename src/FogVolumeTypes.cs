/// <summary>
/// Declares fog volume light kinds and primitive shapes as plain enums.
/// </summary>
public enum EFogVolumeLightType
{
    None,
    FogVolumePointLight,
    FogVolumeSpotLight,
    PointLight,
    SpotLight,
}

public enum EFogVolumePrimitiveType
{
    Box,
    Sphere,
    None,
}

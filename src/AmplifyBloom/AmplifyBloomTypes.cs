/*
 * Declares option enums for the bloom effect, covering aperture shape, debug output, threshold
 * size, precision, upscale quality, and glare and star presets. It also declares a log level and a
 * destroyable-item contract.
 */
namespace AmplifyBloom
{
    public enum ApertureShape
    {
        Square,
        Hexagon,
        Octagon,
    }

    public enum DebugToScreenEnum
    {
        None,
        Bloom,
        MainThreshold,
        FeaturesThreshold,
        TemporalFilter,
        BokehFilter,
        LensFlare,
        LensGlare,
        LensDirt,
        LensStarburst,
    }

    public enum DemoUIElementAction
    {
        Press,
        Slide,
    }

    /// <summary>
    /// Members take implicit values from 0 in declaration order, so values stored as numbers depend
    /// on that order; inserting a member shifts those after it.
    /// </summary>
    public enum GlareLibType
    {
        CheapLens,
        CrossScreen,
        CrossScreenSpectral,
        SnowCross,
        SnowCrossSpectral,
        SunnyCross,
        SunnyCrossSpectral,
        VerticalSlits,
        HorizontalSlits,
        Custom,
    }

    internal interface IAmplifyItem
    {
        void Destroy();
    }

    public enum LogType
    {
        Normal,
        Warning,
        Error,
    }

    public enum MainThresholdSizeEnum
    {
        Full,
        Half,
        Quarter,
    }

    public enum PrecisionModes
    {
        Low,
        High,
    }

    public enum StarLibType
    {
        Cross,
        Cross_Filter,
        Snow_Cross,
        Vertical,
        Sunny_Cross,
    }

    public enum UpscaleQualityEnum
    {
        Realistic,
        Natural,
    }
}

/*
 * Declares quality and tonemapping choices for the color grading effect.
 */
namespace AmplifyColor
{
    public enum Quality
    {
        Mobile,
        Standard,
    }

    public enum Tonemapping
    {
        Disabled,
        Photographic,
        FilmicHable,
        FilmicACES,
    }
}

/*
 * Holds one bitmap-font glyph's placement data and the kerning it applies after a given preceding
 * character.
 */
using UnityEngine;
using System.Collections.Generic;

public class SpriteChar
{
    public int id;
    public Rect UVs;

    public float xOffset;
    public float yOffset;
    public float xAdvance;

    public Dictionary<int, float> kernings;
    public Dictionary<int, float> origKernings;

    public float GetKerning(int prevChar)
    {
        if (kernings == null)
        {
            return 0.0f;
        }

        float kerning = 0.0f;
        // A missing entry leaves kerning at 0.
        kernings.TryGetValue(prevChar, out kerning);
        return kerning;
    }
}

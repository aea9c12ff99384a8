/*
 * Copies the global block colours into an inspector-editable array when enabled and writes them
 * back every frame, so inspector edits apply live; opposites keeps an inverted copy.
 */
using UnityEngine;

public class ColorAdjuster_EditorOnly : MonoBehaviour {

    public Color[] blockColors;
    public Color[] opposites;

    void OnEnable()
    {
        // Copy in initial block colors
        blockColors = new Color[GlobalColors.blockColors.Length];
        for (int b = 0; b < blockColors.Length; b++)
            blockColors[b] = GlobalColors.blockColors[b];

        opposites = new Color[blockColors.Length];
    }

    void Update()
    {
        for (int b = 0; b < blockColors.Length; b++)
            GlobalColors.blockColors[b] = blockColors[b];

        for (int o = 0; o < blockColors.Length; o++)
        {
            Color c = blockColors[o];
            // RGB is inverted and alpha kept: (0.2, 0.6, 1, a) becomes (0.8, 0.4, 0, a).
            opposites[o] = new Color(1 - c.r, 1 - c.g, 1 - c.b, c.a);
        }
    }

}

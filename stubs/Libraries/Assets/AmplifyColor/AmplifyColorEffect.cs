// Stand-in for the Amplify Color asset's AmplifyColorEffect: keeps its LUTs and settings, renders nothing.
using System;
using UnityEngine;

public partial class AmplifyColorEffect : MonoBehaviour
{
	public Texture LutTexture, LutBlendTexture, MaskTexture;
	public float BlendAmount;
	// Holds an AmplifyColor.Quality, an enum the game declares itself (src/AmplifyColor).
	public Enum QualityLevel;
}

/*
 * Gives the audio source a random pitch within the range once, at start.
 */
using PigeonCoopToolkit.Utillities;
using System;
using UnityEngine;

public class PitchShifter : MonoBehaviour {

    public PigeonCoopToolkit.Utillities.Range pitchRange;
    public AudioSource src;

    void Start()
    {
        src.pitch = UnityEngine.Random.Range(this.pitchRange.Min, this.pitchRange.Max);
    }
}

/*
 * Declares event argument structs and handler delegates for controller clicks, pointer hits and
 * gaze distance. The structs are values, so handlers receive copies and their changes don't reach
 * the sender.
 */
using UnityEngine;

public struct ClickedEventArgs
{
    public uint controllerIndex;
    public uint flags;
    public float padX;
    public float padY;
}

public delegate void ClickedEventHandler(object sender, ClickedEventArgs e);

public struct PointerEventArgs
{
    public uint controllerIndex;
    public uint flags;
    public float distance;
    public Transform target;
}

public delegate void PointerEventHandler(object sender, PointerEventArgs e);

public struct GazeEventArgs
{
    public float distance;
}

public delegate void GazeEventHandler(object sender, GazeEventArgs e);

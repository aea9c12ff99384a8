// The player's scene table, ride scenes: the gameplay scene and the restart scene.
using System;
using UnityEngine;

public static partial class Scenes
{
	static void RegisterGameplay()
	{
	}
}

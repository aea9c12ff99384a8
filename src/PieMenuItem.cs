/*
 * Serializable data for one pie menu entry: command, icon, tooltip.
 */
using System;
using UnityEngine;

[Serializable]
public class PieMenuItem
{
	public string command;

	public Texture2D icon;

	public string tooltip;
}

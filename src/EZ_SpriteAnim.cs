/*
 * Declares blend modes and a linked, time-stepped sprite animation contract.
 */
using UnityEngine;

public enum BlendMode
{
	Copy,
	Multiply,
	MultiplyDouble,
	Add,
	AddSmoooth,
	Blend,
}

public interface ISpriteAnimatable
{
	ISpriteAnimatable prev { get; set; }
	ISpriteAnimatable next { get; set; }
	bool StepAnim(float time);
}

/*
 * Images the game carries as PNG bytes (grade letters on scoreboards, playlist and Discord icons).
 * The art itself is not here: each is a blank 1x1 PNG placeholder that Texture2D.LoadImage accepts.
 */
public static class OurAssets
{
	static readonly byte[] blankPng =
	{
		137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 1, 0, 0, 0, 1, 8, 6, 0, 0, 0, 31, 21, 196,
		137, 0, 0, 0, 11, 73, 68, 65, 84, 120, 156, 99, 96, 0, 2, 0, 0, 5, 0, 1, 122, 94, 171, 63, 0, 0, 0, 0, 73, 69, 78,
		68, 174, 66, 96, 130
	};

	public static readonly byte[] GradeF = blankPng;
	public static readonly byte[] GradeD = blankPng;
	public static readonly byte[] GradeC = blankPng;
	public static readonly byte[] GradeB = blankPng;
	public static readonly byte[] GradeA = blankPng;
	public static readonly byte[] GradeS = blankPng;
	public static readonly byte[] GradeSS = blankPng;
	public static readonly byte[] GradePS = blankPng;
	public static readonly byte[] PlaylistIconBytes = blankPng;
	public static readonly byte[] DiscordIconBytes = blankPng;
}

/*
 * Draws a 2D minimap of the track's height profile as screen-space vector lines. One continuous
 * line samples ring heights across the map's pixel width, and short vertical segments show queued
 * track markers. Building happens on Start or on the GameplayStart message, and is repeated when
 * track colors change after a first build. Markers arrive through the AddTrackMarkers message into
 * a static list shared by all instances, which Cleanup empties while destroying both lines. With
 * hideInLobby set and the game in the lobby, the lines are built but only drawn when LobbyClose
 * arrives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MinimapTexture : MonoBehaviour
{
	public float lineWidth;
	public Material lineMaterial;
	public float textureScale;
    public bool displayOnStart;
    public bool hideInLobby;

    [HideInInspector]
    public Vector2 mapSize;
    [HideInInspector]
    public Vector2 mapPos;

    /// <summary>
    /// Filled by BuildVector. maxY starts at 0 there, so it never reports a value below 0; minY
    /// starts at 99999.9.
    /// </summary>
    private float maxY;
    private float minY;
    private bool ready;
	/// <summary>
	/// Set after the first build so that a track color update only rebuilds a map that already
	/// exists.
	/// </summary>
	private bool hasBuilt;

    // Use this for initialization
    private void Start()
    {
        // When displayOnStart is false, OnEnable subscribes to GameplayStart instead, so exactly
        // one of these two paths triggers the first build.
        if (this.displayOnStart && Highway.Instance.rings != null)
        {
            this.BuildIt(Highway.Instance.rings);
        }
    }

    private void OnEnable()
    {
        Messenger.AddListener("UpdatedTrackColors", new Callback(this.OnUpdatedTrackColors));
        Messenger<List<TrackMarker>>.AddListener("AddTrackMarkers", new Callback<List<TrackMarker>>(this.OnAddTrackMarkers));
        Messenger.AddListener("EndCleanup", new Callback(this.OnEndCleanup));
        Messenger.AddListener("AboutToLoadGameplayScene", new Callback(this.OnAboutToLoadGameplayScene));
        if (!this.displayOnStart)
        {
            Messenger.AddListener("GameplayStart", new Callback(this.OnGameplayStart));
        }
    }

    private void OnDisable()
    {
        Messenger.RemoveListener("UpdatedTrackColors", new Callback(this.OnUpdatedTrackColors));
        Messenger<List<TrackMarker>>.RemoveListener("AddTrackMarkers", new Callback<List<TrackMarker>>(this.OnAddTrackMarkers));
        Messenger.RemoveListener("EndCleanup", new Callback(this.OnEndCleanup));
        Messenger.RemoveListener("AboutToLoadGameplayScene", new Callback(this.OnAboutToLoadGameplayScene));
        // This listener is only added by BuildIt while in the lobby, so it is removed here in case
        // the object is disabled before the lobby closes.
        Messenger.RemoveListener("LobbyClose", new Callback(this.OnLobbyClose));
        if (!this.displayOnStart)
        {
            Messenger.RemoveListener("GameplayStart", new Callback(this.OnGameplayStart));
        }
        // Disabling destroys both lines and drops the shared marker list, so re-enabling needs a
        // new build.
        this.Cleanup();
    }

    private void Cleanup()
    {
        // The marker list is static, so clearing it here discards markers queued for every
        // instance.
        trackMarkers = null;
        if (this.line != null)
        {
            Vector.DestroyLine(this.line);
            this.line = null;
        }
        if (markerLine != null)
        {
            Vector.DestroyLine(markerLine);
            markerLine = null;
        }
    }

    private void OnEndCleanup()
    {
        this.Cleanup();
    }

    private void OnAboutToLoadGameplayScene()
    {
        this.Cleanup();
    }

    private enum COLORMODE
    {
        white,
        black,
        track,
        greyscale
    }
    [HideInInspector]
    public int width = 512;
    [HideInInspector]
    public int height = 256;
    /// <summary>
    /// Chosen from Game.Instance.minimap_colormode on each build; an unrecognised string leaves the
    /// previous mode in place.
    /// </summary>
    private MinimapTexture.COLORMODE colormode = MinimapTexture.COLORMODE.track;

	public float displayWidth_ScreenPercent = 0.33f;
	public float displayHeight_ScreenPercent = 0.33f;
	public float displayXStart_ScreenPercent = 0.05f;
	public float displayYStart_ScreenPercent = 0.05f;
	[HideInInspector]
	public float honestMinimapHeightScaler = 1f;

	private void OnUpdatedTrackColors()
	{
		// Color updates that arrive before any build are ignored.
		if (this.hasBuilt) this.BuildIt(Highway.Instance.rings);
	}

    private void OnGameplayStart()
    {
        this.BuildIt(Highway.Instance.rings);
    }

    private void BuildIt(TrackServer.Node[] rings)
    {
        bool renderLine = true;
        // In the lobby the line is built but not drawn, and OnLobbyClose draws it later.
        if (this.hideInLobby && GameSocket.Instance.inLobby)
        {
            renderLine = false;
            // Removing before adding keeps a single subscription when BuildIt runs several times
            // while in the lobby.
            Messenger.RemoveListener("LobbyClose", new Callback(this.OnLobbyClose));
            Messenger.AddListener("LobbyClose", new Callback(this.OnLobbyClose));
        }
        this.BuildVector(rings, renderLine);
		this.hasBuilt = true;
    }

    private void OnLobbyClose()
    {
        Messenger.RemoveListener("LobbyClose", new Callback(this.OnLobbyClose));
        if (this.hideInLobby)
        {
            Vector.DrawLine(this.line);
            if (markerLine != null)
            {
                Vector.DrawLine(markerLine);
            }
        }
    }

    public float GetMaxY()
    {
        return this.maxY;
    }

    public float GetMinY()
    {
        return this.minY;
    }

	/// <summary>
	/// Repeats BuildVector's layout math without building anything. For example, on a 1920x1080
	/// screen with the 0.33 and 0.05 defaults, width is 633, height is 356, and mapPos is (96, 1080
	/// - 356 - 54 = 670).
	/// </summary>
	public void setMapSize()
	{
			// MAGICAL NUMBERS:
		this.width = (int)(Screen.width * this.displayWidth_ScreenPercent);
		this.height = (int)(Screen.height * this.displayHeight_ScreenPercent);
		Vector2 vector = new Vector2(Screen.width * this.displayXStart_ScreenPercent, Screen.height - this.height - Screen.height * this.displayYStart_ScreenPercent);
		this.mapSize = new Vector2((float)this.width, (float)this.height);
		this.mapPos = vector;
	}


    private void OnAddTrackMarkers(List<TrackMarker> markers)
    {
        // The list is created lazily and only appended to, so markers sent in several messages
        // accumulate until Cleanup.
        if (trackMarkers == null)
        {
            trackMarkers = new List<TrackMarker>();
        }
        foreach (TrackMarker item in markers)
        {
            trackMarkers.Add(item);
        }
    }

	public struct TrackMarker
	{
		public int ring;
		public float bottomHeight;
		public float topHeight;
		public Nullable<Color> color;
		public Nullable<int> colorID;
	}
	/// <summary>
	/// Static, so it is shared by all MinimapTexture instances and lives beyond a single build.
	/// </summary>
	static List<TrackMarker> trackMarkers;

    private void BuildVector(TrackServer.Node[] rings, bool renderLine)
    {

		string currentFileName = Game.Instance.minimap_colormode;
		switch (currentFileName)
		{
			case "white":
				this.colormode = MinimapTexture.COLORMODE.white;
				break;
			case "black":
				this.colormode = MinimapTexture.COLORMODE.black;
				break;
			case "track":
				colormode = MinimapTexture.COLORMODE.track;
				break;
			case "greyscale":
				this.colormode = MinimapTexture.COLORMODE.greyscale;
				break;
		}

        //Camera it appears:
        Vector.SetCamera();
        // The camera named VectorCam gets depth 20, so it renders after any camera with a lower
        // depth.
        foreach (Camera c in Camera.allCameras)
        {
            if (c.gameObject.name == "VectorCam")
            {
                c.depth = 20;
            }
        }

        //HARD CODED VALUES:
        this.width = (int)(Screen.width * this.displayWidth_ScreenPercent);
        this.height = (int)(Screen.height * this.displayHeight_ScreenPercent);
        Vector2 pos = new Vector2(Screen.width * this.displayXStart_ScreenPercent, Screen.height - this.height - Screen.height * this.displayYStart_ScreenPercent);
        this.mapSize = new Vector2((float)this.width, (float)this.height);
        this.mapPos = pos;

        // There is one point per horizontal pixel of the map.
        Vector2[] points = new Vector2[this.width];
        // A continuous line of N points has N - 1 segments, so it needs one color per segment.
        Color[] colors = new Color[this.width - 1];
        //find max and min heights
        //Also, get the length of the track (of how much Y changes) so it pans at the same speed independant of length
        maxY = 0.0f;
        minY = 99999.9f;
        //find the min and max

        for (int i = 0; i < rings.Length; ++i)
        {
            maxY = Mathf.Max(rings[i].physicalY, maxY);
            minY = Mathf.Min(rings[i].physicalY, minY);
        }

        //the height found to be the height from the minimum to the maximum Y in the entire track.
        float height = (maxY - minY);
        // A local height shadows the field here; this.height below still refers to the map's pixel
        // height.
        bool flatTrack = false;
        if (height <= 0)
        {
            flatTrack = true;
        }
		
		float dist = 0f;
		float yOld = 0f;
		// Sums the absolute Y change between consecutive rings. yOld starts at 0, so the first
		// ring adds its own absolute height.
		for (int i = 0; i < rings.Length; ++i)
		{
			float yNew = rings[i].physicalY;
			dist += Mathf.Abs(yNew - yOld);
			yOld = rings[i].physicalY;
		}

		// This is the vertical travel per second of song. For example, 20 gives 20 * 20 / 1600 =
		// 0.25 for the scaler below, which is capped at 1.
		float averageHeight = dist / Music.Instance.GetCurrentSong().DurationSeconds;

		float maxHeight = 1600;

		//the honestMinimapHeightScaler is used for positioning the white dot on the minimap
		//it scales how much the white dot "flattens" the further away from the center it is
		this.honestMinimapHeightScaler = Math.Min(1, averageHeight * averageHeight / maxHeight);

		List<Vector2> markerPoints = new List<Vector2>();
		List<Color> markerColors = new List<Color>();
		// This is the number of rings per map column, never under 1. For example, 2000 rings over
		// 500 pixels gives 4, so column 10 reads ring 40. With fewer rings than pixels, the later
		// columns repeat the last ring.
		float sampleInterval = Mathf.Max(1f, rings.Length / (float)width);
		int lastRingIndex = -1;

        for (int i = 0; i < width; ++i)
		{
			int w = (int)Mathf.Min(i * sampleInterval, rings.Length - 1);

			bool hasTrackMarker = false;
			float lowHeight = 0f;
			float highHeight = 0f;
			Color? color = null;
			int? colorID = null;

			if (trackMarkers != null)
			{
				for (int j = 0; j < trackMarkers.Count; j++)
				{
					int ring = trackMarkers[j].ring;
					// A marker is taken when its ring falls in (lastRingIndex, w]. When several
					// qualify, the last one in the list wins, and a marker is never reused for a
					// later column.
					if (ring <= w && ring > lastRingIndex) //lastRingIndex kills more than 1 minimap marker per ring
					{
						hasTrackMarker = true;
						lowHeight = trackMarkers[j].bottomHeight;
						highHeight = trackMarkers[j].topHeight;
						color = trackMarkers[j].color;
						colorID = trackMarkers[j].colorID;
					}
				}
			}

            // Maps height linearly into the map. For example, with scaler 1 and map height 256, a
            // ring halfway between minY and maxY lands at 128. A flat track puts every point at
            // the full map height.
            int lineMapY = flatTrack ? this.height : (int)(honestMinimapHeightScaler * this.height * (((rings[w].physicalY) - minY) / (height)));
            float x = pos.x + i;
			float y = pos.y + lineMapY;
			points[i] = new Vector2(x, y);
			if (hasTrackMarker)
			{
				// Marker heights are pixel offsets above the line point, and the two points form
				// one discrete segment.
				markerPoints.Add(new Vector2(x, y + lowHeight));
				markerPoints.Add(new Vector2(x, y + highHeight));
			}

			Color mcolor = Color.white;
			// The last column has no segment color. Its marker, if any, is white.
			if (i < colors.Length)
			{
				switch (this.colormode)
				{
				case COLORMODE.track:
					colors[i] = rings[w].color;
					break;
				case COLORMODE.white:
					colors[i] = Color.white;
					break;
				case COLORMODE.black:
					colors[i] = Color.black;
					break;
				case COLORMODE.greyscale:
					colors[i] = GlobalColors.GetGreyscaleFromColor(rings[w].color);
					break;
				}
				// An explicit color wins, then a color looked up by colorID, and white is the
				// fallback.
				mcolor = color.HasValue ? color.Value : ( colorID.HasValue ? GlobalColors.GetBlockColorFromColorID(colorID.Value) : Color.white);
			}
			if (hasTrackMarker)
			{
				markerColors.Add(mcolor);
			}
			lastRingIndex = w;
		}
		// Hardcoded values:
		float lineSpacing = 0.0f;
		int capLength = 0;
        // Zero spacing and zero cap length are passed through to VectorLine as given.
        line      = new VectorLine("MinimapLine", points, colors, lineMaterial, lineWidth, lineSpacing, capLength, LineType.Continuous, Joins.Fill);
        Vector.SetColors(line, colors);
		Vector.SetTextureScale(line, textureScale);
        

        // With a scroll offset, drawing repeats every 0.2 seconds through UpdateTimed using the
        // offset transform. In that case only the marker line below follows renderLine.
        if (this.useScrollOffset)
        {
            this.InvokeRepeating("UpdateTimed", 0.2f, 0.2f);
        }
        else
        {
            if (renderLine)
            {
                Vector.DrawLine(line, null);
            }
        }
        // The marker line only exists when at least one column had a marker. It is discrete, so
        // points pair up into separate segments with one color each.
        if (markerPoints.Count > 0)
        {
            Color[] markerColorArray = markerColors.ToArray();
            markerLine = new VectorLine("MinimapMarks", markerPoints.ToArray(), markerColorArray, lineMaterial, lineWidth, lineSpacing, capLength, LineType.Discrete, Joins.None);
            Vector.SetColors(markerLine, markerColorArray);
            Vector.SetTextureScale(markerLine, textureScale);
            if (renderLine)
            {
                Vector.DrawLine(markerLine, null);
            }
        }
    }

    private void UpdateTimed()
    {
        // Redrawing is skipped while in the lobby with hideInLobby set, and also when the
        // component or object is inactive or no line exists.
        if (!this.hideInLobby || !GameSocket.Instance.inLobby)
        {
            if (this.enabled && this.gameObject.active && this.line != null)
            {
                Vector.DrawLine(this.line, this.offset);
            }
        }

    }

    public bool useScrollOffset;
    public Transform offset;
    private VectorLine line;
    private VectorLine markerLine;
}

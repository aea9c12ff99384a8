/*
 * Once the highway is built, spawns a column of 512 prefab instances under this object and then,
 * every frame, stretches each instance's x scale to the matching bin of the media player's 512-bin
 * spectrum.
 */
using UnityEngine;

public class FFTTester : MonoBehaviour {

	public Transform prefab;
	int prefabCount = 512;

	Transform[] prefabs;

	bool bRunning;

	Transform transform;

	void Awake()
	{
		this.transform = this.gameObject.transform;
	}
	
	void Start ()
	{
		this.prefabs = new Transform[ prefabCount ];
	}
	
	void OnEnable()
	{
		Messenger<TrackServer.Node[]>.AddListener( "HighwayBuilt", OnHighwayBuilt );
	}

	void OnDisable()
	{
		Messenger<TrackServer.Node[]>.RemoveListener( "HighwayBuilt", OnHighwayBuilt );
		CancelInvoke();
	}

	void OnHighwayBuilt( TrackServer.Node[] rings)
	{
		// emitters
		for (int i = 0; i < prefabCount; i++) {
			this.prefabs[ i ] = (Transform) GameObject.Instantiate( prefab, this.transform.position, Quaternion.identity );
			this.prefabs[ i ].parent = this.transform;
			// Instances stack 0.02 apart upward from -5, so index 0 sits at y -5 and index 511 at
			// about 5.22.
			this.prefabs[ i ].localPosition = new Vector3( 0f, -5f + ( ( float )i * 0.02f ), 0f );
		}

		// start updating this thing
		bRunning = true;
	}

	void Update ()
	{
		if( bRunning )
		{
			MediaPlayer.Instance.GetFFT512KISS();
			float[] spectrumArray = MediaPlayer.Instance.fft;
			// Index 0 is skipped, so the first instance keeps the prefab's scale; the square root
			// softens peaks, e.g. a bin of 0.1 gives an x scale of 1.
			for( int i=1; i<prefabCount; i++ )
			{
				prefabs[ i ].localScale = new Vector3( Mathf.Sqrt( spectrumArray[i] * 10f), 0.1f, 0.1f );
			}
		}
	}
}

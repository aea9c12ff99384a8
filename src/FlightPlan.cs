/*
 * While the local player is airborne during gameplay, draws a marker mesh at every fifth ring of
 * the jump path last computed for that player. A jump message sets isJumping, and both landing and
 * crash-landing messages clear it.
 */
using UnityEngine;

public class FlightPlan : MonoBehaviour
{
	public Mesh mesh;
	public Material material;
	public Vector3 size;

	bool isJumping;

	void OnEnable()
	{
		Messenger<float>.AddListener( "PlayerJumped", OnPlayerJumped );
		Messenger<int, float>.AddListener( "PlayerLandedFromDistanceTime", OnPlayerLandedFromDistance );
		Messenger.AddListener("PlayerCrashLanded", OnPlayerCrashLanded );
	}

	void OnDisable()
	{
		Messenger<float>.RemoveListener( "PlayerJumped", OnPlayerJumped );
		Messenger<int, float>.RemoveListener( "PlayerLandedFromDistanceTime", OnPlayerLandedFromDistance );
		Messenger.RemoveListener( "PlayerCrashLanded", OnPlayerCrashLanded );
	}

	void OnPlayerJumped( float airTime )
	{
		isJumping = true;
	}

	void OnPlayerLanded(){
		isJumping = false;
	}

	void OnPlayerLandedFromDistance( int distance, float airTime ){
		OnPlayerLanded();
	}

	void OnPlayerCrashLanded(){
		OnPlayerLanded();
	}

	void Update ()
	{
		if( ! Game.Instance.gameplayStarted ||  ! isJumping )
			return;

		float ringPos = SongSync.Playhead.ringPos;
		int playheadRing = (int) ringPos;
		TrackServer.Node[] rings = Highway.Instance.rings;
		Vector3 pos = new Vector3( 0f, 0f, 0f );
		float x = 0f;
		int jumpRingStartLocalPlayer = FlightPathCalculator.Instance.jumpRingStartLocalPlayer;
		int jumpDistanceLocalPlayer = FlightPathCalculator.Instance.jumpDistanceLocalPlayer;
		float[] jumpHeightsLocalPlayer = FlightPathCalculator.Instance.jumpHeightsLocalPlayer;
		for (int i = 0; i < jumpDistanceLocalPlayer; i += 5 ) 
		{
			int iRing = jumpRingStartLocalPlayer + i;
			// Only rings ahead of the playhead are drawn.
			if( iRing > playheadRing ){
				float visualLerp = 1f;

				// Markers are hidden within 7 rings of the playhead and reach full size 25 rings
				// ahead; a ring 16 ahead draws at half size.
				visualLerp = Mathf.Clamp01( ( ( float)iRing - ringPos - 7f) / 18f );

				if (visualLerp > 0) {
					pos = new Vector3(x, 0, 0);
					pos = rings[iRing].rot * pos;
					pos = pos + rings[iRing].pos;
					// The ring gives position and rotation, but height comes from the jump buffer,
					// whose index i counts from the jump's start ring.
					pos.y = jumpHeightsLocalPlayer[i];

					Graphics.DrawMesh(mesh, Matrix4x4.TRS(pos, rings[iRing].rot, size * visualLerp ), material, 0);
				}
			}
		}
	}
}

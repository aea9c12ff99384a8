/*
 * Counts consecutive traffic collections and briefly shows the streak, followed by textSuffix,
 * when it crosses one of displayThresholds. After every collection it broadcasts a separate
 * multiplier count as "BlocksInARowUpdate". Collecting a type 5 item resets all three counters.
 * Missing any other type resets the streak and perfection counters. "FinishedScoringLandingPoints"
 * resets only the multiplier count. At gameplay start the object switches itself off when the
 * character does not use this text.
 */
using UnityEngine;

public class TrafficXInARow : MonoBehaviour
{
	public GUIText textMesh;
	public string textSuffix;
	public int[] displayThresholds;
	public float displayTime;
	public GUIText missText;
	public string missString;
	
	private int consecutiveHits;
	private int perfectionCount;
	private int multiplierCount;
	
	// Use this for initialization
	void Start () 
	{
	}
	
	void OnEnable() 
	{
		Messenger.AddListener ("GameplayStart", new Callback(OnGameplayStart));
		
		Messenger<int, int, Vector3>.AddListener ("TrafficCollected", new Callback<int, int, Vector3>(OnTrafficCollected));
		Messenger<int, int, Vector3>.AddListener ("TrafficMissed", new Callback<int, int, Vector3>(OnTrafficMissed));
		
		Messenger.AddListener ("FinishedScoringLandingPoints", new Callback(OnFinishedScoringLandingPoints));
	}

	void OnDisable() 
	{
		Messenger.RemoveListener("GameplayStart", new Callback(OnGameplayStart));
		
		Messenger<int, int, Vector3>.RemoveListener("TrafficCollected", new Callback<int, int, Vector3>(OnTrafficCollected));
		Messenger<int, int, Vector3>.RemoveListener("TrafficMissed", new Callback<int, int, Vector3>(OnTrafficMissed));
		
		Messenger.RemoveListener ("FinishedScoringLandingPoints", new Callback(OnFinishedScoringLandingPoints));
	}
	
	void OnGameplayStart()
	{
		if( !CharacterManager.Instance.useXInARowText )
		{
			gameObject.SetActive(false);
		}
	}
	
	void HideText()
	{
		textMesh.text = string.Empty;
	}
	
	void ShowText(int count)
	{
		// Cancelling first stops an earlier pending HideText from clearing this newer text early.
		CancelInvoke();
		textMesh.text = count.ToString() + textSuffix;
		Invoke ("HideText", displayTime);
	}
	
	void OnFinishedScoringLandingPoints()
	{
		multiplierCount = 0;
	}
	
	void OnTrafficCollected(int type, int lane, Vector3 pos)
	{
		int prevConsecutiveHits = consecutiveHits;
		int prevPerfectionCount = perfectionCount;
		
		if( type == 5 )
		{
			HideText();
			consecutiveHits = 0;
			perfectionCount = 0;
			multiplierCount = 0;
		}
		else
		{
			consecutiveHits ++;
			perfectionCount ++;
			multiplierCount ++;
		}
			
		// Only a crossing shows text. With thresholds {5, 10} and the streak going from 4 to 5,
		// "5" is shown once, and going from 5 to 6 shows nothing. Above 111, every hit shows the
		// actual count.
		for( int i =0; i < displayThresholds.Length; ++i )
		{
			if( (prevConsecutiveHits < displayThresholds[i] && consecutiveHits >= displayThresholds[i])
				|| consecutiveHits > 111
			  )
			{
				ShowText(consecutiveHits > 111 ? consecutiveHits : displayThresholds[i]);
				break;
			}
		}

		Messenger<int>.Broadcast( "BlocksInARowUpdate", multiplierCount );
	}
	
	void OnTrafficMissed(int type, int lane, Vector3 pos)
	{
		if( type != 5 )
		{
			HideText();
			consecutiveHits = 0;
			perfectionCount = 0;
		}
	}
}

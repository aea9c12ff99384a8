/*
 * Drives one trick score panel, showing pose progress, a counting-up pending score, air time and
 * multiplier during a jump. DeliverScore starts a fly-up and Fail starts a tip-and-drop animation.
 * LateUpdate advances both animations by age. Reset returns the panel to its start pose and hides
 * it. A delivered score is broadcast as "ScoreChanged" only when Reset ends a flight, whether by
 * timer or by an early call.
 */
using UnityEngine;

public class TrickHUD : MonoBehaviour {
	
	public Renderer[] poseDisplays;
	public Material poseRadialTimer;
	public TextMesh textMesh;
	public TextMesh multiplierText;
	public TextMesh airTimeText;
	public Vector3 flyupDestination;
	public float holdPositionTime;
	public float flightTime;
	public MeshRenderer background;
	
	private Vector3 startPosition;
	private bool isFlying;
	private bool isFailing;
	private float age;	// particularly useful for flying and failing
	private int deliveryPoints;
	private Vector3 startScale;
	private Vector3 punchScale;
	private int displayedScore;
	
	// Use this for initialization
	void Start () {
		startPosition = transform.localPosition;
		startScale = transform.localScale;
		
		punchScale = textMesh.transform.localScale;
		punchScale *= 1.5f;
		Reset();
	}
	
	public void Reset()
	{
		// Paying here means a flight cut short by another Reset still awards its score. Clearing
		// deliveryPoints below prevents a second payment.
		if( isFlying && deliveryPoints > 0 )
		{
			IncreaseScore(deliveryPoints);
		}
		
		isFlying = false;
		isFailing = false;
		transform.localRotation = Quaternion.identity;
		
		deliveryPoints = 0;
		age = 0;
		transform.localPosition = startPosition;
		transform.localScale = startScale;
		
		Show(false);
		
		displayedScore = 0;
	}
	
	void IncreaseScore(int points)
	{		
		Messenger<float, int>.Broadcast( "ScoreChanged", points, 1 );
	}
	
	public void DeliverScore(int points)
	{
		multiplierText.text = string.Empty;
		transform.position = startPosition;
		transform.localScale = startScale * 1.2f;
		Show(true);
		ShowPendingScore(points);
		ShowPoseCompletionPercentage(0.99f);
		ShowPoseDisplay(false);
		
		isFlying = true;
		age = 0;
		deliveryPoints = points;
		
		PunchScoreDisplay();
	}
	
	public void Fail()
	{
		isFailing = true;
		age = 0;
	}
	
	void LateUpdate()
	{
		
		if( isFlying)
		{
			age += Time.deltaTime;
			// Example: holdPositionTime 0.5 and flightTime 1 keep the panel still for 0.5 s, ease
			// it to flyupDestination over the next second, then Reset at 1.5 s.
			if( age >= holdPositionTime + flightTime )
			{
				Reset();
				return;
			}
			
			float valMult = Mathf.Max(0, age - holdPositionTime) / flightTime;
			
			transform.localPosition = Ease.easeInExpo_v3(startPosition, flyupDestination,valMult);
			
		}
		else if( isFailing )
		{
			float valMult = 1;
			// The fail animation lasts one second. The first half rotates the panel to -80 degrees
			// about z, and the second half drops it 150 units. At age 0.75, rotMult is 1 and
			// posMult is 0.5.
			Vector3 fallAwayVector = startPosition + new Vector3(0,-150,0);
			Quaternion fallAwayRotation = Quaternion.AngleAxis(-80, Vector3.forward);
			
			age += Time.deltaTime;
			if( age >= valMult )
			{
				Reset();
				return;
			}
			
			float pMult = age / valMult;
			float rotMult = 2*Mathf.Min(pMult, .5f);
			float posMult = 2*Mathf.Max(0, pMult-.5f);
			
			transform.localRotation = Quaternion.Lerp(Quaternion.identity, fallAwayRotation, rotMult);
			transform.localPosition = Vector3.Lerp(startPosition, fallAwayVector, posMult);
		}
	}
	
	public void ShowPoseDisplay(bool isEnabled)
	{		
		for(int i = 0; i < poseDisplays.Length; ++i)
		{
			poseDisplays[i].enabled = isEnabled;
		}
	}
	
	void DisableAllMyRenderers()
	{
		Renderer[] allRenderers = gameObject.GetComponentsInChildren<Renderer>();
		
		foreach( Renderer renderer in allRenderers )
		{
			renderer.enabled = false;
		}
	}
	
	public void Show(bool isEnabled)
	{
		if( !isEnabled )
		{
			textMesh.text = string.Empty;
			multiplierText.text = string.Empty;
			airTimeText.text = string.Empty;
		}
		
		background.enabled = isEnabled;
		
		ShowPoseDisplay(isEnabled);
		
		// When trick score windows are not allowed, every renderer under this object is hidden,
		// even if showing was requested.
		if( !LuaMods.allowTrickScoreWindow )
		{
			DisableAllMyRenderers();
		}
	}
	
	public void PunchScoreDisplay()
	{
		iTween.PunchScale(textMesh.gameObject, new Vector3(1.5f, 1.5f, 1.5f), .5f);
	}
	
	void PrintPoints( float points )
	{
		// The "#,#" format adds group separators and prints nothing for zero.
		textMesh.text = ((int)points).ToString("#,#");
    }
		
	public void ShowPendingScore(int score)
	{
		if( score != displayedScore )
		{
			// Stopping the running tween restarts the count from the last target, not from the
			// value currently on screen.
			iTween.Stop(gameObject);
			iTween.ValueTo(gameObject, iTween.Hash("from", (float)displayedScore, "to", (float)score, "time", .6, "onUpdate", "PrintPoints"));   
			displayedScore = score;
		}
	}
	
	
	public void ShowAirTime(string airTime)
	{
		airTimeText.text = airTime;
	}
	
	public void ShowMultiplier(string multiplierString)
	{	
		multiplierText.text = multiplierString;
    }
	
	public void ShowPoseCompletionPercentage(float percentage)
	{
		ShowPoseDisplay(true);
		// The cutoff is the remaining fraction, so 0.25 completion sets _Cutoff to 0.75.
		poseRadialTimer.SetFloat("_Cutoff", 1-percentage);
	}
}

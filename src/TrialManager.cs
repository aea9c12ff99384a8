/*
 * Lazily created singleton that holds the trial flag. In trial mode, it stops the music and loads
 * the "Upsell" scene once real time since startup passes trialTime seconds. A change from trial to
 * full broadcasts "UpgradedToFullVersion".
 */
using UnityEngine;

#pragma warning disable 169, 219, 414

public class TrialManager {
	
	bool _isTrial;
	public bool isTrial
	{
		get
		{ 
			return _isTrial;			
		}
	}

	private static TrialManager instance;
	
	public static TrialManager Instance {
		get {
			// The constructor stores itself in instance, so the new object need not be kept here.
			if (instance == null) {
				new TrialManager ();
			}
			return instance;
		}
	}
	
	public float trialTime = 1200f;

	public TrialManager () {
		if (instance != null) {
			Logger.LogError ("TrialManager.cs DOH: tried to create a second singleton");
			return;
		}

		Init();
		
		instance = this;
	}
	
	void Init()
	{
		_isTrial = false;
	}
	
	public void CheckForTimeout()
	{
		if( isTrial && Time.realtimeSinceStartup > trialTime )
		{
			Music.Instance.Pause(true);
			Music.Instance.Stop();
			
			Application.LoadLevel("Upsell");
		}
	}
	
	void OnTrialLicenseChanged()
	{
		bool wasTrial = isTrial;
		
		if( isTrial == false )
		{
			_isTrial = false;
		}
		
		if( wasTrial == true && isTrial == false )
		{
			Messenger.Broadcast( "UpgradedToFullVersion" );
		}
	}
}

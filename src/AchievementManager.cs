/*
 * Lazily created singleton that turns achievement enum values into numeric IDs. Only Altitude has
 * an ID, which is 1; any other value logs an error and returns 0.
 */
using UnityEngine;

public class AchievementManager {
	private static AchievementManager instance = null;
	public static AchievementManager Instance
	{
		get {
			// The getter stores nothing itself; the constructor it calls assigns instance.
			if(instance==null)
				new AchievementManager();
							
			return instance;
		}

	}

	public AchievementManager ()
	{
		// A second construction logs and returns without replacing the stored instance, so
		// Instance keeps returning the first object.
		if (instance!=null)
		{
			Logger.LogError("AchievementManager.cs DOH: tried to create a second singleton");
			return;
		}
		instance=this;
	}
	
	public void ShowAchievementGuide()
	{
		
	}
	
	public uint GetX360AchievementIDFromACHNAME(ACHNAME achName) {
		if (achName==ACHNAME.Altitude)
		    return 1;
			
		Logger.LogError("GetX360AchievementID didn't find an ID");
		return 0;

	}
	
	public enum ACHNAME : int
	{
		Altitude,
		LongTrail,
		DethroneGlobal,
		DethroneFriend
	}
		
	private struct Achievement
	{
		public ACHNAME achName;//important to record the enum so we can do a dictionary reverse lookup if necessary
		public uint x360AchievementID;
		public string steamIDString;
		public string displayName;
	}
	
	public void Unlock(ACHNAME achName) {
		
	}

}//end class

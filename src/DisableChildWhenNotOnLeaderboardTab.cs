/*
 * Each frame, hides the target while no leaderboard tab is selected and shows it otherwise; a null
 * target is left alone.
 */
using UnityEngine;
using UnityEngine.SceneManagement;


// Destroy this to reenable the child target
public class DisableChildWhenNotOnLeaderboardTab : MonoBehaviour
{
	public GameObject target = null;



	void Update()
	{
		if(target != null)
		{
			if(Leaderboard.currentTab == Leaderboard.tab.none)
			{
				target.SetActive( false );
			}
			else
			{
				target.SetActive( true );
			}
		}
	}

}

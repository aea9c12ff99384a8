/*
 * Shows or hides target once at start, based on an int PlayerPrefs value that reads as 0 when
 * unset. The first mode shows the target only while the value is 0 and then writes 1, so it
 * appears on the first run alone.
 */
using UnityEngine;

public class PlayerPrefOnly : MonoBehaviour {
	
	public enum ppokind { actv_ifnotset_andsetit, actv_ifnotset, actv_ifset };
	
	public GameObject target;
	public string playerpref;
	public ppokind mode = ppokind.actv_ifnotset_andsetit;
	
	void Start () {
		int prefval = PlayerPrefs.GetInt(playerpref,0);
		if( mode == ppokind.actv_ifnotset_andsetit)
		{
			if( prefval == 0)
			{
				target.SetActive(true);
				PlayerPrefs.SetInt(playerpref,1);
			}
			else
			{				
				target.SetActive(false);
			}
		}
		else if(mode == ppokind.actv_ifnotset)
		{
			if( prefval == 0)
			{
				target.SetActive(true);
			}
			else
			{				
				target.SetActive(false);
			}
		}
		else if(mode == ppokind.actv_ifset)
		{
			if( prefval <= 0)
			{
				target.SetActive(false);
			}
			else
			{				
				target.SetActive(true);
			}
			
		}
	}
	
}

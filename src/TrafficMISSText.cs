/*
 * Shows a miss message at the screen position of a missed traffic item, but only in the Casual
 * league and not for type 5. Each new miss cancels the pending hide, so the text stays up for
 * displayTime seconds after the latest miss.
 */
using UnityEngine;

public class TrafficMISSText : MonoBehaviour
{
	public GUIText textMesh;
	public string missString;
	public float displayTime;
	public Camera cam;
	
	void OnEnable() 
	{
		Messenger<int, int, Vector3>.AddListener ("TrafficMissed", new Callback<int, int, Vector3>(OnTrafficMissed));
	}

	void OnDisable() 
	{
		Messenger<int, int, Vector3>.RemoveListener("TrafficMissed", new Callback<int, int, Vector3>(OnTrafficMissed));
	}
	
	void HideText()
	{
		textMesh.text = string.Empty;
	}
	
	void OnTrafficMissed(int type, int lane, Vector3 pos)
	{
		if( Game.Instance.GetLeague() == Game.Leagues.Casual && type != 5 )
		{
			textMesh.transform.position = cam.WorldToViewportPoint(pos);
			
			CancelInvoke();
			
			textMesh.text = missString;
			Invoke("HideText", displayTime);
		}
	}
}

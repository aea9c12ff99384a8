/*
 * Fills a slider meter from traffic events. Each collected item of any type other than 5 adds one
 * point, collecting type 5 clears the score, and missing any type but 5 costs lostOnColorMiss
 * points without going below zero.
 */
using UnityEngine;

public class Adrenaline : MonoBehaviour
{
	public UISlider slider = null;
	public int collectionCountForFullMeter = 50;
	public int lostOnColorMiss = 10;
	
	private int adrenalineScore;
	
    void Start()
    {
		slider.Value = 0.0f;
    }

    void OnEnable()
    {
        Messenger <int, int, Vector3>.AddListener("TrafficCollected", OnTrafficCollected);
        Messenger <int, int, Vector3>.AddListener("TrafficMissed", OnTrafficMissed);
    }

    void OnDisable()
    {
        Messenger<int, int, Vector3>.RemoveListener("TrafficCollected", OnTrafficCollected);
        Messenger<int, int, Vector3>.RemoveListener("TrafficMissed", OnTrafficMissed);
    }

    void UpdateSlider()
    {
        // Only the slider is capped, not the score. With 50 points for a full meter, 25 points
        // shows 0.5, and 60 points shows 1.0; one 10-point miss then leaves 50, which still shows
        // full.
        slider.Value = Mathf.Min(1.0f, (float)adrenalineScore / (float)collectionCountForFullMeter);
    }

    void OnTrafficCollected(int type, int lane, Vector3 pos)
    {
        if (type == 5) {
            adrenalineScore = 0;      
        } else {
            adrenalineScore++;
        }
        UpdateSlider();
    }

    void OnTrafficMissed(int type, int lane, Vector3 pos)
    {
        if (type != 5) {
            adrenalineScore -= lostOnColorMiss;
            adrenalineScore = Mathf.Max(0, adrenalineScore);
            UpdateSlider();
        }
    }
}

/*
 * Draws a frames-per-second label in the top-left corner, refreshed about twice a second, or
 * "Pause" while the time scale is not 1.
 */
using System.Collections;
using UnityEngine;

namespace CuteFPS
{
	public class Fps : MonoBehaviour
	{
        public Color textColor = Color.white;
		string label = string.Empty;
		GUIStyle style = new GUIStyle();
		float count;
		
		IEnumerator Start()
		{
            style.normal.textColor = this.textColor;
            GUI.depth = 2;
			while(true)
			{
                if( Time.timeScale == 1 ) // HACK: disable FPS during pause menu
                {
				yield return new WaitForSecondsRealtime(0.1f);
				// The rate comes from a single frame's delta time, e.g. 0.02 seconds gives 50.
				count = (1 / Time.deltaTime);
                this.label = "FPS :" + Mathf.Round(count);
                }
                else
                {
                    this.label = "Pause";
                }
                yield return new WaitForSecondsRealtime(0.5f);
			}
		}

		void OnGUI()
		{
			GUI.Label(new Rect(5, 10, 100, 25), this.label, style);
		}
	}
} 

/*
 * Picks a graphics quality level by counting frames in timed runs under heavier and heavier
 * settings. Start hides all test scenery, then runs three tests through GetFramecount for two
 * seconds each. Quality 1 uses the low sky; quality 2 adds the full sky and two raymarching rails;
 * quality 3 adds all four rails and finer material detail. Testing stops at the first run under 30
 * fps. The chosen level is shown, saved through Settings and recorded in PlayerPrefs under the
 * screen height, and a scene may then be loaded.
 */
using UnityEngine;
using System.Collections;

public class FramerateQualityChecker : MonoBehaviour {
	/// <summary>
	/// Written by GetFramecount and read by Start after each yield of that coroutine.
	/// </summary>
	int frameCount = 0;
    public GameObject [] raymarchingRails;
    public GameObject substratumSky;
    public GameObject substratumSkyLow;

    public GUITextCoach message1;
    public GUITextCoach message11;
    public GUITextCoach message2;
    public GUITextCoach message21;

    public static bool showText = true;
    public static string nextSceneName = null;

	/// <summary>
	/// Counts rendered frames until testingTime seconds of real time pass; realtimeSinceStartup
	/// does not depend on timeScale.
	/// </summary>
	IEnumerator GetFramecount(float testingTime){
		frameCount = 0;
		//flush out some frames to get correct framerate first
		yield return new WaitForEndOfFrame();
		// These waits let frames affected by the last settings change pass before timing begins.
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		float startTime = Time.realtimeSinceStartup;
        while( (Time.realtimeSinceStartup - startTime) < testingTime ){
            if( showText == true )
            {
                message2.SetText(frameCount.ToString());
            }
			frameCount++;
			yield return new WaitForEndOfFrame();
		}
	}
		
	IEnumerator Start () {
        showText = true;
        int recommendedQuality = 0;
        if( showText == true )
        {
            message1.SetText("Performance Testing...");
            message11.SetText("Setting best graphics level for this computer at " + Screen.width.ToString() + "x" + Screen.height.ToString() + ":");
        }
        

        substratumSky.SetActive( false );
        substratumSkyLow.SetActive( false );
        for( int i = 0; i < raymarchingRails.Length; i++ ){
            raymarchingRails[i].SetActive( false );
        }

        //set qualities to be testing and test  for 2 seconds

        float testingTime = 2.0f;
        bool done = false;

        int result;

        // Example: 50 frames in 2 seconds is 25 fps, below 30, so testing stops at that level.
        float minFPS = 30.0f;

        // MOBILE
        QualitySettings.SetQualityLevel( 1 ); // skip " Fastest" quality since that's faster than Utimate Instrument
        substratumSkyLow.SetActive( true );
        yield return StartCoroutine(GetFramecount(testingTime));
        result = frameCount;
        Debug.Log( "Quality1 framecount:" + result.ToString() );
        Debug.Log( "Quality " + QualitySettings.names[1] + " fps:" + ( (float)result / testingTime).ToString() );
        // checking for a super-slow or hung-up processor
        if( result == 0 || ( (float)result / testingTime) < minFPS ){
            done = true;
            recommendedQuality = 0;
        }

        // PC FASTEST
        if( done == false )
        {
            QualitySettings.SetQualityLevel(2);
            substratumSkyLow.SetActive(false);
            substratumSky.SetActive( true );
            raymarchingRails[0].SetActive( true);
            raymarchingRails[1].SetActive( true);
            // The material is shared, so changing it affects every renderer that uses it.
            Material mat = raymarchingRails[0].GetComponent<Renderer>().sharedMaterial;
            mat.SetFloat("DETAIL", 0.03f);
            mat.SetFloat("fullDetailDistance", 7.0f);
            mat.SetFloat("detailFalloff", 0.4f);
            mat.SetFloat("distantDetail", 0.1f);
            yield return StartCoroutine(GetFramecount(testingTime));
            int result1 = frameCount;
            Debug.Log( "Quality " + QualitySettings.names[2] + " fps:" + ( (float)result1 / testingTime).ToString() );
            // checking for an *OK* processor
            if( ( (float)result1 / testingTime) < minFPS ){
                // Level 2 running under 30 fps settles on level 1.
                done = true;
                recommendedQuality = 1; // PC-FAST
            }
        }

        // PC FANTASTIC
        if( done == false )
        {
            QualitySettings.SetQualityLevel(3);
            raymarchingRails[2].SetActive( true);
            raymarchingRails[3].SetActive( true);
            Material mat = raymarchingRails[0].GetComponent<Renderer>().sharedMaterial;
            mat.SetFloat("DETAIL", 0.004f);
            mat.SetFloat("fullDetailDistance", 6.0f);
            mat.SetFloat("detailFalloff", 0.4f);
            mat.SetFloat("distantDetail", 0.04f);
            yield return StartCoroutine(GetFramecount(testingTime));
            int result1 = frameCount;
            Debug.Log( "Quality " + QualitySettings.names[3] + " fps:" + ( (float)result1 / testingTime).ToString() );
            float x = ( (float)result1 / testingTime);
            // Level 3 at 30 fps or more keeps 3; under that settles on 2.
            recommendedQuality = x < minFPS ? 2 :3; // set to ULTRA or FANTASIC, because 2 (Fancy/PC-FAST) is too slow of a processor for FANTASIC
            done = true;
        }

        // All test scenery is hidden again, whichever test ended the run.
        substratumSky.SetActive( false );
        substratumSkyLow.SetActive( false );
        for( int i = 0; i < raymarchingRails.Length; i++ ){
            raymarchingRails[i].SetActive( false );
        }
        if( showText == true )
        {
            message2.SetText( QualitySettings.names[recommendedQuality] );
        }
        Settings.ChangeAndSaveQualityLevelNow(recommendedQuality);

        // pause for user to read on-screen feedback
        if( showText == true )
        {
            float pauseSeconds = 0.25f;
            float st = Time.realtimeSinceStartup;
            // Holds for a quarter second of real time so the result stays on screen briefly.
            while( ( Time.realtimeSinceStartup - st ) < pauseSeconds )
            {
                yield return new WaitForEndOfFrame();
            }
        }

        // mark that this computer has been scanned
        PlayerPrefs.SetInt( "AutodetectedQuality_" + Screen.height.ToString(), recommendedQuality );

        if( nextSceneName != null )
        {
            // Any non-null nextSceneName leads to the "PreTitleScreen" scene.
            Application.LoadLevel( "PreTitleScreen" );
        }

		
	}
}

/*
 * Each late update copies this transform's pose into static fields and tracks the highest y
 * reached since the last scene load, never going below a floor of 0.5. While the game is running
 * and gameplay has started, it counts consecutive frames that took under 0.02 seconds of real
 * time. After more than five such frames it broadcasts that maximum as PlayerHeightEstablished,
 * once per loaded scene. Loading a scene resets both the flag and the maximum.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class HMDPositionReporter : MonoBehaviour
{
    public float maxHeightThisScene;
    public static Vector3 position;
    public static Quaternion rotation;
    public static float maxHeightSingeSceneChange;
    bool hasBroadcastedHeightForThisLevel;
    int numFastFramesSinceGameLoaded;
    float prevFrameTime;

    void OnEnable()
    {
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnLevelFinishedLoading; // called when the scene is loaded
    }

    void OnDisable()
    {
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnLevelFinishedLoading;
    }

    private void Start()
    {
        hasBroadcastedHeightForThisLevel = false;
        maxHeightSingeSceneChange = 0.5f;
    }

    void OnLevelFinishedLoading(Scene scene, LoadSceneMode mode)
    {
        hasBroadcastedHeightForThisLevel = false;
        maxHeightSingeSceneChange = 0.5f;
    }

    void LateUpdate()
    {
        position = this.transform.position;
        rotation = this.transform.rotation;
        // Running maximum: heights of 0.3 then 1.6 leave 1.6, while heights that stay below 0.5
        // leave the floor value.
        maxHeightSingeSceneChange = Mathf.Max(maxHeightSingeSceneChange, position.y);
        maxHeightThisScene = maxHeightSingeSceneChange;

        if (!hasBroadcastedHeightForThisLevel)
        {
            if (Game.Instance.gameIsRunning && Game.Instance.gameplayStarted)  // track for a few frames after gameplay starts, that it has not bee Time.deltaTime spiked
            {
                if((Time.realtimeSinceStartup - prevFrameTime) < 0.02f)
                {
                    numFastFramesSinceGameLoaded += 1;
                    // The sixth fast frame in a row triggers the broadcast. A single slow frame,
                    // or gameplay not running, sets the count back to zero.
                    if (numFastFramesSinceGameLoaded > 5)
                    {
                        Messenger<float>.Broadcast("PlayerHeightEstablished", maxHeightSingeSceneChange, MessengerMode.DONT_REQUIRE_LISTENER);
                        hasBroadcastedHeightForThisLevel = true;
                    }
                }
                else
                {
                    numFastFramesSinceGameLoaded = 0;
                }
            }
            else
            {
                numFastFramesSinceGameLoaded = 0;
            }
        }

        // This is recorded after the check so that the next frame measures its own real-time gap.
        prevFrameTime = Time.realtimeSinceStartup;
    }
}

/*
 * Holds lobby and launch flags behind a static Instance that Awake sets, so the last one awoken
 * wins. The launcher sets inLobby, and OnLaunching marks the launch begun and then clears inLobby.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameSocket : MonoBehaviour
{
	public struct Follower
	{
		public string randomID;
		public string username;
		public uint userid;
		public ulong steamid;
	}
    public static GameSocket Instance;

    public bool inLobby = true;
    public bool readyToLaunch = false;
    public bool launching = false;

    void Awake()
    {
        Instance = this;
    }

    void SendLobbyStatus()
    {
         
    }

    public void OnStartedLoadingSong()
    {
    }

    public void OnLaunching(bool isMulti){
        launching = true;
        SendLobbyStatus();
		inLobby = false;
	}

	List<Follower> followers = new List<Follower>();
    public List<Follower> GetFollowers()
    {
        // Returns the stored list itself, so changes made by callers show here.
        return followers;
    }
    
    public void Disconnect()
    {
    }
}

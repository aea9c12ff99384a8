/*
 * Runs once at startup as a coroutine that prepares settings and then hands off to the next scene.
 * In order, it turns off dynamic quality on Windows 7, makes sure the folder list JSON exists and
 * migrates the old text list into it, and corrects the screen resolution. It then applies the
 * saved antialiasing level and reads command-line flags into static settings. Finally it loads
 * either the framerate quality tester or the title or name-entry scene.
 */
using UnityEngine;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using AS2.ExtendedEntities;

public class PrePreLoader : MonoBehaviour {
	
	IEnumerator Start() {
        string operatingSystem = SystemInfo.operatingSystem;
        Debug.Log(operatingSystem);
        if(operatingSystem.ToLower().Contains("windows 7"))
        {
            DynamicQuality.usingDynamicQuality = false;
        }

        // Created as an empty JSON list before the migration below, which reads this file and
        // appends to it.
        if (!File.Exists("MoreFolders.json"))
        {
            File.WriteAllText("MoreFolders.json", JsonConvert.SerializeObject(new List<MoreFoldersItem>()));
        }

        // Pairs name= and path= lines by position and stores each name and path, prefix dropped, with
        // Position -1. Nothing is migrated unless the counts match. The old file is deleted
        // afterwards, so this runs only once.
        if (File.Exists("moreFolders.txt")) //old style
        {
            string[] allLines = File.ReadAllLines("moreFolders.txt");
            string[] names = allLines.Where(x => x.StartsWith("name=")).ToArray();
            string[] folders = allLines.Where(x => x.StartsWith("path=")).ToArray();
            if (names.Length == folders.Length)
            {
                var old = JsonConvert.DeserializeObject<List<MoreFoldersItem>>(File.ReadAllText("MoreFolders.json"));
                for (int i = 0; i < names.Length; i++)
                {
                    old.Add(new MoreFoldersItem
                    {
                        Name = names[i].Substring(5),
                        Path = folders[i].Substring(5),
                        Position = -1
                    });
                }
                File.WriteAllText("MoreFolders.json", JsonConvert.SerializeObject(old));
            }
            File.Delete("moreFolders.txt");
        }

		Debug.Log( SystemInfo.processorType );
		
		Debug.Log( "LoadingProfile - Game startup. Timestamp:" + Time.realtimeSinceStartup );
		
		Time.timeScale = 1;
		
		// Runs once per install on the Windows player. A fullscreen window that is not at the
		// desktop resolution is switched to it and saved, and the flag is set even when no change
		// was needed.
		if( Screen.fullScreen == true && Application.platform == RuntimePlatform.WindowsPlayer && PlayerPrefs.GetInt("HasInitializedToFullscreenNativeResolution") != 1)
		{
			if( Screen.width != Screen.currentResolution.width || Screen.height != Screen.currentResolution.height)
			{
				Screen.SetResolution (Screen.currentResolution.width, Screen.currentResolution.height, true);  
				Settings.SetResolutionInPlayerPrefs(Screen.currentResolution.width, Screen.currentResolution.height);
			}
			PlayerPrefs.SetInt("HasInitializedToFullscreenNativeResolution", 1);
		}
			
		//fixes bug where resolution gets mangled / black screen appears
		if( Screen.width < 400 || Screen.height < 200)
		{
			bool madeRes = false;
			for( int i = 0; i < Screen.resolutions.Length; i++ )
			{
				if( Screen.resolutions[i].width > 600 && Screen.resolutions[i].height > 300  )
				{
					Screen.SetResolution( Screen.resolutions[i].width, Screen.resolutions[i].height, false ); //nonfullscreen at first
					Settings.SetResolutionInPlayerPrefs(Screen.resolutions[i].width, Screen.resolutions[i].height);
					madeRes = true;
					break;	
				}
			}
			if( madeRes == false )
			{
				Screen.SetResolution( 1280, 720, false ); //nonfullscreen at first
				Settings.SetResolutionInPlayerPrefs(1280, 720);
			}
		}

		bool forceRedetectQualityLevel = false;
		
		Settings.ChangeToAALevel( PlayerPrefs.GetInt("Antialiasing amount", 0)  ); 
		
		bool doTest = true;
        string[] args = System.Environment.GetCommandLineArgs();
        // Flags match case-insensitively. +baseurl and +commandsport take the following argument
        // when it is non-empty; for example, +commandsport 9000 sets the port string to 9000.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].ToLower() == "+baseurl")
            {
                if(args.Length > i + 1 && !string.IsNullOrEmpty(args[i + 1]))
                {
                   AS2.Globals.BaseUrl = args[i + 1];
                }
            }
            if (args[i].ToLower() == "+noperformancetest")
            {
                doTest = false;
                continue;
            }
            else if(args[i].ToLower() == "+allowcommands")
            {
                NamedPipeServer.allowCommandServer = true;
            }
            else if (args[i].ToLower() == "+commandsport")
            {
                if (args.Length > i + 1 && !string.IsNullOrEmpty(args[i + 1]))
                    NamedPipeServer.commandServerPort = args[i + 1];
            }
            else if (args[i].ToLower() == "+localscorepriority")
            {
                Game.localScorePriority = true;
            }
            else if( args[i].ToLower() == "+adaptivequalitydebug")
            {
                DynamicQuality.forceDebugDisplayFromCommandLine = true;
            }
        }

        bool acquired = false;
        if(doTest)
        {
            Debug.Log("need to performance test?");
            // Skipped when the quality was set by hand. A quality saved for the current screen
            // height, such as AutodetectedQuality_1080, is reused. Otherwise the tester scene runs
            // and moves on to PreTitleScreen itself.
            if ((PlayerPrefs.GetInt("QualityManuallyChanged", 0) == 0) | forceRedetectQualityLevel)
            {
                int prefSetQuality = PlayerPrefs.GetInt("AutodetectedQuality_" + Screen.height.ToString(), -1);
                if (prefSetQuality >= 0 && !forceRedetectQualityLevel)
                {
                    Settings.ChangeAndSaveQualityLevelNow(prefSetQuality);
                }
                else
                {
                    Debug.Log("heading to tester");
                    FramerateQualityChecker.showText = true;
                    FramerateQualityChecker.nextSceneName = "PreTitleScreen";
                    // acquired stops the scene load below from replacing the tester scene.
                    acquired = true;
                    Debug.Log("LoadingProfile - Testing for best quality. Timestamp:" + Time.realtimeSinceStartup);
                    Application.LoadLevel("FramerateQualityChecker");
                }
                
            }
        }

        // When no test runs, local score priority sends the player to name entry first.
        if (!acquired)
        {
            if (Game.localScorePriority == true)
                Application.LoadLevel("LocalnameEntry"); //login is optional anyway.
            else
                Application.LoadLevel("PreTitleScreen"); //login is optional anyway.
        }

        yield return null;
	}
}

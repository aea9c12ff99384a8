/*
 * Runs a sandboxed skin script and feeds its Update function each frame. DoCode resets the scene,
 * runs the script text and stores any global Update; LateUpdate then calls it with five numbers
 * during gameplay, pausing after an error until DoCode runs again. The interpreter and loader are
 * shared statically from Awake until OnDisable.
 */
using System;
using System.Collections.Generic;
using LuaInterface;
using UnityEngine;
using Object = UnityEngine.Object;

public class LuaController : MonoBehaviour
{
    public Spectrum musicPlayer;
    public SceneManager sm;
    public TextAsset luaScript;
    private string runtimeStatus = string.Empty;
    
    private bool shouldRun = true;
    private string codeStatus = string.Empty;
    public string syntaxError = string.Empty;
    public string runtimeError = string.Empty;
    public List<LuaFunction> LuaUpdateFunction = new List<LuaFunction>();

    public static int keepAliveCode;
    public static Lua lua;

    private static BundleLoader bundleLoader;
    
    private Killswitch[] cubes;

    bool hasCompiled = false;

    /// <summary>
    /// Disposes the shared interpreter and loader and nulls them, so a second call finds lua null
    /// and does nothing.
    /// </summary>
    private void OnDisable()
    {
        if (lua != null)
        {
            lua.Dispose();
            bundleLoader.Dispose();
            lua = null;
            bundleLoader = null;
        }
    } 

    void Awake()
    {
        lua = LuaSandbox.NewLua("Skin");
        bundleLoader = new BundleLoader(lua, () => CodeEditor.skinPath, write);
    }

    public double GetCurrentTrackLocation()
    {
        // Offsets the playhead's ring position by one, so ring position 0 reports 1.0 and 2.5
        // reports 3.5.
        return 1.0 + SongSync.Playhead.ringPos;
    }
 
    private void LateUpdate()
    {
        // Nothing runs before gameplay starts, when Lua updates are disallowed, or when the script
        // defined no Update.
        if(!Game.Instance.gameplayStarted || !LuaMods.allowLuaUpdateFunction || LuaUpdateFunction.Count == 0) return;

        if (!shouldRun)
        {
            runtimeStatus = "runtime: errorpaused";
            return;
        }

        runtimeError = string.Empty;
        runtimeStatus = "runtime: allgood";
        
        try
        {
            double deltaTime = Time.deltaTime;
            // Below half speed (for example a timeScale of 0.3) the script is told that no time
            // passed.
            if (Time.timeScale < 0.5f) deltaTime = 0f;

            // The script receives, in order, elapsed time, track location, strafe, jump height and
            // the current ring's normalized intensity, all as doubles.
            object[] args = new object[] {
                deltaTime,
                GetCurrentTrackLocation(),
                (double)Surfer.singlePlayerOnly_latestStrafe,
                (double)Surfer.singlePlayerOnly_latestJumpHeight,
                (double)Highway.Instance.rings[SongSync.Playhead.iCurrentRing].intensityNormalized
            };
            
            foreach (var luaFunc in LuaUpdateFunction)
                luaFunc.Call(args);
        }
        catch (LuaInterface.LuaAPI.LuaInternalException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A script error stops further calls, keeps the message for display and broadcasts it.
            shouldRun = false;
            runtimeStatus = "runtime: error";
            runtimeError = ex.ToString();
            Logger.LogError("Caught Lua skin Error on Update:" + ex);
            Messenger<string>.Broadcast("LuaSkinError", ex.ToString());
        }
        
        lua.CleanLeaks();
    }

    public void DoCodeExternalFile(string code)
    {
    }


    public void DoCode(string code, string path)
    {
        Debug.Log("*****************DoCode");
        LuaUpdateFunction.Clear();
        syntaxError = string.Empty;
        shouldRun = true;
        codeStatus = "syntax: correct";
        bool doCodeSuccessful = true;
        
        SceneManager.instance.ResetForNextScriptRun();
        // The counter wraps to 0 after 99999999; the previous value is kept so it can be restored.
        int curKeepAliveCode = keepAliveCode;
        keepAliveCode++;
        if(keepAliveCode > 99999999)
            keepAliveCode = 0;

        Messenger.Broadcast("SkinCodeAboutToRun");
        try
        {
            // A failing script is logged and broadcast, but control still reaches the Update
            // lookup below.
            lua.DoStringFromFile(code, path);
        }
        catch(LuaInterface.LuaAPI.LuaInternalException)
        {
            throw;
        }
        catch(Exception ex)
        {
            doCodeSuccessful = false;
            codeStatus = "syntax: error";
            syntaxError = ex.ToString();
            Logger.LogError("LuaSkinError: " + ex);
            Messenger<string>.Broadcast("LuaSkinError", ex.ToString());
        }

        //update functions
        LuaFunction luaFunc = lua.GetFunction("Update");
        // Only a global function named Update is picked up; without one, LateUpdate returns early.
        if (luaFunc != null)
        {
            LuaUpdateFunction.Add(luaFunc);
        }
        
        if (doCodeSuccessful)
        {
            Debug.Log("docode was successful");
            hasCompiled = true;
            Messenger<int>.Broadcast("CheckKeepAlive",keepAliveCode,MessengerMode.DONT_REQUIRE_LISTENER);
            DeathRow.Instance.KillAll();
        }
        else
        {
            keepAliveCode = curKeepAliveCode;
        }

        lua.CleanLeaks();
    }



    // overloads the lua print()
    public void write(object o)
    {
        // A null value broadcasts a null line; tables are flattened recursively and other values
        // use ToString.
        string line = null;
        if(o != null)
        {
            if (o is string)
                line = (string)o;
            else
            {
                if (o is LuaTable)
                {
                    LuaTable tbl = (LuaTable)o;
                    line = LuaX.TableToString_Recursive(tbl);
                }
                else
                {
                    line = o.ToString();
                }
            }
        }
        
        Messenger<string>.Broadcast("LuaSkinPrintText", line);
        // In the editor the text is only broadcast, not also logged.
        if(!Application.isEditor)
            Debug.Log("Lua Skin:" + line);
    }
}

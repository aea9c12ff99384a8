/*
 * Connects one sandboxed Lua mod script to the running game. It forwards gameplay events from the
 * Messenger bus into named Lua global functions, and exposes public methods the script calls to
 * read game state or push changes back. Each event handler looks up its Lua global on every event
 * and calls it with numeric arguments cast to double. It then passes internal Lua errors on and
 * reports every other exception as a LuaModError broadcast. Most API methods read keys from a
 * LuaTable with defaults, write into shared singletons such as CharacterManager, SkinManager,
 * Puzzle and Highway or broadcast an event, then dispose the table; indices are 1-based on the Lua
 * side and 0-based in C#. InitLua must build the state and DoCode must run the script before
 * events arrive; Update, LateLateUpdate and a coroutine pump then call the collected per-frame
 * functions while the game runs.
 */
using UnityEngine;
using System;
using LuaInterface;
using System.Collections.Generic;
using InControl;
using Coherent.UI;
using Ionic.Zip;
using static SongSync;

public partial class LuaMods : MonoBehaviour
{

    public static LuaMods instance;
    /// <summary>
    /// Global Update functions collected by DoCode and called each frame from Update; emptied
    /// whenever the Lua state is rebuilt or disposed, so no function from an old state is called
    /// again.
    /// </summary>
    private List<LuaFunction> LuaUpdateFunction = new List<LuaFunction>();
    /// <summary>
    /// Counterpart list filled from the global LateUpdate and called from LateLateUpdate.
    /// </summary>
    private List<LuaFunction> LuaLateUpdateFunction = new List<LuaFunction>();
    /// <summary>
    /// Current Lua state; null before InitLua and after OnDisable, and the handlers and
    /// table-building methods dereference it directly.
    /// </summary>
    private Lua lua;
    /// <summary>
    /// Created together with each Lua state and disposed together with it.
    /// </summary>
    private BundleLoader bundleLoader;
    /// <summary>
    /// Set by GameplaySettings from usetrickscorewindow, and back to true whenever that key is
    /// absent.
    /// </summary>
    public static bool allowTrickScoreWindow = true;
    /// <summary>
    /// Renderers made by BatchRenderEveryFrame, keyed by uniqueName so UpdateBatchRenderer can find
    /// them later; created lazily on first use.
    /// </summary>
    private Dictionary<string, BatchRenderEveryFrame> batchRenderers;

    public static bool hasReloadedOnFileChange = false;

    /// <summary>
    /// Public flag that is true only while SetPuzzle is applying a table.
    /// </summary>
    public static bool currentlyInSetPuzzle;
    /// <summary>
    /// Re-entrancy guard for OnPuzzleCollectingMatches; GameplaySettings also clears it.
    /// </summary>
    public static bool currentlyInOnPuzzleCollecting;
    /// <summary>
    /// Argument arrays allocated on first use and reused on every later call, so these frequent
    /// events do not allocate a new array each time.
    /// </summary>
    private object[] overfillArgs;
    private object[] puzzleCollectingArgs;

    private void Awake()
    {
        // Keeps this component, and with it the Lua state, alive across scene loads.
        DontDestroyOnLoad(this);
    }

    /// <summary>
    /// Builds a fresh Lua state for a new mod run. It first re-enables per-frame Lua calls and
    /// forgets the clone registry and clone counter. It then disposes any previous state and bundle
    /// loader and empties both update lists, and finally sets up the new sandbox, loader and
    /// coroutine pump.
    /// </summary>
    private void InitLua()
    {
        allowLuaUpdateFunction = true;
        clones = null;
        numClonesCreated = 0;
        if (lua != null)
        {
            lua.Dispose();
            bundleLoader.Dispose();
            LuaUpdateFunction.Clear();
            LuaLateUpdateFunction.Clear();
        }
        // Sandbox named "Mod"; every later API call and event handler talks to this state.
        lua = LuaSandbox.NewLua("Mod");
        // The mod path is passed as a lambda, so CodeEditor.modPath is read whenever the loader
        // invokes it rather than fixed at construction; printFromLua is handed over as its output
        // callback.
        bundleLoader = new BundleLoader(lua, () => CodeEditor.modPath, printFromLua);
        // remove dofile and loadfile from mod api because no permission, and scary
        lua["loadfile"] = null;
        lua["dofile"] = null;
        // Looked up once per state; Update calls it every frame with delta time when it is not
        // null.
        LuaCoroutineUpdateFunction = lua.GetFunction("wakeUpWaitingThreads");
    }
    // Use this for initialization
    void Start()
    {
    }
    /// <summary>
    /// Subscribes every game event this class forwards to Lua. Each AddListener has a matching
    /// RemoveListener in OnDisable with the same name and delegate signature, and the two lists
    /// must stay in step or a disabled component keeps receiving events.
    /// </summary>
    private void OnEnable()
    {
        Messenger.AddListener("BeforeBuildHighway", BeforeBuildHighway);
        Messenger<TrackServer.Node[]>.AddListener("HighwayBuilt_ModTime", HighwayBuilt_ModTime);
        Messenger<TrafficGenerator.Block[]>.AddListener("TrafficBuilt_EarlyOne", OnTrafficBuilt_EarlyOne);
        Messenger.AddListener("GameplayStart_EarlyOne", OnGameplayStart_EarlyOne);
        Messenger<bool>.AddListener("PuzzleCollectingMatches", OnPuzzleCollectingMatches);
        Messenger.AddListener("RequestFinalScoring", OnRequestFinalScoring);
        Messenger<float, int, float>.AddListener("PlayerJumpedFromRingWithMultiplier", OnPlayerJumpedFromRingWithMultiplier);
        Messenger<int, float>.AddListener("PlayerLandedFromDistanceTime", OnPlayerLandedFromDistance);
        Messenger<int, float>.AddListener("PlayerCrashLandedFromDistanceTime", OnPlayerCrashLandedFromDistanceTime);
        Messenger<int>.AddListener("TrickStarted", OnTrickStarted);
        Messenger<int, int>.AddListener("TrickDone", OnTrickDone);
        Messenger.AddListener("BlockAddedToPuzzle", OnBlockAddedToPuzzle);
        Messenger.AddListener("SkinCodeAboutToRun", OnSkinCodeAboutToRun);
        Messenger<int>.AddListener("PuzzleOverfill", OnPuzzleOverfill);
        Messenger<float>.AddListener("PlayerHeightEstablished", OnPlayerHeightEstablished);
    }
    private void OnDisable()
    {
        Messenger.RemoveListener("BeforeBuildHighway", BeforeBuildHighway);
        Messenger<TrackServer.Node[]>.RemoveListener("HighwayBuilt_ModTime", HighwayBuilt_ModTime);
        Messenger<TrafficGenerator.Block[]>.RemoveListener("TrafficBuilt_EarlyOne", OnTrafficBuilt_EarlyOne);
        Messenger.RemoveListener("GameplayStart_EarlyOne", OnGameplayStart_EarlyOne);
        Messenger<bool>.RemoveListener("PuzzleCollectingMatches", OnPuzzleCollectingMatches);
        Messenger.RemoveListener("RequestFinalScoring", OnRequestFinalScoring);
        Messenger<float, int, float>.RemoveListener("PlayerJumpedFromRingWithMultiplier", OnPlayerJumpedFromRingWithMultiplier);
        Messenger<int, float>.RemoveListener("PlayerLandedFromDistanceTime", OnPlayerLandedFromDistance);
        Messenger<int, float>.RemoveListener("PlayerCrashLandedFromDistanceTime", OnPlayerCrashLandedFromDistanceTime);
        Messenger<int>.RemoveListener("TrickStarted", OnTrickStarted);
        Messenger<int, int>.RemoveListener("TrickDone", OnTrickDone);
        Messenger.RemoveListener("BlockAddedToPuzzle", OnBlockAddedToPuzzle);
        Messenger.RemoveListener("SkinCodeAboutToRun", OnSkinCodeAboutToRun);
        Messenger<int>.RemoveListener("PuzzleOverfill", OnPuzzleOverfill);
        Messenger<float>.RemoveListener("PlayerHeightEstablished", OnPlayerHeightEstablished);
        // Disabling tears the Lua state down; setting the fields to null lets InitLua's check see
        // that no state is left to dispose.
        if (lua != null)
        {
            lua.Dispose();
            bundleLoader.Dispose();
            lua = null;
            bundleLoader = null;
            LuaUpdateFunction.Clear();
            LuaLateUpdateFunction.Clear();
        }
    }

    //----------------------------------------
    // functions exposed to lua
    public void SetPlayerStrafe(double strafe)
    {
        // Lua numbers arrive as double and are narrowed to float for the listener.
        Messenger<float>.Broadcast("SetPlayerStrafe", (float)strafe, MessengerMode.DONT_REQUIRE_LISTENER);
    }

    public double GetSetting_MouseSpeed()
    {
        return Game.Instance.settings.mouseSpeed;
    }
    public bool GetSetting_AutoCenterPreferred()
    {
        return Extras.autocenterVehicle;
    }

    public void RumbleActiveGamepad(double left, double right)
    {
        // The first broadcast argument is always true; the two intensities are narrowed from
        // double to float.
        bool active = true;
        Messenger<bool, float, float>.Broadcast("Rumble"
            , active
            , (float)left //RumbleLeftIntensity
            , (float)right //RumbleRightIntensity
            , MessengerMode.DONT_REQUIRE_LISTENER);
    }

    public double GetMillisecondsSinceStartup()
    {
        // Real time since startup in milliseconds, e.g. 2.5 seconds gives 2500; it keeps advancing
        // while Time.timeScale is 0.
        return Time.realtimeSinceStartup * 1000f;
    }
    /// <summary>
    /// Returns the current block palette as a 1-based Lua array of {r, g, b, a} tables, one per
    /// color.
    /// </summary>
    public LuaTable GetBlockColors()
    {
        Color[] header_colors = GlobalColors.GetBlockColors();
        LuaTable colors = lua.NewTable(header_colors.Length, 0);
        for (int i = 0; i < header_colors.Length; i++)
        {
            Color orig = header_colors[i];
            LuaTable color = lua.NewTable(0, 4);
            color.RawSetValue("r", orig.r);
            color.RawSetValue("g", orig.g);
            color.RawSetValue("b", orig.b);
            color.RawSetValue("a", orig.a);
            // Color i goes to Lua slot i + 1; disposing the handle after storing it releases only
            // the C# reference, and the array still holds the table.
            colors.RawSet(i + 1, color);
            color.Dispose();
        }
        return colors;
    }
    /// <summary>
    /// Converts the Lua table to colors, installs them as the global block palette, then sets the
    /// CharacterManager flag that lets a skin change block colors.
    /// </summary>
    public void SetBlockColors(LuaTable table)
    {
        GlobalColors.SetBlockColors(LuaX.TableToColors(table));
        CharacterManager.Instance.allowSkinToChangeBlockColors_IfItHasEnoughColors = true;
    }

    /// <summary>
    /// Forwards a completed trick to the global OnTrickCompleted when the script defines one; id
    /// and points reach Lua as doubles.
    /// </summary>
    private void OnTrickDone(int trickID, int trickPoints)
    {
        try
        {
            LuaFunction trickCompletedFunction = lua.GetFunction("OnTrickCompleted");
            if (trickCompletedFunction != null)
            {
                trickCompletedFunction.Call((double)trickID, (double)trickPoints);
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            // Internal Lua errors go on to the caller unchanged; every other exception is logged
            // and broadcast as LuaModError, so a failing mod handler does not escape this
            // listener. The same split is used by every handler and per-frame call below.
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod error in OnTrickCompleted: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }
    }

    /// <summary>
    /// Forwards the start of a trick to the global OnTrickStarted, passing only the trick id.
    /// </summary>
    private void OnTrickStarted(int trickID)
    {
        try
        {
            LuaFunction trickCompletedFunction = lua.GetFunction("OnTrickStarted");
            if (trickCompletedFunction != null)
            {
                trickCompletedFunction.Call((double)trickID);
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (System.Exception e)
        {
            Logger.LogError("LuaMod error in OnTrickStarted: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }
    }

    /// <summary>
    /// Shared body for normal and crash landings. The achievement tracker is told first,
    /// independent of the Lua call, so it still runs when the script has no OnPlayerLanded or when
    /// that call fails.
    /// </summary>
    void OnPlayerLandedOrCrashLanded(int dist, float time, bool isCrash)
    {
        SteamAchievements.instance.OnWakeboardLanded(dist, time, isCrash);
        try
        {
            LuaFunction landedFunction = lua.GetFunction("OnPlayerLanded");
            if (landedFunction != (LuaFunction)null)
            {
                // Lua receives (time, distance, isCrash), which is not the C# parameter order
                // (dist, time).
                landedFunction.Call((double)time, (double)dist, isCrash);
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod error in OnPlayerLanded: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }
    }
    /// <summary>
    /// Crash landings pass isCrash = true; OnPlayerLandedFromDistance below passes false.
    /// </summary>
    void OnPlayerCrashLandedFromDistanceTime(int dist, float time)
    {
        OnPlayerLandedOrCrashLanded(dist, time, true);
    }
    void OnPlayerLandedFromDistance(int dist, float time)
    {
        OnPlayerLandedOrCrashLanded(dist, time, false);
    }
    /// <summary>
    /// Updates jump achievements first, then calls the global OnPlayerJumped with air seconds, ring
    /// index and trick multiplier, all as doubles; the ring index is passed as received.
    /// </summary>
    public void OnPlayerJumpedFromRingWithMultiplier(float airSeconds, int jumpFirstRing, float trickMultiplier)
    {
        SteamAchievements.instance.OnWakeboardJumped(airSeconds, trickMultiplier);
        try
        {
            LuaFunction jumpedFunction = lua.GetFunction("OnPlayerJumped");
            if (jumpedFunction != (LuaFunction)null)
            {
                jumpedFunction.Call((double)airSeconds, (double)jumpFirstRing, (double)trickMultiplier);
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod error in OnPlayerJumped: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }
    }

    public void DoJump()
    {
        // Requests an immediate jump through the JumpNow event.
        Messenger.Broadcast("JumpNow", MessengerMode.DONT_REQUIRE_LISTENER);
    }

    /// <summary>
    /// Copies the leading run of boolean entries, starting at Lua index 1, into trickEnabled and
    /// stops at the first nil or non-boolean value.
    /// </summary>
    public void SetTricksEnabled(LuaTable table)
    {
        bool tableLongerThanTricks = false;
        for (int tableIndex = 1; ; tableIndex++)
        {
            object o = table[tableIndex];
            if (o == null || !(o is bool))
            {
                break;
            }
            // A boolean past the end of the current array ends the in-place copy; entries already
            // written stay, and the array is rebuilt below.
            if (tableIndex > CharacterManager.Instance.trickEnabled.Length)
            {
                tableLongerThanTricks = true;
                break;
            }
            CharacterManager.Instance.trickEnabled[tableIndex - 1] = (bool)o;
        }

        // When the table fits, only the first pass has any effect; e.g. with 5 tricks and the
        // table {true, false}, only the first two flags change.
        if (!tableLongerThanTricks)
        {
            return;
        }

        // now make sure the data-driven system specifically supports these trickpoints

        List<bool> newTricksEnabled = new List<bool>();

        // The second pass reads the same leading run into a list; e.g. 3 tricks and {true, true,
        // false, true} give a new 4-entry array.
        for (int tableIndex = 1; ; tableIndex++)
        {
            object o = table[tableIndex];
            if (o == null || !(o is bool))
            {
                break;
            }
            newTricksEnabled.Add((bool)o);
        }

        CharacterManager.Instance.trickEnabled = newTricksEnabled.ToArray();
    }

    public void DoTrick(double tid)
    {
        // Lua numbers are truncated toward zero, so 2.9 becomes trick 2.
        Messenger<int>.Broadcast("TrickNow", (int)tid, MessengerMode.DONT_REQUIRE_LISTENER);
    }
    public int GetQualityLevel()
    {
        // Unity quality levels start at 0 and Lua sees them starting at 1, so level 0 is reported
        // as 1.
        return QualitySettings.GetQualityLevel() + 1;
    }
    /// <summary>
    /// Writes each key/value of the table into SkinManager.skinProperties, overwriting keys that
    /// already exist. Plain values are stored as received, nested tables become dictionaries, and
    /// any other Lua object is disposed and not stored.
    /// </summary>
    public void SetSkinProperties(LuaTable table)
    {
        var dict = SkinManager.skinProperties;
        table.ForEachS((key, value) =>
        {
            if (value is LuaBase)
            {
                LuaTable valueTable = value as LuaTable;
                if (valueTable == null)
                {
                    ((LuaBase)value).Dispose();
                    return;
                }

                // Only pairs whose key and value are both IsSupported are kept; other pairs are
                // dropped without notice.
                var value_dict = new Dictionary<LuaValue, LuaValue>();
                valueTable.ForEachVV((k, v) =>
                {
                    if (k.IsSupported && v.IsSupported)
                    {
                        value_dict[k] = v;
                    }
                });
                // The dictionary replaces the table as the stored value, so skinProperties does
                // not keep the LuaTable handle.
                value = value_dict;
            }
            dict[key] = value;
        });
        table.Dispose();
    }
    /// <summary>
    /// Triggers an air debris flash: a numeric colorID selects a palette index, otherwise the
    /// explicit color under "color" is used. Duration defaults to 0.5 seconds and size scaler to
    /// 2.0.
    /// </summary>
    public void FlashAirDebris(LuaTable table)
    {
        int? colorID = (int?)table.GetValue("colorID");
        Color? orig_color = null;
        if (colorID == null)
        {
            orig_color = LuaX.OasColor(table["color"]).Value;
        }
        // Both broadcasts send scale before duration, the reverse of the order in which they are
        // read here.
        float duration = table.GetValue("duration").OrDefault(0.5f);
        float scale = table.GetValue("sizescaler").OrDefault(2.0f);

        if (colorID != null)
        {
            Messenger<int, float, float>.Broadcast("FlashAirDebris", colorID.Value, scale, duration, MessengerMode.DONT_REQUIRE_LISTENER);
        }
        else
        {
            Messenger<Color, float, float>.Broadcast("FlashAirDebrisColor", orig_color.Value, scale, duration, MessengerMode.DONT_REQUIRE_LISTENER);
        }
        // Set after either broadcast, recording that Lua flashed the debris directly.
        AirDebris.hasFlashedDirectlyFromLua = true;
    }
    public void HitTraffic(LuaTable table)
    {
        // Reports a traffic block as collected; type and lane default to 0 and the position to the
        // origin when missing.
        int col = table.GetValue("type").OrDefault(0);
        int lane = table.GetValue("lane").OrDefault(0);

        Vector3 pos = LuaX.OToVector3(table["pos"], Vector3.zero);
        Messenger<int, int, Vector3>.Broadcast("TrafficCollectedFromLua", col, lane, pos, MessengerMode.DONT_REQUIRE_LISTENER);
    }
    public void HideTraffic(LuaTable table)
    {
        int[] indices = LuaX.TableToInts(table);

        // we require 1 indexed from Lua, so decrement the indices before we pass them on...
        for (int i = 0; i < indices.Length; i++)
        {
            // Clamped at 0, so 1 becomes 0 and 3 becomes 2, and a 0 or negative index also becomes
            // 0.
            indices[i] = Mathf.Max(0, indices[i] - 1);
        }
        Messenger<int[]>.Broadcast("HideBlocks", indices, MessengerMode.DONT_REQUIRE_LISTENER);
        table.Dispose();
    }

    /// <summary>
    /// Builds one minimap marker for each table value in the argument, skipping non-table values,
    /// and broadcasts the whole list in one AddTrackMarkers event.
    /// </summary>
    public void AddMinimapMarkers(LuaTable table)
    {
        List<MinimapTexture.TrackMarker> addMarkers = new List<MinimapTexture.TrackMarker>();
        table.ForEachV((LuaValue key, object value) =>
        {
            LuaTable markerTable = value as LuaTable;
            if (markerTable == null) return;
            var marker = new MinimapTexture.TrackMarker();
            // tracknode is stored as given; startheight and endheight default to 0.
            marker.ring = markerTable.GetValue("tracknode").OrDefault(0);
            marker.bottomHeight = markerTable.GetValue("startheight").OrDefault(0f);
            marker.topHeight = markerTable.GetValue("endheight").OrDefault(0f);
            // A value that converts to a Color is stored as the marker color; otherwise a numeric
            // "color" becomes a palette index, e.g. 2.0 gives colorID 2. Any other value leaves
            // both unset.
            var orig_color = marker.color = LuaX.OasColor(markerTable["color"]);
            if (!orig_color.HasValue)
            {
                if (markerTable["color"] is double)
                {
                    marker.colorID = (int)((double)markerTable["color"]);
                }
            }

            addMarkers.Add(marker);
        });
        table.Dispose();

        Messenger<List<MinimapTexture.TrackMarker>>.Broadcast("AddTrackMarkers"
                                        , addMarkers
                                        , MessengerMode.DONT_REQUIRE_LISTENER);
    }
    /// <summary>
    /// Collects block edits from an array of tables and broadcasts them together as one
    /// ChangeBlocks event.
    /// </summary>
    public void ChangeTraffic(LuaTable table)
    {
        List<TrafficManager.BlockModifier> changes = new List<TrafficManager.BlockModifier>();
        table.ForEachV((LuaValue key, object value) =>
        {
            LuaTable blockChangeTable = value as LuaTable;
            if (blockChangeTable == null)
            {
                return;
            }
            // The using block disposes each entry table once read, including entries skipped for
            // lacking an index.
            using (var temp = blockChangeTable)
            {
                TrafficManager.BlockModifier blockChange = new TrafficManager.BlockModifier();
                LuaValue index = blockChangeTable.GetValue("index");
                // Entries without an index are dropped; Lua index 5 targets block 4.
                if (index.Type != LuaType.Nil)
                {
                    blockChange.index = index.OrDefault(1) - 1; // -1 because in code it is zero-indexed
                    blockChange.powerupName = blockChangeTable.GetValue("powerupname").AsString;

                    LuaValue typeValue = blockChangeTable.GetValue("type");
                    // type is assigned only when present, so otherwise the modifier keeps whatever
                    // its constructor gives it; v3offset defaults to the zero vector.
                    if (typeValue.Type != LuaType.Nil)
                    {
                        blockChange.type = typeValue.OrDefault(1);
                    }

                    blockChange.vOffset = LuaX.GetVector3(blockChangeTable, "v3offset", Vector3.zero);

                    changes.Add(blockChange);
                }
            }
        });

        Messenger<List<TrafficManager.BlockModifier>>.Broadcast("ChangeBlocks"
                                        , changes
                                        , MessengerMode.DONT_REQUIRE_LISTENER);
        table.Dispose();
    }
    /// <summary>
    /// Configures cameras. A boolean cameraortho is applied in either format. A table under "pos"
    /// selects the forced-camera format; otherwise nearcam and farcam tables supply positions,
    /// rotations and strafe factors.
    /// </summary>
    public void SetCamera(LuaTable table)
    {
        // first check for the old setcamera format. there should be no "pos" value
        var orthoCamValue = table["cameraortho"];
        if (orthoCamValue is bool)
        {
            SkinManager.useOrthographicCameras = (bool)orthoCamValue;
        }
        var cameraValue = table["pos"];
        if (cameraValue is LuaTable)
        {
            // the new style. this means there's a couple of variables in the table.
            SkinManager.useModForcedCamera = true;
            SkinManager.modForcedPos = LuaX.OToVector3(table["pos"], Vector3.zero);
            SkinManager.modForcedRot = LuaX.OToVector3(table["rot"], Vector3.zero);
            // parentrot is optional; the forced parent rotation is switched on only when it reads
            // as a vector.
            if (LuaX.TryReadVector3(table["parentrot"], ref SkinManager.modForcedParentRot))
            {
                SkinManager.useModForcedCameraParentRot = true;
            }

            LuaValue railoffset = table.GetValue("railoffset");
            // A numeric railoffset sets the camera's track offset, the string "detached" unhooks
            // the camera from the track, and anything else leaves both settings as they were.
            switch(railoffset.Type)
            {
                case LuaType.Number:
                    SkinManager.cameraTrackOffset = (float)railoffset;
                    break;
                case LuaType.String:
                    if (((string)railoffset) == "detached")
                    {
                        SkinManager.attachCameraToTrack = false;
                    }
                    break;
                default:
                    break;
            }
        }
        else
        {
            // the old style. 2 tables for near/far parameters
            LuaTable pos = table["nearcam"] as LuaTable;
            // nearcam feeds the first-person camera and the near third-person camera with the same
            // pos and rot; a missing strafiness gives 0.
            if (pos != null)
            {
                SkinManager.firstPersonPos = LuaX.OToVector3(pos["pos"], Vector3.zero);
                SkinManager.ThirdPersonNearPos = LuaX.OToVector3(pos["pos"], Vector3.zero);
                SkinManager.firstPersonRot = LuaX.OToVector3(pos["rot"], Vector3.zero);
                SkinManager.ThirdPersonNearRot = LuaX.OToVector3(pos["rot"], Vector3.zero);
                SkinManager.thirdPersonNearStrafeFactor = pos.GetValue("strafiness").OrDefault(0f);
            }
            pos = table["farcam"] as LuaTable;
            if (pos != null)
            {
                SkinManager.ThirdPersonFarPos = LuaX.OToVector3(pos["pos"], Vector3.zero);
                SkinManager.ThirdPersonFarRot = LuaX.OToVector3(pos["rot"], Vector3.zero);
                SkinManager.thirdPersonFarStrafeFactor = pos.GetValue("strafiness").OrDefault(0f);
            }
        }
        table.Dispose();
    }
    public void HideBuiltinPlayerObjects()
    {
        // Hides surfer, vehicle and rooster through events; only the surfer also gets a
        // SkinManager flag.
        Messenger<bool>.Broadcast("HideSurfer", true, MessengerMode.DONT_REQUIRE_LISTENER);
        SkinManager.showSurfer = false;

        Messenger<bool>.Broadcast("HideVehicle", true, MessengerMode.DONT_REQUIRE_LISTENER);
        Messenger<bool>.Broadcast("HideRooster", true, MessengerMode.DONT_REQUIRE_LISTENER);

    }

    public void SetScoreboardNote(LuaTable table)
    {
        // Missing keys give 0 seconds visible, a light grey of 195, 195, 195 and empty text. The
        // table is disposed before broadcasting, since every value is already copied into locals.
        float secondsVisible = table.GetValue("secondsvisible").OrDefault(0f);
        Color color = LuaX.OtoColor(table["color"], new Color32(195, 195, 195, 255));
        string text = table.GetValue("text").OrDefault(string.Empty);
        table.Dispose();

        Messenger<string, float, Color>.Broadcast("AddScoreboardNote"
                                        , text
                                        , secondsVisible
                                        , color
                                        , MessengerMode.DONT_REQUIRE_LISTENER);
    }

    public double GetTrickMultiplier()
    {
        return Puzzle.instance.GetTrickMultiplier();
    }
    /// <summary>
    /// Snapshots the puzzle for Lua: cells[col][row] tables with type, matched, matchsize and
    /// matchcols, plus matchedcellscount and per-column pendingblockcounts, all 1-based.
    /// </summary>
    public LuaTable GetPuzzle()
    {
        // Must run first so the matched flags and match sizes read below reflect the current grid.
        Puzzle.instance.MarkMatchedCells();

        LuaTable cols = lua.NewTable(Puzzle.instance.width, 0);
        int matchedCellsCount = 0;
        for (int col = 0; col < Puzzle.instance.width; col++)
        {
            LuaTable row = lua.NewTable(Puzzle.instance.height, 0);
            for (int rowID = 0; rowID < Puzzle.instance.height; rowID++)
            {
                Puzzle.Cell orig = Puzzle.instance.cells[col, rowID];
                LuaTable block = lua.NewTable(0, 4);
                block.RawSetValue("type", (double)orig.colorID);
                block.RawSetValue("matched", orig.isMatched);
                if (orig.isMatched)
                {
                    matchedCellsCount++;
                }
                block.RawSetValue("matchsize", (double)orig.matchSize);

                // matchcols copies the cell's colsTouched values into a 1-based array.
                LuaTable colsTouchedTable = lua.NewTable(orig.colsTouched.Length, 0);

                for (int i = 0; i < orig.colsTouched.Length; i++)
                {
                    colsTouchedTable.RawSetValue(i + 1, orig.colsTouched[i]);
                }
                block.RawSet("matchcols", colsTouchedTable);
                row.RawSet(rowID + 1, block);
                // Child handles are disposed once stored in their parent, so only the returned
                // table keeps the Lua-side structure reachable from C#.
                colsTouchedTable.Dispose();
                block.Dispose();
            }
            cols.RawSet(col + 1, row);
            row.Dispose();
        }

        LuaTable puzzle = lua.NewTable(0, 3);
        // matchedcellscount is the number of cells whose isMatched flag is set, e.g. 6 when six
        // cells are marked.
        puzzle.RawSetValue("matchedcellscount", matchedCellsCount);
        puzzle.RawSet("cells", cols);
        cols.Dispose();

        // pendingblockcounts[c] holds the pending-block count of 0-based column c - 1.
        LuaTable neededForRow = lua.NewTable(Puzzle.instance.width, 0);
        for (int i = 0; i < Puzzle.instance.width; i++)
        {
            neededForRow[i + 1] = Puzzle.instance.GetNumPendingBlocks(i);
        }
        puzzle["pendingblockcounts"] = neededForRow;
        neededForRow.Dispose();

        return puzzle;
    }
    /// <summary>
    /// Applies a batch of Lua puzzle edits in a fixed order: track offset, timing (landing
    /// in-flight blocks, timer values, forced collection), new flying blocks, direct cell types,
    /// then flyups. A section is skipped when its key is absent or has the wrong type.
    /// </summary>
    public void SetPuzzle(LuaTable table)
    {
        currentlyInSetPuzzle = true;
        LuaValue trackoffset = table.GetValue("trackoffset");
        if (trackoffset.Type == LuaType.Number)
        {
            Puzzle.instance.SetTrackOffset((float)trackoffset);
        }

        LuaTable timing = table["timing"] as LuaTable;
        if (timing != null)
        {
            // Only the key's presence matters; any non-nil value, even false, lands all in-flight
            // blocks now.
            if (timing.ContainsKey("addallinflightblocksnow"))
            {
                Puzzle.instance.LandAllTransitionBlocksNow();
            }

            // TryGetAs leaves the target unchanged when the key is missing or unreadable, so a
            // partial timing table keeps the other values.
            timing.GetValue("matchtimer").TryGetAs(ref Puzzle.instance.matchTimer);
            timing.GetValue("matchtimerthreshold").TryGetAs(ref CharacterManager.Instance.matchCollectionTime);

            // A numeric collectnow_usingmultiplier forces collection of all matches with that
            // multiplier; sound playback defaults to on.
            var forceMultiValue = timing.GetValue("collectnow_usingmultiplier");
            if (forceMultiValue.Type == LuaType.Number)
            {
                var playAudio = timing.GetValue("collectioncanautoplaysounds").OrDefault(true);
                Puzzle.instance.CollectAllMatches((float)forceMultiValue, playAudio, false);
            }

            timing.Dispose();

        }

        LuaTable newBlocks = table["newblocks"] as LuaTable;
        if (newBlocks != null)
        {
            // Each new block is read and its table disposed before LaunchTransitionBlock runs;
            // transitionseconds is passed as null when absent, and shrinkdown defaults to true.
            newBlocks.ForEachV((key, value) =>
            {
                LuaTable newBlock = value as LuaTable;
                if (newBlock == null)
                {
                    return;
                }
                int type = newBlock.GetValue("type").OrDefault(0);
                float strafe = newBlock.GetValue("collision_strafe").OrDefault(0f);
                int col = newBlock.GetValue("puzzle_col").OrDefault(0);
                bool top = newBlock.GetValue("add_top").OrDefault(false);
                float? tts = newBlock.GetValue("transitionseconds").AsFloat;
                string powerupName = newBlock.GetValue("powerupname").AsString;
                bool shrinkdown = newBlock.GetValue("shrinkdown").OrDefault(true);
                newBlock.Dispose();
                Puzzle.instance.LaunchTransitionBlock(type, strafe, col, top, tts, powerupName, shrinkdown);
            });
            newBlocks.Dispose();
        }

        // cells is read as columns of rows, with Lua's 1-based positions becoming 0-based; only
        // each cell's type is written, defaulting to -1.
        LuaTable grid = table["cells"] as LuaTable;
        if (grid != null)
        {
            object[] cols = LuaX.Table2Array_Temp(grid);
            for (int colID = 0; colID < cols.Length; colID++)
            {
                if (cols[colID] is LuaTable)
                {
                    object[] rows = LuaX.Table2Array_Temp((LuaTable)cols[colID]);
                    for (int rowID = 0; rowID < rows.Length; rowID++)
                    {
                        if (rows[rowID] is LuaTable)
                        {
                            LuaTable cell = rows[rowID] as LuaTable;
                            // Entries outside the puzzle's width or height are logged and skipped,
                            // e.g. a fourth column on a 3-wide grid.
                            if (colID < Puzzle.instance.width && rowID < Puzzle.instance.height)
                            {
                                Puzzle.instance.cells[colID, rowID].colorID = cell.GetValue("type").OrDefault(-1);
                            }
                            else
                            {
                                Debug.LogError("Error: lua tried to write to puzzle cellsX,Y " + colID + "," + rowID);
                            }
                        }
                    }
                }
            }
            grid.Dispose();
        }

        // Each flyup launches with row, col and type defaulting to 0, passed as received.
        LuaTable flyups = table["flyups"] as LuaTable;
        if (flyups != null)
        {
            flyups.ForEachV((key, value) =>
            {
                LuaTable flyupdata = value as LuaTable;
                if (flyupdata != null)
                {
                    int row = flyupdata.GetValue("row").OrDefault(0);
                    int col = flyupdata.GetValue("col").OrDefault(0);
                    int type = flyupdata.GetValue("type").OrDefault(0);
                    Puzzle.instance.LaunchFlyup(row, col, type);
                    flyupdata.Dispose();
                }

            });
            flyups.Dispose();
        }

        table.Dispose();
        currentlyInSetPuzzle = false;
    }
    /// <summary>
    /// Notifies the global OnPuzzleBlockAdded, with no arguments, each time a block enters the
    /// puzzle.
    /// </summary>
    public void OnBlockAddedToPuzzle()
    {
        try
        {
            LuaFunction armedFunction = lua.GetFunction("OnPuzzleBlockAdded");
            if (armedFunction != null)
            {
                armedFunction.Call();
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod error: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }
    }
    /// <summary>
    /// Calls the global OnPuzzleOverfill with the overfilling column as a 1-based number, so column
    /// 0 arrives as 1.
    /// </summary>
    public void OnPuzzleOverfill(int col)
    {
        try
        {
            LuaFunction armedFunction = lua.GetFunction("OnPuzzleOverfill");
            if (armedFunction != null)
            {
                if (overfillArgs == null)
                {
                    overfillArgs = new object[1];
                }
                overfillArgs[0] = (double)(col + 1);
                armedFunction.Call(overfillArgs);
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod error: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }
    }
    /// <summary>
    /// Calls the global OnPuzzleCollecting with whether the collection is forced. A call that
    /// arrives while that Lua handler is still running returns at once, so a handler whose actions
    /// trigger another collection does not re-enter itself.
    /// </summary>
    public void OnPuzzleCollectingMatches(bool isForceClear)
    {
        if (currentlyInOnPuzzleCollecting)
        {
            return;
        }

        currentlyInOnPuzzleCollecting = true;
        try
        {
            LuaFunction armedFunction = lua.GetFunction("OnPuzzleCollecting");
            if (armedFunction != null)
            {
                if (puzzleCollectingArgs == null)
                {
                    puzzleCollectingArgs = new object[1];
                }
                puzzleCollectingArgs[0] = isForceClear;
                armedFunction.Call(puzzleCollectingArgs);
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod error: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }
        // Reset after success or a logged error; a rethrown internal Lua error skips this line,
        // and the next GameplaySettings call resets the flag.
        currentlyInOnPuzzleCollecting = false;

    }

    /// <summary>
    /// Asks the script for the final score. The global OnRequestFinalScoring should return a table
    /// with rawscore, finalscore and an optional bonuses table; the scores default to 0 and the
    /// result is handed to ScorecardFinal. The Debug.Log labels mark which check did not pass.
    /// </summary>
    public void OnRequestFinalScoring()
    {
        try
        {
            LuaFunction requestScoreFunction = lua.GetFunction("OnRequestFinalScoring");
            if (requestScoreFunction != null)
            {
                var r = requestScoreFunction.Call();
                Debug.Log("called OnRequestFinalScoring");
                if (r != null)
                {
                    if (r[0] is LuaTable)
                    {
                        LuaTable scoreTable = (LuaTable)r[0];
                        int rawScore = scoreTable.GetValue("rawscore").OrDefault(0);
                        int finalScore = scoreTable.GetValue("finalscore").OrDefault(0);
                        LuaTable bonusTable = (LuaTable)scoreTable["bonuses"];
                        List<string> bonusStrings = new List<string>();
                        if (bonusTable != null)
                        {
                            // Bonus names are the string items LuaX2.IntKeys yields for the
                            // bonuses table; items of any other type are ignored.
                            foreach (object key in LuaX2.IntKeys(bonusTable))
                            {
                                if (key is string)
                                {
                                    bonusStrings.Add((string)key);
                                }
                            }
                        }
                        Debug.Log("updating score from luamods with score:" + finalScore);
                        // Only this path changes the final score; a missing function or a
                        // non-table first result leaves scoring untouched.
                        ScorecardFinal.FinalizeScoreFromMod(rawScore, bonusStrings.ToArray(), finalScore);
                        scoreTable.Dispose();
                    }
                    else
                    {
                        Debug.Log("fail2");
                    }
                }
                else
                {
                    Debug.Log("fail1");
                }
            }
            else
            {
                Debug.Log("fail3");
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod error: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }
        Debug.Log("done with scoring request");
    }
    /// <summary>
    /// Returns a 1-based array of track locations, one per puzzle row; Lua row r reads puzzle row r
    /// - 1, so row 1 reads row 0.
    /// </summary>
    public LuaTable GetPuzzleRowLocations()
    {
        int numRows = Puzzle.instance.height;
        LuaTable table = lua.NewTable(numRows, 0);
        for (int row = 1; row <= numRows; row++)
        {
            table.RawSetValue(row, (double)Puzzle.instance.GetPuzzleRowTrackLocation(row - 1));
        }
        return table;
    }
    public LuaTable GetTrack()
    {
        // Builds the track table from the current highway rings, with the non-skin fields
        // included.
        return BuildHighwayLuaTable(lua, Highway.Instance.rings, false);
    }
    /// <summary>
    /// Converts track nodes into a 1-based Lua array of ring tables and adds highway-wide
    /// minbounds, maxbounds, minslope and maxslope under string keys on the same table. Bounds and
    /// slopes always come from Highway.Instance, whatever rings are passed in.
    /// </summary>
    public static LuaTable BuildHighwayLuaTable(Lua luaState, TrackServer.Node[] rings, bool skin)
    {
        LuaTable ring_set = luaState.NewTable(rings.Length, 4);
        for (int i = 0; i < rings.Length; i++)
        {
            TrackServer.Node node = rings[i];
            // The skin variant omits jumpairtime, so its size hint is one smaller.
            LuaTable ring = luaState.NewTable(0, skin ? 14 : 15);
            ring.RawSetValue("maxair", node.maxAir);
            // The same value is stored under both maxair and maxAir, so scripts using either
            // spelling read it.
            ring.RawSetValue("maxAir", node.maxAir);
            if (!skin)
            {
                ring.RawSetValue("jumpairtime", node.jumpSeconds);
            }
            LuaX.VectorToTable(ring, "pos", node.pos);
            ring.RawSetValue("seconds", node.seconds);

            LuaTable color = luaState.NewTable(0, 4);
            color.RawSetValue("r", node.color.r);
            color.RawSetValue("g", node.color.g);
            color.RawSetValue("b", node.color.b);
            color.RawSetValue("a", node.color.a);
            ring.RawSet("color", color);
            color.Dispose();

            // pan, tilt and roll repeat rotVector's x, y and z as plain numbers; the same vector
            // is also stored as a table under rot.
            ring.RawSetValue("pan", node.rotVector.x);
            ring.RawSetValue("tilt", node.rotVector.y);
            ring.RawSetValue("roll", node.rotVector.z);

            LuaX.VectorToTable(ring, "rot", node.rotVector);

            // intensity carries the normalized value; intensityraw below carries the raw one.
            ring.RawSetValue("intensity", (double)node.intensityNormalized);
            ring.RawSetValue("funkyrot", node.funkyrot);
            ring.RawSetValue("antiairtime", node.antiJumpSeconds);
            ring.RawSetValue("trafficstrength", node.trafficStrength);
            ring.RawSetValue("antitrafficstrength", node.antiTrafficStrength);
            ring.RawSetValue("slope", (double)node.physicalTilt);
            ring.RawSetValue("intensityraw", (double)node.intensity);

            ring_set.RawSet(i + 1, ring);
            ring.Dispose();
        }
        Highway h = Highway.Instance;
        LuaX.VectorToTable(ring_set, "minbounds", h.trackBounds_Min);
        LuaX.VectorToTable(ring_set, "maxbounds", h.trackBounds_Max);
        ring_set.RawSetValue("minslope", h.minSlope);
        ring_set.RawSetValue("maxslope", h.maxSlope);

        return ring_set;
    }
    /// <summary>
    /// Runs once the highway is built: converts the rings, passes them to the global
    /// OnTrackCreated, and logs how long that took. The table is built even when the script has no
    /// such function.
    /// </summary>
    private void HighwayBuilt_ModTime(TrackServer.Node[] rings)
    {
        Debug.Log("calling Lua: OnTrackCreated");
        var trackTable = BuildHighwayLuaTable(lua, rings, false);
        float srt = Time.realtimeSinceStartup;
        try
        {
            LuaFunction origTrackCreatedFunction = lua.GetFunction("OnTrackCreated");
            if (origTrackCreatedFunction != null)
            {
                origTrackCreatedFunction.Call(trackTable);
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod error: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }
        Debug.Log("Lua, time spent OnTrackCreated:" + (Time.realtimeSinceStartup - srt));
    }
    /// <summary>
    /// Converts traffic blocks into a 1-based Lua array. Node indices shift to 1-based and each
    /// strength is divided by the strongest one, so strengths 2 and 4 become 0.5 and 1.0.
    /// </summary>
    public static LuaTable BuildTrafficLuaTable(Lua luaState, TrafficGenerator.Block[] blocks)
    {
        // Starts below any non-negative strength; for an empty array neither loop runs, so this
        // value is never used.
        float strongest = -1f;
        for (int i = 0; i < blocks.Length; i++)
        {
            if (blocks[i].fStrength > strongest)
            {
                strongest = blocks[i].fStrength;
            }
        }
        LuaTable blockSet = luaState.NewTable(blocks.Length, 0);
        for (int i = 0; i < blocks.Length; i++)
        {
            TrafficGenerator.Block block = blocks[i];
            LuaTable luaBlock = luaState.NewTable(0, 7);
            luaBlock.RawSetValue("impactnode", block.impactNode + 1);
            luaBlock.RawSetValue("chainstart", block.chainStart + 1);
            luaBlock.RawSetValue("chainend", block.chainEnd + 1);
            luaBlock.RawSetValue("type", block.iType);
            luaBlock.RawSetValue("lane", block.iLane);
            luaBlock.RawSetValue("strength", block.fStrength / strongest);
            luaBlock.RawSetValue("strafe", block.strafe);

            blockSet.RawSet(i + 1, luaBlock);
            luaBlock.Dispose();
        }
        return blockSet;
    }

    /// <summary>
    /// Wraps each per-frequency block list in its own traffic table and returns an array of them,
    /// or null when no frequency blocks exist. Each inner table is normalized by its own strongest
    /// block.
    /// </summary>
    public static LuaTable BuildFreqTrafficLuaTable(Lua luaState)
    {
        List<List<TrafficGenerator.Block>> f = Game.Instance.freqBlocks;
        if (f == null)
        {
            return null;
        }

        LuaTable res = luaState.NewTable(f.Count, 0);

        for (int i = 0; i < f.Count; ++i)
        {
            res[i + 1] = BuildTrafficLuaTable(luaState, f[i].ToArray());
        }

        return res;
    }

    /// <summary>
    /// Runs two Lua passes over newly built traffic. The global OnFreqTrafficCreated first receives
    /// the per-frequency tables. OnTrafficCreated then receives the main blocks and may return a
    /// replacement list, which is written back through Game.Instance.SetBlocks. Track reshaping
    /// always follows, whatever either call did.
    /// </summary>
    private void OnTrafficBuilt_EarlyOne(TrafficGenerator.Block[] blocks)
    {
        Debug.Log("calling Lua: OnFreqCreated");
        var freqRel = Time.realtimeSinceStartup;
        try
        {
            LuaFunction freqFunc = lua.GetFunction("OnFreqTrafficCreated");

            // The frequency tables are built only when the script defines the handler.
            if (freqFunc != null)
            {
                LuaTable freqTrafficTable = BuildFreqTrafficLuaTable(lua);
                freqFunc.Call(freqTrafficTable);
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod error: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }

        Debug.Log("Lua, time spent OnFreqCreated:" + (Time.realtimeSinceStartup - freqRel));

        var trafficTable = BuildTrafficLuaTable(lua, blocks);
        Debug.Log("calling Lua: OnTrafficCreated");
        var srt = Time.realtimeSinceStartup;
        try
        {
            LuaFunction trafficGeneratedFunction = lua.GetFunction("OnTrafficCreated");
            if (trafficGeneratedFunction != null)
            {
                // When the call returns a non-null result, SetBlocks runs even if the first value
                // is not a table, and then receives an empty array.
                var result = trafficGeneratedFunction.Call(trafficTable);
                if (result != null)
                {
                    List<TrafficGenerator.Block> modifiedBlocks = new List<TrafficGenerator.Block>();
                    if (result[0] is LuaTable)
                    {
                        LuaTable blocksTable = (LuaTable)result[0];
                        int index = 0;
                        blocksTable.ForEachI((k, value) =>
                        {
                            LuaTable blockTable = value as LuaTable;
                            if (blockTable == null)
                            {
                                // A non-table entry is logged and skipped without advancing index,
                                // so the next table maps to the same input block.
                                Logger.LogError("iteration" + k + "failed");
                                return;
                            }
                            TrafficGenerator.Block block;
                            // Returned tables map to input blocks by position. Entries beyond the
                            // input count start from block 0's values, so any field below that is
                            // set only when present comes from block 0.
                            if (index < blocks.Length)
                            {
                                block = blocks[index];
                            }
                            else
                            {
                                // this is the starting place to add new blocks
                                block = blocks[0];
                            }
                            // impactnode turns from 1-based to 0-based and clamps at 0: 10 gives
                            // 9, 0 gives 0.
                            block.impactNode = Mathf.Max(0, blockTable.GetValue("impactnode").OrDefault(1) - 1);

                            // chainstart and chainend default to the impact node, e.g. impactnode
                            // 10 with no chainstart gives chainStart 9.
                            block.chainStart = Mathf.Max(0, blockTable.GetValue("chainstart").OrDefault(block.impactNode + 1) - 1);
                            block.chainEnd = Mathf.Max(0, blockTable.GetValue("chainend").OrDefault(block.impactNode + 1) - 1);

                            block.iType = blockTable.GetValue("type").OrDefault(0);
                            block.iLane = blockTable.GetValue("lane").OrDefault(0);
                            block.fStrength = blockTable.GetValue("strength").OrDefault(0f);
                            block.strafe = blockTable.GetValue("strafe").OrDefault(0f);
                            block.powerupName = blockTable.GetValue("powerupname").AsString;

                            // Per-block compression is switched on only when a readable
                            // compression value is present.
                            if ((blockTable.GetValue("compression").TryGetAs(ref block.compression)))
                            {
                                block.useIndividualCompression = true;
                            }

                            // Any non-nil v3offset turns the offset vector on and is converted
                            // with default(Vector3) as the fallback.
                            var hasUniqueOffset = blockTable["v3offset"];
                            if (hasUniqueOffset != null)
                            {
                                block.useOffsetVector = true;
                                block.offsetVector = LuaX.OToVector3(hasUniqueOffset, default(Vector3));
                            }

                            // trackedoffsets is a list of {nodestoimpact, offset} tables.
                            // Non-table entries are skipped, and the rest are sorted by
                            // nodestoimpact ascending before being stored, so they may be given in
                            // any order.
                            var hasTrackedOffset = blockTable["trackedoffsets"] as LuaTable;
                            if (hasTrackedOffset != null)
                            {
                                List<TrafficGenerator.BlockTimeToImpactSetting> lbttis =
                                    new List<TrafficGenerator.BlockTimeToImpactSetting>(hasTrackedOffset.Length);
                                hasTrackedOffset.ForEachI((ooi, oo) =>
                                {
                                    LuaTable entryTable = oo as LuaTable;
                                    if (entryTable == null)
                                    {
                                        return;
                                    }
                                    float nodestoimpact = (float)entryTable.GetValue("nodestoimpact");
                                    Vector3 offset = LuaX.GetVector3(entryTable, "offset", Vector3.zero);
                                    lbttis.Add(new TrafficGenerator.BlockTimeToImpactSetting(nodestoimpact, offset));
                                    entryTable.Dispose();
                                });
                                hasTrackedOffset.Dispose();
                                if (lbttis.Count > 0)
                                {
                                    lbttis.Sort((p1, p2) => p1.nti.CompareTo(p2.nti));
                                    block.ttis = lbttis.ToArray();
                                    block.useOffsetVector = true; // just use the timing offsets, ignore this
                                }
                            }

                            // trackedscales follows the same rules as trackedoffsets but fills
                            // trackedScales and leaves useOffsetVector alone; a missing scale
                            // reads as the zero vector.
                            var hasTrackedScale = blockTable["trackedscales"] as LuaTable;
                            if (hasTrackedScale != null)
                            {
                                List<TrafficGenerator.BlockTimeToImpactSetting> ltrackedscales =
                                    new List<TrafficGenerator.BlockTimeToImpactSetting>(hasTrackedScale.Length);
                                hasTrackedScale.ForEachI((ooi, oo) =>
                                {
                                    LuaTable entryTable = oo as LuaTable;
                                    if (entryTable == null)
                                    {
                                        return;
                                    }
                                    float nodestoimpact = (float)entryTable.GetValue("nodestoimpact");
                                    Vector3 scale = LuaX.GetVector3(entryTable, "scale", Vector3.zero);
                                    ltrackedscales.Add(new TrafficGenerator.BlockTimeToImpactSetting(nodestoimpact, scale));
                                    entryTable.Dispose();
                                });
                                hasTrackedScale.Dispose();
                                if (ltrackedscales.Count > 0)
                                {
                                    ltrackedscales.Sort((p1, p2) => p1.nti.CompareTo(p2.nti));
                                    block.trackedScales = ltrackedscales.ToArray();
                                }
                            }

                            modifiedBlocks.Add(block);
                            index++;
                        });
                        blocksTable.Dispose();
                    }
                    Game.Instance.SetBlocks(modifiedBlocks.ToArray());
                }
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod OnTrafficCreated error: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }
        Debug.Log("Lua, time spent OnTrafficCreated:" + (Time.realtimeSinceStartup - srt));
        // Reshaping runs after traffic whether or not the traffic calls succeeded.
        OnRequestTrackReshaping();
    }
    /// <summary>
    /// Applies the default cork twist, then offers the twisted rings to the global
    /// OnRequestTrackReshaping. Returned entries may override pan, tilt, roll, funkyrot and width
    /// or height scale, and the resulting node list goes to Highway.Instance.ApplyLuaTrackshape.
    /// </summary>
    private void OnRequestTrackReshaping()
    {
        var srt = Time.realtimeSinceStartup;
        Highway.Instance.ApplyCorkTwist(1.0f, 1.0f);
        Debug.Log("time spent ApplyCorkTwist:" + (Time.realtimeSinceStartup - srt));
        Debug.Log("calling Lua: OnRequestTrackReshaping");
        srt = Time.realtimeSinceStartup;
        try
        {
            TrackServer.Node[] rings = Highway.Instance.rings;
            LuaTable ringsTable = BuildHighwayLuaTable(lua, rings, false); // cannot dispose yet. we're about to use it!

            LuaFunction origTrackCreatedFunction = lua.GetFunction("OnRequestTrackReshaping");
            if (origTrackCreatedFunction != null)
            {
                var result = origTrackCreatedFunction.Call(ringsTable);
                if (result != null)
                {
                    List<TrackServer.Node> lnodes = new List<TrackServer.Node>();
                    if (result[0] is LuaTable)
                    {
                        LuaTable nodesTable = (LuaTable)result[0];
                        int index = 0;
                        // Entries map to rings by position. A non-table entry reports a
                        // LuaModError, still advances index and is left out of the list, so that
                        // list can be shorter than rings.
                        nodesTable.ForEachI((k, value) =>
                        {
                            if (value is LuaTable)
                            {
                                // A returned list longer than rings sends index past the end; the
                                // exception is caught and reported by the general handler below.
                                var node = rings[index]; // reuse existing so we have unmodified values
                                LuaTable nodeTable = (LuaTable)value;
                                var panValue = nodeTable["pan"];
                                if (panValue is double)
                                {
                                    node.rotVector.x = (float)(double)panValue;
                                }
                                var tiltValue = nodeTable["tilt"];
                                if (tiltValue is double)
                                {
                                    node.rotVector.y = (float)(double)tiltValue;
                                }
                                var rollValue = nodeTable["roll"];
                                if (rollValue is double)
                                {
                                    node.rotVector.z = (float)(double)rollValue;
                                }

                                // funkyrot and trackScale are reset for every returned node, so
                                // leaving them out turns funkyrot off and sets scale to 1 rather
                                // than keeping the ring's values.
                                node.funkyrot = false;
                                var funkyRot = nodeTable["funkyrot"];
                                if (funkyRot is bool)
                                {
                                    node.funkyrot = (bool)funkyRot;
                                }

                                node.trackScale.x = 1.0f;
                                node.trackScale.y = 1.0f;

                                var widthscaler = nodeTable["widthscaler"];
                                if (widthscaler is double)
                                {
                                    node.trackScale.x = (float)(double)widthscaler;
                                    // Any width or height scaler sets a CharacterManager flag that
                                    // stays on for all later nodes as well.
                                    CharacterManager.Instance.useTrackNodeSizeScalers = true;
                                }
                                var heightscaler = nodeTable["heightscaler"];
                                if (heightscaler is double)
                                {
                                    node.trackScale.y = (float)(double)heightscaler;
                                    CharacterManager.Instance.useTrackNodeSizeScalers = true;
                                }

                                lnodes.Add(node);
                            }
                            else
                            {
                                string err = "OnRequestTrackReshaping: node " + k + " failed";
                                Logger.LogError(err);
                                Messenger<string>.Broadcast("LuaModError", err, MessengerMode.DONT_REQUIRE_LISTENER);
                            }
                            index++;
                        }); // end of result iteration

                        // Applied only when the result's first value is a table.
                        Highway.Instance.ApplyLuaTrackshape(lnodes);
                        nodesTable.Dispose();
                    }
                }
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod OnRequestTrackReshaping error: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }
        Debug.Log("Lua, time spent OnRequestTrackReshaping:" + (Time.realtimeSinceStartup - srt));
    }

    /// <summary>
    /// Before skin code runs, passes the current track table to the global OnRequestLoadObjects.
    /// SceneManager.isLoadingFromModFolder is true only during that call, and the finally block
    /// clears it even when the call throws.
    /// </summary>
    private void OnSkinCodeAboutToRun()
    {
        var srt = Time.realtimeSinceStartup;
        try
        {
            TrackServer.Node[] rings = Highway.Instance.rings;
            LuaTable ringsTable = BuildHighwayLuaTable(lua, rings, false);
            Debug.Log("MOD loading objects now");
            LuaFunction origTrackCreatedFunction = lua.GetFunction("OnRequestLoadObjects");
            if (origTrackCreatedFunction != null)
            {
                SceneManager.isLoadingFromModFolder = true;
                origTrackCreatedFunction.Call(ringsTable);
                SceneManager.isLoadingFromModFolder = false;
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod OnRequestLoadObjects error: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }
        finally
        {
            SceneManager.isLoadingFromModFolder = false;
        }
        Debug.Log("Lua, time spent OnRequestLoadObjects:" + (Time.realtimeSinceStartup - srt));
    }

    /// <summary>
    /// Calls the global OnSkinLoaded at gameplay start under the same mod-folder loading flag.
    /// Then, if game cameras render to a texture, it turns off glow passes, glow spread and radial
    /// blur.
    /// </summary>
    private void OnGameplayStart_EarlyOne()
    {
        var srt = Time.realtimeSinceStartup;
        try
        {
            LuaFunction gameLoadedFunc = lua.GetFunction("OnSkinLoaded");
            if (gameLoadedFunc != null)
            {
                SceneManager.isLoadingFromModFolder = true;
                gameLoadedFunc.Call();
                SceneManager.isLoadingFromModFolder = false;
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod error: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }
        finally
        {
            SceneManager.isLoadingFromModFolder = false;
        }
        if (Game.Instance.renderGameCamerasToTexture)
        {
            // if we are using a custom rendertexture, it will take too much setup to start glowing the minimap.
            Game.Instance.glowPasses = 0;
            Game.Instance.glowSpread = 0f;
            Messenger<float>.Broadcast("UpdateRadialBlurStrength", 0.0f, MessengerMode.DONT_REQUIRE_LISTENER);

            // we cannot create a custom television, because many prefabs require the code explicitely
            // to add reference to these cameras:
            // CompressionFieldCamera, RadialBlurCamera, OrthoCameraDepthMask
        }
        Debug.Log("Lua, time spent OnSkinLoaded:" + (Time.realtimeSinceStartup - srt));
    }
    /// <summary>
    /// Runs a mod script in the current state. On a non-internal error the failure is reported and
    /// GameplaySettings is applied with an empty table, which resets gameplay to its defaults.
    /// Afterwards, whatever globals named Update and LateUpdate exist are appended to the frame
    /// lists; every call appends again, so the lists grow with each DoCode until the state is
    /// rebuilt.
    /// </summary>
    public void DoCode(string code, string path)
    {
        Messenger.Broadcast("ModCodeAboutToRun", MessengerMode.DONT_REQUIRE_LISTENER);
        try
        {
            lua.DoStringFromFile(code, path);
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod error: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
            GameplaySettings(lua.NewTable());
        }
        LuaFunction lf = lua.GetFunction("Update");
        if (lf != null)
        {
            LuaUpdateFunction.Add(lf);
        }
        lf = lua.GetFunction("LateUpdate");
        if (lf != null)
        {
            LuaLateUpdateFunction.Add(lf);
        }
        // Runs after every script execution; LateLateUpdate also calls it on each call that passes
        // its checks.
        lua.CleanLeaks();
    }
    /// <summary>
    /// Handles print output: tables are expanded recursively, other values use ToString, and null
    /// prints nothing; every line has the "Lua Mod:" prefix.
    /// </summary>
    public void printFromLua(object o)
    {
        if (o != null)
        {
            if (o is LuaInterface.LuaTable)
            {
                Debug.Log("Lua Mod:" + LuaX.TableToString_Recursive((LuaInterface.LuaTable)o));
            }
            else
            {
                Debug.Log("Lua Mod:" + o.ToString());
            }
        }
    }


    /// <summary>
    /// Applies a mod's gameplay table to CharacterManager and a few other globals, starting from
    /// SetCharacter. Keys read with OrDefault always reset to their default when absent. Keys read
    /// with TryGetAs keep whatever value they already had. The table is disposed at the end.
    /// </summary>
    public void GameplaySettings(LuaTable table)
    {
        // Clears the collecting guard, so a fresh settings pass starts with OnPuzzleCollecting
        // callbacks unblocked.
        currentlyInOnPuzzleCollecting = false;
        // use the parameters specified in Table to change the behaviour for the local scope
        CharacterManager cm = CharacterManager.Instance;
        Debug.Log("GameplaySettings called in LuaMods");
        cm.SetCharacter();
        cm.postPhysicsJumpHeightScaler = table.GetValue("jumpheightscaler").OrDefault(1f);
        cm.gravity = table.GetValue("gravity").OrDefault(-0.45f);
        cm.allowTemporaryMusicMuteOnFail = table.GetValue("allowmusicdroponfail").OrDefault(false);
        cm.preventAutomaticOverfillClear = table.GetValue("preventautomaticoverfillclear").OrDefault(false);
        cm.useTraffic = table.GetValue("usetraffic").OrDefault(true);



        table.GetValue("airstrafing").TryGetAs(ref cm.airStrafing);
        cm.useJumpMarkers = table.GetValue("usejumpmarkers").OrDefault(false);
        cm.fullGrid_CollectionGraceTime = table.GetValue("fullgrid_collectiongracetime").OrDefault(0f);
        cm.allowStrafeToWakeWithoutHoldingButton = table.GetValue("smoothstrafetowake").OrDefault(false);

        table.GetValue("puzzleblockfallinterval").TryGetAs(ref cm.puzzleBlockFallDuration);
        table.GetValue("blockflight_secondstopuzzle").TryGetAs(ref cm.transitionBlockFlightTime);
        cm.calculateAntiJumpsAndAntiTraffic = table.GetValue("calculate_antijumps_and_antitraffic").OrDefault(false);
        cm.useAutomaticTrafficCollision = table.GetValue("automatic_traffic_collisions").OrDefault(true);

        cm.usePuzzleGrid = table.GetValue("usepuzzlegrid").OrDefault(true);
        cm.puzzleRows = table.GetValue("puzzlerows").OrDefault(7);
        cm.puzzleCols = table.GetValue("puzzlecols").OrDefault(3);

        table.GetValue("cleargridonlanding").TryGetAs(ref cm.clearGridOnLanding);
        table.GetValue("forceclearsinglecolumns").TryGetAs(ref cm.onOverflow_CollectOnlyOneColumn);
        table.GetValue("forcecollectiononoverfill").TryGetAs(ref cm.forceClear);

        table.GetValue("show_x_in_a_row_text").TryGetAs(ref cm.useXInARowText);

        cm.useBlockTrailToOptimalJumps = table.GetValue("useBlockTrailToOptimalJumps").OrDefault(false);
        cm.removeBlocksNearOptimalJumps = table.GetValue("removeBlocksNearOptimalJumps").OrDefault(0);

        cm.usePinatas = table.GetValue("usePinatas").OrDefault(false);
        cm.useAirBlocks = table.GetValue("useAirBlocks").OrDefault(false);
        cm.blocksInLanes = table.GetValue("blocksInLanes").OrDefault(true);
        cm.useLiveRivalScoreboard = table.GetValue("useLivingScoreboardGhosts").OrDefault(true);
        // cancrash is inverted: cancrash = false turns safe tricks only on, and a non-boolean
        // leaves the setting unchanged.
        var cancrash = table["cancrash"];
        if (cancrash is bool)
        {
            cm.safeTricksOnly = !((bool)cancrash);
        }
        table.GetValue("canpush").TryGetAs(ref cm.canPush);
        table.GetValue("canScoop").TryGetAs(ref cm.canScoop);
        table.GetValue("multilane").TryGetAs(ref cm.multiLane);
        table.GetValue("colorcount").TryGetAs(ref cm.colorCount);
        table.GetValue("blocktype_grey").TryGetAs(ref cm.greyBlockType);
        table.GetValue("blocktype_highway").TryGetAs(ref cm.trackColorBlockType);
        table.GetValue("blocktype_highwayinverted").TryGetAs(ref cm.trackColorInverted_BlockType);

        table.GetValue("rightsticksteering").TryGetAs(ref cm.gamepadRightStickSteering);
        table.GetValue("minvisibletrafficblocks").TryGetAs(ref SkinManager.numVisibleBlocksRequestedByMod);
        table.GetValue("greypercent").TryGetAs(ref cm.greyPercent);
        table.GetValue("greyrandomdistribution").TryGetAs(ref cm.greyRandomDistribution);
        table.GetValue("usecaterpillars").TryGetAs(ref cm.caterpillars);
        table.GetValue("minimummultiplier").TryGetAs(ref cm.minimumMultiplier);

        table.GetValue("jumpautofixscaler").TryGetAs(ref cm.jumpOptimizationFudge_Scaler);
        table.GetValue("sideview").TryGetAs(ref cm.sideScroller);

        table.GetValue("minstrafespeedforwakejump").TryGetAs(ref cm.minStrafeSpeedForWakeJump);
        table.GetValue("degreyatlandingzone").TryGetAs(ref cm.fixGreysAtLandingZone);

        table.GetValue("launchtrickmultiplier").TryGetAs(ref cm.launchTrickMultiplier);
        table.GetValue("maxnumtricksperjump").TryGetAs(ref cm.maxNumTricksPerJump);
        table.GetValue("autofinishgamepadjumps").TryGetAs(ref cm.autoFinishGamepadJumpStrafes);
        table.GetValue("autofinishmousejumps").TryGetAs(ref cm.autoFinishMouseJumpStrafes);

        table.GetValue("puzzlematchmultiplier").TryGetAs(ref cm.matchCollectionPointsMultiplier);
        table.GetValue("stealthscoremultiplier").TryGetAs(ref cm.noGreysHit_MultiplierToFinalScore);
        table.GetValue("secondstoblockjumpsafterlanding").TryGetAs(ref cm.secondsToBlockSquattingAfterLanding);

        table.GetValue("easytraffic").TryGetAs(ref cm.forceEasyTraffic);
        cm.autoStartLaunchTricksForHeldButtons = table.GetValue("autostartlaunchtricksforheldbuttons").OrDefault(true);
        SkinManager.allowTowRopesToRender = false; // unless jump mode allows it. this var is switched just before rendertows will be called

        string jumpMode = table.GetValue("jumpmode").AsString;

        // jumpmode selects one combination of six jump flags. A missing key gives null and leaves
        // all six unchanged, while an unrecognised string turns every flag off, canJump included.
        switch (jumpMode)
        {
            case "manual":
                cm.useRamps = false;
                cm.canJump = true;
                cm.jumpWake = false;
                cm.jumpButton = false;
                cm.jumpAuto = false;
                cm.jumpButtonPress = false;
                break;
            case "ramps":
                cm.useRamps = true;
                cm.canJump = true;
                cm.jumpWake = false;
                cm.jumpButton = false;
                cm.jumpAuto = false;
                cm.jumpButtonPress = false;
                break;
            case "button":
                cm.useRamps = false;
                cm.canJump = true;
                cm.jumpWake = false;
                cm.jumpButton = true;
                cm.jumpAuto = false;
                cm.jumpButtonPress = false;
                break;
            case "wake":
                cm.useRamps = false;
                cm.canJump = true;
                cm.jumpWake = true;
                cm.jumpButton = false;
                cm.jumpAuto = false;
                cm.jumpButtonPress = false;
                break;
            case "wake_or_button":
                cm.useRamps = false;
                cm.canJump = true;
                cm.jumpWake = true;
                cm.jumpButton = true;
                cm.jumpAuto = false;
                cm.jumpButtonPress = false;
                break;
            case "button_press":
                cm.useRamps = false;
                cm.canJump = true;
                cm.jumpWake = false;
                cm.jumpButton = false;
                cm.jumpAuto = false;
                cm.jumpButtonPress = true;
                break;
            case "auto":
                cm.useRamps = false;
                cm.canJump = false;
                cm.jumpWake = false;
                cm.jumpButton = false;
                cm.jumpAuto = true;
                cm.jumpButtonPress = false;
                break;
            case null:
                break;
            default:
                cm.useRamps = false;
                cm.canJump = false;
                cm.jumpWake = false;
                cm.jumpButton = false;
                cm.jumpAuto = false;
                cm.jumpButtonPress = false;
                break;
        }
        // Tow ropes render only when jumping is enabled, so "auto" and unknown modes keep them
        // hidden; with no jumpmode, the canJump value already set decides.
        if (cm.canJump)
        {
            SkinManager.allowTowRopesToRender = true;
        }

        table.GetValue("minimumjump_airtime").TryGetAs(ref cm.minimumJump_Time);
        table.GetValue("minimumjump_height").TryGetAs(ref cm.minimumJump_MaxHeight);

        table.GetValue("startingscore").TryGetAs(ref cm.startingscore); // display in puzzle grid, or in audio grid
        table.GetValue("pointspergrey").TryGetAs(ref cm.pointspergrey); // used in multiple ways
        table.GetValue("pointspercolor").TryGetAs(ref cm.pointspercolor); // used in multiple ways
        // Always overwritten, defaulting to 1.5 seconds when absent, so it also replaces any
        // matchtimerthreshold set earlier through SetPuzzle.
        cm.matchCollectionTime = table.GetValue("matchcollectionseconds").OrDefault(1.5f);

        // minmatchsizes replaces the per-entry array, while minmatchsize, read next, updates the
        // single value separately; either may be given alone.
        LuaTable minms = table["minmatchsizes"] as LuaTable;
        if (minms != null)
        {
            cm.minMatchSizes = LuaX.TableToInts(minms);
            minms.Dispose();
        }
        table.GetValue("minmatchsize").TryGetAs(ref cm.minMatchSize);

        // greyaction is case-insensitive and accepts several synonyms per mode. Any other string
        // falls back to stayingrid, and a non-string value leaves the mode unchanged.
        var greyAction = table["greyaction"];
        if (greyAction is string)
        {
            switch (((string)greyAction).ToLowerInvariant())
            {
                case "permanent":
                case "clog":
                case "stuck":
                    cm.greyBlockMode = CharacterManager.GREYBLOCKMODE.stayingrid_permanent; // stuck in grid forever
                    break;
                case "eraseone":
                case "erasesingle":
                case "eraseblock":
                    cm.greyBlockMode = CharacterManager.GREYBLOCKMODE.deletesingle; // only erase the first grey
                    break;
                case "erasecolumn":
                    cm.greyBlockMode = CharacterManager.GREYBLOCKMODE.deletecolumn; // after a few seconds delete all grey blocks in the same column that are still stuck
                    break;
                case "eraseall":
                case "erasegrid":
                    cm.greyBlockMode = CharacterManager.GREYBLOCKMODE.deleteall; // after a few seconds delete all grey blocks that are still stuck
                    break;
                default:
                    cm.greyBlockMode = CharacterManager.GREYBLOCKMODE.stayingrid;
                    break;
            }
        }
        allowTrickScoreWindow = table.GetValue("usetrickscorewindow").OrDefault(true);

        // When trickdurations or trickpoints is given, every trick is enabled, and the enabled
        // array takes the longer of the two lengths; e.g. 5 durations and 3 points give 5 enabled
        // tricks.
        bool newValues = false;
        float[] durations = LuaX.TableToFloats(table["trickdurations"]);
        if (durations != null)
        {
            cm.trickDurations = durations;
            newValues = true;
        }

        float[] points = LuaX.TableToFloats(table["trickpoints"]);
        if (points != null)
        {
            cm.trickPoints = points;
            newValues = true;
        }
        if (newValues)
        {
            bool[] enabled = new bool[Mathf.Max(cm.trickDurations.Length, cm.trickPoints.Length)];
            for (int i = 0; i < enabled.Length; i++)
            {
                enabled[i] = true;
                cm.trickEnabled = enabled;
            }
        }

        table.GetValue("playerminspeed").TryGetAs(ref cm.playerminspeed);
        table.GetValue("playermaxspeed").TryGetAs(ref cm.playerspeed);
        table.GetValue("minimumbestjumptime").TryGetAs(ref cm.minimumBestJumpTime);

        table.GetValue("uphilltiltscaler").TryGetAs(ref cm.exsteepUphillScaler);
        table.GetValue("downhilltiltscaler").TryGetAs(ref cm.exsteepDownhillScaler);
        table.GetValue("uphilltiltsmoother").TryGetAs(ref cm.fTiltSmootherUphill);
        table.GetValue("downhilltiltsmoother").TryGetAs(ref cm.fTiltSmootherDownhill);
        table.GetValue("useadvancedsteepalgorithm").TryGetAs(ref cm.useAveragedFlatSlopes);

        table.GetValue("alldownhill").TryGetAs(ref cm.bDownhillOnly);

        table.GetValue("railedblockscanbegrey").TryGetAs(ref cm.allowRailedBlocksToGrey);

        table.GetValue("trafficcompression").TryGetAs(ref cm.trafficCompression);
        table.GetValue("watercompression").TryGetAs(ref cm.waterCompression);
        // autocenter, maxstrafe and usesnowboardphysics are forwarded as events only when present
        // with the right type; otherwise nothing is sent.
        var autoCenter = table["autocenter"];
        if (autoCenter is bool)
        {
            Messenger<bool>.Broadcast("SetSurferAutoCentering", (bool)autoCenter, MessengerMode.DONT_REQUIRE_LISTENER);
        }

        var maxStrafe = table["maxstrafe"];
        if (maxStrafe is double)
        {
            Messenger<float>.Broadcast("SetSurferMaxStrafe", (float)(double)maxStrafe, MessengerMode.DONT_REQUIRE_LISTENER);
        }

        var useSnowboardPhysics = table["usesnowboardphysics"];
        if (useSnowboardPhysics is bool)
        {
            Messenger<bool>.Broadcast("SetUseSnowboardPhysics", (bool)useSnowboardPhysics, MessengerMode.DONT_REQUIRE_LISTENER);
        }

        // freqtrafficbins defaults to 0 and is capped at 256, e.g. 300 becomes 256.
        Game.Instance.numSeperateFrequenncyBinsToCalculateTrafficFor = Mathf.Min(0x100, table.GetValue("freqtrafficbins").OrDefault(0));
        Game.Instance.frequencyBinsLogSpaced = table.GetValue("freqtrafficbins_logspaced").OrDefault(false);

        table.Dispose();
    }

    /// <summary>
    /// Position, rotation and scale for one visualizer viewport, carried in
    /// Game.Instance.visualizerTransforms and the DefineVisualizerViewports event.
    /// </summary>
    public struct NOTATRANSFORM
    {
        public Vector3 pos;
        public Quaternion rot;
        public Vector3 scale;
    }
    /// <summary>
    /// Replaces the viewport list with one entry per table value; pos and scale default to zero
    /// vectors, and rot comes from LuaX.OtoQuaternion.
    /// </summary>
    public void SetRenderViewports(LuaTable table)
    {
        List<NOTATRANSFORM> visualizerTransforms = new List<NOTATRANSFORM>();
        table.ForEachV((key, value) =>
        {
            LuaTable vt = value as LuaTable;
            if (vt != null)
            {
                // Any valid viewport switches game cameras to render-to-texture; an empty or
                // all-invalid table leaves that flag as it was but still replaces the list.
                Game.Instance.renderGameCamerasToTexture = true;
                visualizerTransforms.Add(new NOTATRANSFORM()
                {
                    pos = LuaX.GetVector3(vt, "pos", Vector3.zero),
                    rot = LuaX.OtoQuaternion(vt["rot"]),
                    scale = LuaX.GetVector3(vt, "scale", Vector3.zero),

                });
                vt.Dispose();
            }
        });
        table.Dispose();

        Game.Instance.visualizerTransforms = visualizerTransforms;
        Messenger<List<NOTATRANSFORM>>.Broadcast("DefineVisualizerViewports"
                                        , visualizerTransforms
                                        , MessengerMode.DONT_REQUIRE_LISTENER);
    }
    /// <summary>
    /// Registry entry for a Lua-created object: its root GameObject and the PrototypeCommands found
    /// in its children, which SendCommand uses.
    /// </summary>
    public struct clone
    {
        public GameObject go;
        public PrototypeCommands pc;
    }
    /// <summary>
    /// Returns null when the registry does not exist yet or holds no entry under that name.
    /// </summary>
    public clone? GetClone(string name)
    {
        clone clone;
        if (clones != null)
        {
            if (clones.TryGetValue(name, out clone))
            {
                return clone;
            }
        }
        return null;
    }
    public void SetPlayerExtraRot(LuaTable table)
    {
    }

    /// <summary>
    /// Sends each value of the table as one command table, in the table's iteration order.
    /// </summary>
    public void SendCommands(LuaTable table)
    {
        table.ForEachV((key, value) =>
        {
            SendCommand((LuaTable)value);
        });
        table.Dispose();
    }
    /// <summary>
    /// Routes one command. Without a name, the command string is broadcast as an argument-less
    /// Messenger event. For a registered clone, a table param selects a PrototypeCommands method,
    /// and any other param sends the command to the clone's GameObject hierarchy through
    /// BroadcastMessage. An unknown name only logs a warning.
    /// </summary>
    public void SendCommand(LuaTable table)
    {
        string targetName = table.GetValue("name").AsString;
        if (targetName == null)
        {
            string cmd = table.GetValue("command").AsString;
            if (cmd != null)
            {
                Messenger.Broadcast(cmd, MessengerMode.DONT_REQUIRE_LISTENER);
            }
        }
        else if (clones != null && clones.ContainsKey(targetName))
        {
            string cmd = table.GetValue("command").AsString;
            if (cmd != null)
            {
                var param = table["param"];
                if (param is LuaTable)
                {
                    LuaTable paramTable = (LuaTable)param;
                    PrototypeCommands pc = clones[targetName].pc;
                    if (pc != null)
                    {
                        // Command names are case-sensitive; an unrecognised name or a clone
                        // without PrototypeCommands does nothing beyond disposing the param table.
                        switch (cmd)
                        {
                            case "HideChildren":
                                pc.HideChildren(paramTable);
                                break;
                            case "SetParent":
                                pc.SetParent(paramTable);
                                break;
                            case "ChangeShaderColors":
                                pc.ChangeShaderColors(paramTable);
                                break;
                            case "SetTransform":
                                pc.SetTransform(paramTable);
                                break;
                            case "Blink":
                                pc.Blink(paramTable);
                                break;
                            case "ChangeTrackNodeOffset":
                                pc.ChangeTrackOffset(paramTable);
                                break;
                            case "ChangeTrafficBlockCloneType":
                                pc.ChangeTrafficBlockCloneType(paramTable);
                                break;
                            case "SetRenderLayerRecursively":
                                pc.SetRenderLayerRecursively(paramTable);
                                break;
                        }
                    }
                    paramTable.Dispose();
                }
                else
                {
                    // DontRequireReceiver lets a command with no matching method pass without a
                    // Unity error.
                    clones[targetName].go.BroadcastMessage(cmd, SendMessageOptions.DontRequireReceiver);
                }
            }
        }
        else
        {
            Debug.LogWarning("SendCommand: target Clone not found");
        }
        table.Dispose();
    }
    /// <summary>
    /// Returns jump heights, as a 1-based array, for the best jump found from a search ring. The
    /// ring defaults to the playhead's current ring, and launchNode in the optional table, which
    /// may be null, overrides it and is passed on as given.
    /// </summary>
    public LuaTable GetJumpHeights(LuaTable table)
    {
        int searchRing = SongSync.Playhead.iCurrentRing;
        if (table != null)
        {
            table.GetValue("launchNode").TryGetAs(ref searchRing);
            table.Dispose();
        }
        TrackServer.Node[] nodes = Highway.Instance.rings;
        int bestJumpRing = Highway.Instance.FindBestJumpRing(searchRing, -0.3f, 0.2f, 999f).index;
        int optimalJumpRing = bestJumpRing;
        TrackServer.Node node = nodes[optimalJumpRing];

        HighwayPosition searchPosition = new HighwayPosition();
        searchPosition.Init(optimalJumpRing);

        // The returned count says how many entries of jumpHeightsLocalPlayer are valid; only that
        // many are copied.
        int numNodes = FlightPathCalculator.Instance.CalculateJumpHeights(searchPosition, nodes, false);
        float[] heights = FlightPathCalculator.Instance.jumpHeightsLocalPlayer;
        LuaTable heightsTable = lua.NewTable(numNodes, 0);
        for (int i = 0; i < numNodes; i++)
        {
            heightsTable.RawSetValue(i + 1, heights[i]);
        }
        return heightsTable;
    }

    /// <summary>
    /// Objects created through CreateClone, by name; null until the first clone, and reset to null
    /// by InitLua.
    /// </summary>
    private Dictionary<string, clone> clones;
    /// <summary>
    /// Feeds automatic names; counts every successful creation, named or not.
    /// </summary>
    private int numClonesCreated = 0;
    /// <summary>
    /// Creates a Lua-controlled object from one of three sources chosen by prefabName: a copy of
    /// the player vehicle, a traffic block or powerup built from the traffic manager's meshes, or a
    /// registered prototype. Unknown names create nothing. Each created object gets
    /// PrototypeCommands on its child, an optional parent, track attachment and transform, and is
    /// stored under its name.
    /// </summary>
    public void CreateClone(LuaTable table)
    {
        if (clones == null)
        {
            clones = new Dictionary<string, clone>();
        }
        string parent = table.GetValue("parent").AsString;
        Transform cloneParent = null;
        // parent may name the built-in vehicle or an earlier clone; any other name leaves the
        // clone unparented.
        if (parent != null)
        {
            if (parent == "builtin_vehicle")
            {
                cloneParent = SceneManager.instance.vehicle.GetComponentInChildren<Vehicle>().vehicle.transform;
            }
            else if (clones.ContainsKey(parent))
            {
                cloneParent = clones[parent].pc.transform;
            }
        }
        // Defaults to "AvatarBot", which goes through the prototype lookup like any other name.
        string prefabName = table.GetValue("prefabName").OrDefault("AvatarBot");
        GameObject prefabToCreate = null;
        GameObject cloneGO = null;
        GameObject cloneChild = null;
        bool attached = false;
        // The vehicle copy is placed under a new empty root, and AttachToHighway goes on that root
        // with ringOffset defaulting to 0.
        if (prefabName.ToLower() == "vehicle" || prefabName.ToLower() == "builtin_vehicle")
        {
            // we're trying to create a duplicate of the vehicle (e.g. same childrentobehidden rules as the normal vehicle)
            cloneGO = new GameObject();
            cloneChild = Instantiate<GameObject>(SceneManager.instance.vehicle);



            cloneChild.transform.parent = cloneGO.transform;
            AttachToHighway att = cloneGO.AddComponent<AttachToHighway>();
            att.ringOffset = table.GetValue("attachToTrackWithNodeOffset").OrDefault(0f);

            Vehicle main = SceneManager.instance.vehicle.GetComponentInChildren<Vehicle>();
            Vehicle clone = cloneChild.GetComponentInChildren<Vehicle>();


            // Tilt smoothing and the rooster follow the live vehicle's settings as they are at
            // creation time.
            if (main.vps.smoothTilting)
            {
                att.smoothTilting = true;
                att.smoothTiltSpeed = main.vps.tiltingSpeed;
                att.smoothTilt_MaxOffset = main.vps.maxTiltingOffset;
            }


            if (main.vps.useRooster)
            {
                clone.rooster.gameObject.SetActive(true);
                clone.rooster.ringPositionOffset = main.vps.waterRoosterZOffset;

            }
            else
            {
                clone.rooster.gameObject.SetActive(false);
            }

            // Marks the clone as already attached, so the generic attachToTrackWithNodeOffset
            // handling below is skipped for vehicle copies.
            attached = true;
            // MeshReferencer points the copy at the main vehicle object, and the copy's surfer
            // reference is cleared.
            var c = clone.vehicle.AddComponent<MeshReferencer>();
            c.sourceGo = main.vehicle;
            clone.surfer = null;

        }
        else if (prefabName.ToLower() == "builtin_trafficblock")
        {
            int blockType = table.GetValue("blocktype").OrDefault(0);
            string powerupName = table.GetValue("powerupname").AsString;
            cloneGO = new GameObject();
            // we need a loose avatar for maximum control
            cloneChild = new GameObject();

            var mr = cloneChild.AddComponent<MeshRenderer>();
            var mf = cloneChild.AddComponent<MeshFilter>();
            var trafman = SceneManager.instance.trafficManager;
            // Types below 100 are colored blocks: the grey type gets the spike mesh and material,
            // other types the block mesh, and SetMaterialColor colors it by type. Types of 100 and
            // above need a powerupname naming a known powerup, or the child gets no mesh or
            // material.
            if (blockType < 100)
            {
                if (blockType == CharacterManager.Instance.greyBlockType)
                {
                    mf.mesh = trafman.GetSpikeMesh();
                    mr.material = trafman.GetSpikeMaterial();
                }
                else
                {
                    mf.mesh = trafman.GetBlockMesh();
                    mr.material = trafman.GetBlockMaterial();
                }

                SetMaterialColor smc = cloneChild.AddComponent<SetMaterialColor>();

                smc.colorMode = SetMaterialColor.ColorMode.blockColor;
                smc.blockType = blockType;
                smc.materialTarget = mr.material;
            }
            else
            {
                if (!String.IsNullOrEmpty(powerupName))
                {
                    TrafficManager.Powerup? p = trafman.GetPowerup(powerupName);
                    if (p.HasValue)
                    {
                        TrafficManager.Powerup powerup = p.Value;
                        mf.mesh = powerup.mp.mesh;
                        mr.material = powerup.material;
                    }
                }
            }

            cloneChild.transform.parent = cloneGO.transform;
        }
        else if (SceneManager.instance.prototypes.ContainsKey(prefabName))
        {
            // The whole prototype is instantiated and activated; its first child becomes the
            // commanded child, and the prefab's own first child is kept as the mesh source for
            // MeshReferencer.
            GameObject prefab = SceneManager.instance.prototypes[prefabName].go;
            prefabToCreate = prefab.transform.GetChild(0).gameObject;
            // the prototypes dictionary only references prefabs.transforms, which is not the complete structure
            cloneGO = Instantiate<GameObject>(prefab);
            cloneGO.SetActive(true);
            cloneChild = cloneGO.transform.GetChild(0).gameObject;
        }


        // Nothing below runs for an unknown prefabName, so no name is registered and the counter
        // stays the same.
        if (cloneGO != null)
        {
            if (cloneParent != null)
            {
                cloneGO.transform.parent = cloneParent;
            }
            if (prefabToCreate != null)
            {
                cloneChild.AddComponent<MeshReferencer>().sourceGo = prefabToCreate;
            }
            cloneChild.AddComponent<PrototypeCommands>().trafficManager = SceneManager.instance.trafficManager;
            cloneChild.SendMessage("Show");
            // Non-vehicle clones attach to the track only when attachToTrackWithNodeOffset is a
            // number, and inheritAttachedRotation is applied only when it is a boolean.
            if (!attached)
            {
                var attach = table["attachToTrackWithNodeOffset"];
                if (attach is double)
                {
                    attached = true;
                    AttachToHighway_Custom att = cloneGO.AddComponent<AttachToHighway_Custom>();
                    att.ringOffset = (float)((double)attach);
                    var inheritAttachedRotation = table["inheritAttachedRotation"];
                    if (inheritAttachedRotation is bool)
                    {
                        att.inheritHighwayRotation = ((bool)inheritAttachedRotation);
                    }
                }
            }

            // The transform table applies to the child, not to the root that carries parenting and
            // track attachment.
            var transformTable = table["transform"];
            if (transformTable is LuaTable)
            {
                var t = cloneChild.transform;
                LuaX.ApplyTransform((LuaTable)transformTable, t);
            }

            // Unnamed clones are named from the counter of all successful clones, so after two
            // named clones an unnamed one becomes clonename2.
            string name = table.GetValue("name").AsString;
            if (name == null)
            {
                name = "clonename" + numClonesCreated;
            }
            // Reusing a name destroys the previous clone's root before the entry is replaced.
            if (clones.ContainsKey(name))
            {
                Destroy(clones[name].go);
            }
            clone c = new clone();
            c.go = cloneGO;
            c.pc = c.go.GetComponentInChildren<PrototypeCommands>();
            clones[name] = c;

            numClonesCreated++;
        }
        table.Dispose();
    }

    /// <summary>
    /// Returns the interpolated track position at the playhead, with keys x, y, z and array slots 1
    /// to 3 holding the same values.
    /// </summary>
    public LuaTable GetCurrentTrackWorldPosition()
    {
        var node = Highway.Instance.GetInterpolatedNode(SongSync.Playhead);
        LuaTable tab = lua.NewTable(3, 3);
        tab.RawSetValue("x", node.pos.x);
        tab.RawSetValue("y", node.pos.y);
        tab.RawSetValue("z", node.pos.z);
        tab.RawSetValue(1, node.pos.x);
        tab.RawSetValue(2, node.pos.y);
        tab.RawSetValue(3, node.pos.z);
        return tab;
    }
    public double GetCurrentTrackLocation()
    {
        // Lua track locations are 1-based: ringPos 0 gives 1.0 and 2.5 gives 3.5.
        return 1.0 + Playhead.ringPos;
    }
    public void BatchRender(LuaTable table)
    {
        LuaX.BatchRender(table);
        table.Dispose();
    }

    /// <summary>
    /// Updates a renderer registered by BatchRenderEveryFrame; a missing, empty or unknown
    /// uniqueName changes nothing.
    /// </summary>
    public void UpdateBatchRenderer(LuaTable table)
    {
        string uniqueName = table.GetValue("uniqueName").AsString;
        if (!String.IsNullOrEmpty(uniqueName) && batchRenderers != null)
        {
            BatchRenderEveryFrame br;
            batchRenderers.TryGetValue(uniqueName, out br);
            if (br != null)
            {
                LuaX.UpdateBatchRenderer(br, table);
            }
        }
        table.Dispose();
    }

    /// <summary>
    /// Creates a per-frame batch renderer and registers it under uniqueName when one is given,
    /// replacing any earlier entry of that name; without a name it is created but cannot be updated
    /// later.
    /// </summary>
    public void BatchRenderEveryFrame(LuaTable table)
    {
        if (batchRenderers == null)
        {
            batchRenderers = new Dictionary<string, BatchRenderEveryFrame>();
        }
        string uniqueName = table.GetValue("uniqueName").AsString;

        var br = LuaX.BatchRenderEveryFramee(table);
        if (uniqueName != null)
        {
            batchRenderers[uniqueName] = br;
        }
        table.Dispose();
    }

    public void SetGlobalScore(LuaTable table)
    {
        // score defaults to 0, showdelta to true and the delta color to white.
        int score = table.GetValue("score").OrDefault(0);
        bool showDelta = table.GetValue("showdelta").OrDefault(true);
        Color deltaColor = LuaX.OtoColor(table["deltacolor"], Color.white);
        Messenger<int, bool, Color>.Broadcast("SetScoreFromMod", score, showDelta, deltaColor, MessengerMode.DONT_REQUIRE_LISTENER);
        table.Dispose();
    }

    public void SetLocalScore(LuaTable table)
    {
        string name = table.GetValue("name").OrDefault("nameless");
        // score is read as a number and cast to uint, which drops the fraction, e.g. 12.7 gives
        // 12; name defaults to "nameless".
        uint score = (uint)table.GetValue("score").OrDefault(0d);
        LiveScoreboard.instance.SetScore(name, score, table.GetValue("displayScore").AsString, null, false, null);
        table.Dispose();
    }
    /// <summary>
    /// Plays a named sound only when name is non-empty; volume and pitch default to 1 and
    /// loopseconds to 0.
    /// </summary>
    public void PlaySound(LuaTable table)
    {
        string name = table.GetValue("name").AsString;
        if (!String.IsNullOrEmpty(name))
        {
            float volume = table.GetValue("volume").OrDefault(1f);
            float pitch = table.GetValue("pitch").OrDefault(1f);
            float loopSeconds = table.GetValue("loopseconds").OrDefault(0f);
            SoundEffectManager.instance.PlaySound(name, volume, pitch, loopSeconds);
        }
        table.Dispose();
    }

    public void PlayBuiltInSound(LuaTable table)
    {
        string soundType = table.GetValue("soundType").OrDefault("none");
        // grunt, in any letter case, plays an avatar grunt with avatar defaulting to "na"; any
        // other soundType, including the default "none", is played as a sound name at volume 1,
        // pitch 1 and no loop.
        if (string.Equals(soundType, "grunt", StringComparison.OrdinalIgnoreCase))
        {
            string avatar = table.GetValue("avatar").OrDefault("na");
            SoundEffectManager.instance.PlayGrunt(avatar);
        }
        else
        {
            SoundEffectManager.instance.PlaySound(soundType, 1f, 1f, 0f);
        }
        table.Dispose();
    }

    /// <summary>
    /// Builds the per-frame input snapshot that Update passes to the Lua Update functions: mouse,
    /// keys currently held, the active device, and four player slots combining gamepads with
    /// keyboard profiles.
    /// </summary>
    public LuaTable GetInput()
    {
        LuaTable result = lua.NewTable(0, 4);
        LuaTable mouseTable = lua.NewTable(0, 7);
        // Mouse deltas are scaled by the mouse speed setting times 0.1, e.g. a raw 2 at speed 5
        // gives 1.0.
        mouseTable.RawSetValue("x", Input.GetAxisRaw("mouse x") * Game.Instance.settings.mouseSpeed * 0.1f);
        mouseTable.RawSetValue("y", Input.GetAxisRaw("mouse y") * Game.Instance.settings.mouseSpeed * 0.1f);
        mouseTable.RawSetValue("LMB", Input.GetMouseButton(0));
        mouseTable.RawSetValue("RMB", Input.GetMouseButton(1));
        mouseTable.RawSetValue("MMB", Input.GetMouseButton(2));
        mouseTable.RawSetValue("wheel", Input.GetAxis("Mouse ScrollWheel"));
        result["mouse"] = mouseTable;

        // Only held keys get an entry, so Lua reads true for them and nil for the rest; anykey is
        // set whenever some key is held, nokeys when none is.
        LuaTable activePlayer = lua.NewTable(); //fields will be false unless active
        if (Input.anyKey)
        {
            activePlayer["anykey"] = true;
            if (Input.GetKey(KeyCode.A)) activePlayer["a"] = true;
            if (Input.GetKey(KeyCode.B)) activePlayer["b"] = true;
            if (Input.GetKey(KeyCode.C)) activePlayer["c"] = true;
            if (Input.GetKey(KeyCode.D)) activePlayer["d"] = true;
            if (Input.GetKey(KeyCode.E)) activePlayer["e"] = true;
            if (Input.GetKey(KeyCode.F)) activePlayer["f"] = true;
            if (Input.GetKey(KeyCode.G)) activePlayer["g"] = true;
            if (Input.GetKey(KeyCode.H)) activePlayer["h"] = true;
            if (Input.GetKey(KeyCode.I)) activePlayer["i"] = true;
            if (Input.GetKey(KeyCode.J)) activePlayer["j"] = true;
            if (Input.GetKey(KeyCode.K)) activePlayer["k"] = true;
            if (Input.GetKey(KeyCode.L)) activePlayer["l"] = true;
            if (Input.GetKey(KeyCode.M)) activePlayer["m"] = true;
            if (Input.GetKey(KeyCode.N)) activePlayer["n"] = true;
            if (Input.GetKey(KeyCode.O)) activePlayer["o"] = true;
            if (Input.GetKey(KeyCode.P)) activePlayer["p"] = true;
            if (Input.GetKey(KeyCode.Q)) activePlayer["q"] = true;
            if (Input.GetKey(KeyCode.R)) activePlayer["r"] = true;
            if (Input.GetKey(KeyCode.S)) activePlayer["s"] = true;
            if (Input.GetKey(KeyCode.T)) activePlayer["t"] = true;
            if (Input.GetKey(KeyCode.U)) activePlayer["u"] = true;
            if (Input.GetKey(KeyCode.V)) activePlayer["v"] = true;
            if (Input.GetKey(KeyCode.W)) activePlayer["w"] = true;
            if (Input.GetKey(KeyCode.X)) activePlayer["x"] = true;
            if (Input.GetKey(KeyCode.Y)) activePlayer["y"] = true;
            if (Input.GetKey(KeyCode.Z)) activePlayer["z"] = true;
            if (Input.GetKey(KeyCode.UpArrow)) activePlayer["uparrow"] = true;
            if (Input.GetKey(KeyCode.DownArrow)) activePlayer["downarrow"] = true;
            if (Input.GetKey(KeyCode.LeftArrow)) activePlayer["leftarrow"] = true;
            if (Input.GetKey(KeyCode.RightArrow)) activePlayer["rightarrow"] = true;
            if (Input.GetKey(KeyCode.Semicolon)) activePlayer["semicolon"] = true;
            if (Input.GetKey(KeyCode.Comma)) activePlayer["comma"] = true;
            if (Input.GetKey(KeyCode.Period)) activePlayer["period"] = true;
            if (Input.GetKey(KeyCode.Alpha1)) activePlayer["1"] = true;
            if (Input.GetKey(KeyCode.Alpha2)) activePlayer["2"] = true;
            if (Input.GetKey(KeyCode.Alpha3)) activePlayer["3"] = true;
            if (Input.GetKey(KeyCode.Alpha4)) activePlayer["4"] = true;
            if (Input.GetKey(KeyCode.Alpha5)) activePlayer["5"] = true;
            if (Input.GetKey(KeyCode.Alpha6)) activePlayer["6"] = true;
            if (Input.GetKey(KeyCode.Alpha7)) activePlayer["7"] = true;
            if (Input.GetKey(KeyCode.Alpha8)) activePlayer["8"] = true;
            if (Input.GetKey(KeyCode.Alpha9)) activePlayer["9"] = true;
            if (Input.GetKey(KeyCode.Alpha0)) activePlayer["0"] = true;
            if (Input.GetKey(KeyCode.Space)) activePlayer["space"] = true;

        }
        else
        {
            activePlayer["nokeys"] = true;
        }
        result["keyboard"] = activePlayer;
        activePlayer.Dispose();

        InputDevice ad;
        // Device lists are rebuilt when missing or when the device count changes. The four named
        // keyboard profiles fill keyboard slots 0 to 3 when supported, and every other supported
        // device is appended as a gamepad in device order.
        if (gamepadDevices == null || prevInputManagerDeviceCount != InputManager.Devices.Count || keyboardDevices == null)
        {
            gamepadDevices = new List<InputDevice>(4);
            keyboardDevices = new InputDevice[4];
            for (int i = 0; i < InputManager.Devices.Count; i++)
            {
                InputDevice id = InputManager.Devices[i];
                if (id.Name == "KeyboardAndMouseProfileAS2") // player 1
                {
                    if (id.IsSupportedOnThisPlatform)
                    {
                        keyboardDevices[0] = id;
                    }
                }
                else if (id.Name == "KeyboardProfileAS2_player2")  // player2
                {
                    if (id.IsSupportedOnThisPlatform)
                    {
                        keyboardDevices[1] = id;
                    }
                }
                else if (id.Name == "KeyboardProfileAS2_player3")  // player3
                {
                    if (id.IsSupportedOnThisPlatform)
                    {
                        keyboardDevices[2] = id;
                    }
                }
                else if (id.Name == "KeyboardProfileAS2_player4")  // player4
                {
                    if (id.IsSupportedOnThisPlatform)
                    {
                        keyboardDevices[3] = id;
                    }
                }

                // all the others
                else if (id.IsSupportedOnThisPlatform)
                {
                    gamepadDevices.Add(id);
                }
            }
            prevInputManagerDeviceCount = InputManager.Devices.Count;
        }
        // activedevice mirrors InputManager.ActiveDevice; with no active device, axes read 0,
        // buttons false and the name a single space.
        ad = InputManager.ActiveDevice;

        LuaTable activeDeviceTable = lua.NewTable(0, 14); //fields will be false unless active
        activeDeviceTable.RawSetValue("Horizontal", (ad != null) ? (double)ad.Direction.X : 0.0);
        activeDeviceTable.RawSetValue("Vertical", (ad != null) ? (double)ad.Direction.Y : 0.0);
        activeDeviceTable.RawSetValue("Horizontal2", (ad != null) ? (double)ad.RightStickX.Value : 0.0);
        activeDeviceTable.RawSetValue("Vertical2", (ad != null) ? (double)ad.RightStickY.Value : 0.0);
        activeDeviceTable.RawSetValue("button1", (ad != null) && ad.Action1); //technically action 1
        activeDeviceTable.RawSetValue("button2", (ad != null) && ad.Action2); //technically action 2
        activeDeviceTable.RawSetValue("button3", (ad != null) && ad.Action3); //technically action 3
        activeDeviceTable.RawSetValue("button4", (ad != null) && ad.Action4); //technically action 4
        activeDeviceTable.RawSetValue("LeftBumper", (ad != null) && ad.LeftBumper);
        activeDeviceTable.RawSetValue("RightBumper", (ad != null) && ad.RightBumper);
        activeDeviceTable.RawSetValue("LeftTrigger", (ad != null) ? (double)ad.LeftTrigger.Value : 0.0);
        activeDeviceTable.RawSetValue("RightTrigger", (ad != null) ? (double)ad.RightTrigger.Value : 0.0);
        activeDeviceTable.RawSetValue("name", (ad != null) ? ad.Name : " ");
        activeDeviceTable.RawSet("mouse", mouseTable); //copy (userdata access here is dangerous without FULL_LUAINTERFACE_SET)
        result["activedevice"] = activeDeviceTable;
        activeDeviceTable.Dispose();

        // build a lua  table for all four players
        LuaTable playerTable = lua.NewTable(4, 0);
        // Player n gets the n-th gamepad if there is one, plus keyboard slot n - 1; only player 1
        // also gets the arrow-key buttons.
        var gamepad = gamepadDevices.Count > 0 ? gamepadDevices[0] : null;
        var keyboard = keyboardDevices[0];
        var player_table = buildPlayerTable(mouseTable, gamepad, keyboard, true);
        playerTable[1] = player_table;
        player_table.Dispose();
        gamepad = gamepadDevices.Count > 1 ? gamepadDevices[1] : null;
        keyboard = keyboardDevices[1];
        player_table = buildPlayerTable(mouseTable, gamepad, keyboard);
        playerTable[2] = player_table;
        player_table.Dispose();
        gamepad = gamepadDevices.Count > 2 ? gamepadDevices[2] : null;
        keyboard = keyboardDevices[2];
        player_table = buildPlayerTable(mouseTable, gamepad, keyboard);
        playerTable[3] = player_table;
        player_table.Dispose();
        gamepad = gamepadDevices.Count > 3 ? gamepadDevices[3] : null;
        keyboard = keyboardDevices[3];
        player_table = buildPlayerTable(mouseTable, gamepad, keyboard);
        playerTable[4] = player_table;
        player_table.Dispose();
        result["players"] = playerTable;
        playerTable.Dispose();

        // Disposed last, after every table that embeds it has been built.
        mouseTable.Dispose();
        return result;
    }

    /// <summary>
    /// Builds one player's table in the same Lua state as mouseTable. Directions add gamepad and
    /// keyboard values, buttons 1 and 2 combine gamepad, keyboard and, for player 1, the arrow
    /// keys, and the remaining fields come from the gamepad alone.
    /// </summary>
    private static LuaTable buildPlayerTable(LuaTable mouseTable, InputDevice gamepad, InputDevice keyboard, bool player1 = false)
    {
        var activeDeviceTable = mouseTable.Owner.NewTable(0, 14); //fields will be false unless active
        // The sum is not clamped, so a gamepad at 0.6 plus a keyboard at 1 gives 1.6.
        activeDeviceTable.RawSetValue("Horizontal", (double)((gamepad != null ? gamepad.Direction.X : 0.0f) + (keyboard == null ? 0.0f : keyboard.Direction.X)));
        activeDeviceTable.RawSetValue("Vertical", (double)((gamepad != null ? gamepad.Direction.Y : 0.0f) + (keyboard == null ? 0.0f : keyboard.Direction.Y)));
        activeDeviceTable.RawSetValue("Horizontal2", (double)(gamepad != null ? gamepad.RightStickX.Value : 0.0f));
        activeDeviceTable.RawSetValue("Vertical2", (double)(gamepad != null ? gamepad.RightStickY.Value : 0.0f));
        activeDeviceTable.RawSetValue("button1",
            (gamepad != null && gamepad.Action1)
            || (keyboard != null && keyboard.Action1)
            || (player1 && Input.GetKey(KeyCode.UpArrow))
            ); //technically action 1
        activeDeviceTable.RawSetValue("button2",
            (gamepad != null && gamepad.Action2)
            || (keyboard != null && keyboard.Action2)
            || (player1 && Input.GetKey(KeyCode.DownArrow))
            ); //technically action 2
        activeDeviceTable.RawSetValue("button3", ((gamepad != null) && gamepad.Action3)); //technically action 3
        activeDeviceTable.RawSetValue("button4", ((gamepad != null) && gamepad.Action4)); //technically action 4
        activeDeviceTable.RawSetValue("LeftBumper", ((gamepad != null) && gamepad.LeftBumper));
        activeDeviceTable.RawSetValue("RightBumper", ((gamepad != null) && gamepad.RightBumper));
        activeDeviceTable.RawSetValue("LeftTrigger", (gamepad != null) ? gamepad.LeftTrigger.Value : 0.0f);
        activeDeviceTable.RawSetValue("RightTrigger", (gamepad != null) ? gamepad.RightTrigger.Value : 0.0f);
        // isGamepadInputThisFrame is present only when the gamepad has a button down or any
        // nonzero stick or trigger; otherwise Lua reads nil.
        if (gamepad != null && (gamepad.AnyButton || gamepad.Direction.X != 0.0f || gamepad.Direction.Y != 0.0f || gamepad.RightStickX.Value != 0.0f || gamepad.RightStickY.Value != 0.0f || gamepad.LeftTrigger.Value != 0.0f || gamepad.RightTrigger.Value != 0.0f))
        {
            activeDeviceTable.RawSetValue("isGamepadInputThisFrame", true);
        }
        activeDeviceTable.RawSet("mouse", mouseTable); //copy (userdata access here is dangerous without FULL_LUAINTERFACE_SET)
        return activeDeviceTable;
    }
    /// <summary>
    /// Cached device lists for GetInput, rebuilt when InputManager's device count differs from
    /// prevInputManagerDeviceCount.
    /// </summary>
    private List<InputDevice> gamepadDevices;
    private InputDevice[] keyboardDevices;
    private int prevInputManagerDeviceCount = 0;

    /// <summary>
    /// Calls each collected LateUpdate function with (delta time, track location, strafe, 1,
    /// height), reusing one argument array. It is public and not a Unity message, so it runs only
    /// when other code calls it, and it returns early while the game is not running or Lua updates
    /// are blocked.
    /// </summary>
    public void LateLateUpdate()
    {
        if (!Game.Instance.gameIsRunning || !allowLuaUpdateFunction)
        {
            return;
        }

        if (LuaLateUpdateFunction.Count > 0)
        {
            if (largs == null)
            {
                largs = new object[5];
            }
            try
            {
                // Delta time reads 0 when Time.timeScale is below 0.5, e.g. at 0.3 or when paused,
                // so Lua sees no elapsed time then.
                double dtime = Time.deltaTime;
                if (Time.timeScale < 0.5f)
                {
                    dtime = 0f;
                }
                largs[0] = dtime;
                largs[1] = GetCurrentTrackLocation();
                largs[2] = (double)Surfer.singlePlayerOnly_latestStrafe;
                // The fourth slot is the number 1 here, where Update passes the input table.
                largs[3] = 1;
                largs[4] = (double)Surfer.singlePlayerOnly_latestJumpHeight;
                // With jumping disabled, the height slot carries the vehicle's hover height
                // instead of the surfer's jump height.
                if (!CharacterManager.Instance.canJump)
                {
                    largs[4] = (double)Vehicle.singlePlayerOnly_latestHoverHeight;
                }
                foreach (var lf in LuaLateUpdateFunction)
                {
                    lf.Call(largs);
                }
            }
            catch (LuaInterface.LuaAPI.LuaInternalException e)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.LogError("LuaMod lateupdate error: " + e.ToString());
                Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
            }

        }

        // Runs whenever the early return is not taken, even with no LateUpdate functions.
        lua.CleanLeaks();
    }

    object[] largs;

    /// <summary>
    /// Forwards the player's head height to the global OnPlayerHeightEstablished as a double.
    /// </summary>
    public void OnPlayerHeightEstablished(float playerHead_YPos)
    {
        try
        {
            LuaFunction landedFunction = lua.GetFunction("OnPlayerHeightEstablished");
            if (landedFunction != (LuaFunction)null)
            {
                landedFunction.Call((double)playerHead_YPos);
            }
        }
        catch (LuaInterface.LuaAPI.LuaInternalException e)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.LogError("LuaMod error in OnPlayerHeightEstablished: " + e.ToString());
            Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
        }
    }

    /// <summary>
    /// -9 marks a shader property ID not yet looked up; Update fills each in on first use.
    /// </summary>
    private int intensityShaderNameID = -9;
    private int intensitySigmoidShaderNameID = -9;

    /// <summary>
    /// Maps intensity to a steep S-curve centred at 0.5: value * 20 - 10 is 0 at 0.5, so the result
    /// is 0.5 there, about 0.000045 at 0 and about 0.999955 at 1.
    /// </summary>
    public static float Sigmoid(float value)
    {
        value = value * 20;
        value = value - 10.0f;
        return 1.0f / (1.0f + Mathf.Exp(-value));
    }

    /// <summary>
    /// Gate for per-frame Lua calls: InitLua sets it true and BlockLuaEventsWhileShittingDownScene
    /// sets it false; the shader globals in Update are still set while it is false.
    /// </summary>
    public static bool allowLuaUpdateFunction;

    /// <summary>
    /// Stops Update and LateLateUpdate from calling Lua until InitLua runs again.
    /// </summary>
    public static void BlockLuaEventsWhileShittingDownScene()
    {
        allowLuaUpdateFunction = false;
    }
    /// <summary>
    /// On every frame while the game runs, publishes the music intensity and its sigmoid as global
    /// shader floats. If Lua updates are allowed, it then calls the Lua Update functions with a
    /// fresh input table and pumps waiting coroutines with delta time.
    /// </summary>
    void Update()
    {
        if (!Game.Instance.gameIsRunning)
        {
            return;
        }

        float intensity = Highway.Instance.GetCurrentIntensity();

        if (intensityShaderNameID == -9)
        {
            intensityShaderNameID = Shader.PropertyToID("gMusicIntensity");
        }
        Shader.SetGlobalFloat(intensityShaderNameID, intensity);
        float num = Sigmoid(intensity);
        if (intensitySigmoidShaderNameID == -9)
        {
            intensitySigmoidShaderNameID = Shader.PropertyToID("gMusicIntensitySigmoid");
        }
        Shader.SetGlobalFloat(intensitySigmoidShaderNameID, num);

        if (!allowLuaUpdateFunction) { return; }

        // Allocated once and reused every frame; Lua receives (delta time, track location, strafe,
        // input table, height).
        if (args == null)
        {
            args = new object[5];
        }
        if (LuaUpdateFunction.Count > 0)
        {
            try
            {
                double dtime = Time.deltaTime;
                if (Time.timeScale < 0.5f)
                {
                    dtime = 0f;
                }
                args[0] = dtime;
                args[1] = GetCurrentTrackLocation();
                args[2] = (double)Surfer.singlePlayerOnly_latestStrafe;
                // GetInput builds new Lua tables on every frame in which Update functions exist.
                args[3] = GetInput();
                args[4] = (double)Surfer.singlePlayerOnly_latestJumpHeight;
                if (!CharacterManager.Instance.canJump)
                {
                    args[4] = (double)Vehicle.singlePlayerOnly_latestHoverHeight;
                }

                foreach (var lf in LuaUpdateFunction)
                {
                    lf.Call(args);
                }
            }
            catch (LuaInterface.LuaAPI.LuaInternalException e)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.LogError("LuaMod update error: " + e.ToString());
                Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
            }
        }


        // The coroutine pump runs even when no Update function exists, and in its own try block,
        // so an Update error does not skip it.
        if (LuaCoroutineUpdateFunction != null)
        {
            if (coroutineUpdateArgs == null)
            {
                coroutineUpdateArgs = new object[1];
            }
            double dtime = Time.deltaTime;
            if (Time.timeScale < 0.5f)
            {
                dtime = 0f;
            }
            coroutineUpdateArgs[0] = dtime;
            try
            {
                LuaCoroutineUpdateFunction.Call(coroutineUpdateArgs);
            }
            catch (LuaInterface.LuaAPI.LuaInternalException e)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.LogError("LuaMod coroutineupdate error: " + e.ToString());
                Messenger<string>.Broadcast("LuaModError", e.ToString(), MessengerMode.DONT_REQUIRE_LISTENER);
            }
        }
    }

    /// <summary>
    /// Set by InitLua from the state's wakeUpWaitingThreads global.
    /// </summary>
    private LuaFunction LuaCoroutineUpdateFunction;
    object[] coroutineUpdateArgs;
    object[] args;
}

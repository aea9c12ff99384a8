/*
 * Holds static skin and camera settings shared across the game. Reset restores a default set of
 * them, including the skinProperties table of Lua-style values that mods can replace.
 * PostLuaCleanup announces the surfer visibility through a HideSurfer message.
 */
using System.Collections.Generic;
using CoherentUI;
using Ionic.Zip;
using LuaInterface;
using UnityEngine;

public static class SkinManager
{
    /// <summary>
    /// Reads straight through to CharacterManager, so the CharacterManager instance must exist.
    /// </summary>
    public static int colorCount
    {
        get
        {
            return CharacterManager.Instance.colorCount;
        }
    }

    /// <summary>
    /// Only the fields assigned here are restored. showSurfer, camType, the camera positions and
    /// rotations, smoothBiasSpeed, roosterColor and showVRCockpit keep their last values.
    /// </summary>
    public static void Reset()
    {
        SkinManager.numVisibleBlocksRequestedByMod = 0;
        SkinManager.allowModBlockScaling = true;
        SkinManager.allowFogColorEffectWhenJumping = true;
        SkinManager.airDebrisFlashSizeIncreaseScaler = 1f;
        SkinManager.useSkywireCam = true;
        SkinManager.allowTowRopesToRender = true;
        SkinManager.showIntroFlyin = true;
        SkinManager.albumArtTrackGotStuckWithGreyscale = false;
        SkinManager.useOrthographicCameras = false;
        SkinManager.attachCameraToTrack = true;
        SkinManager.cameraTrackOffset = 0.0f;
        SkinManager.useModForcedCamera = false;
        SkinManager.useModForcedCameraParentRot = false;
        // Cleared first so that keys added by a previous skin do not survive.
        SkinManager.skinProperties.Clear();
        // Two mirrored values, -1.5 and 1.5, stored under LuaValue keys 1 and 2 so that Lua code
        // sees a table indexed from 1.
        SkinManager.skinProperties["lanedividers"] = (object) new Dictionary<LuaValue, LuaValue>(2)
        {
            {
                (LuaValue) 1.0,
                (LuaValue) (-1.5)
            },
            {
                (LuaValue) 2.0,
                (LuaValue) 1.5
            }
        };
        // Same shape as lanedividers, but the signs are reversed: 4.5 at key 1 and -4.5 at key 2.
        SkinManager.skinProperties["shoulderlines"] = (object) new Dictionary<LuaValue, LuaValue>(2) { { (LuaValue) 1.0, (LuaValue) 4.5 }, { (LuaValue) 2.0, (LuaValue) ( -4.5 )
        } }
        ;
        // Stored as a plain boxed double and bool, unlike the table entries above.
        SkinManager.skinProperties["trackwidth"] = (object) 11.6;
        SkinManager.skinProperties["prefersteep"] = (object) false;
        SkinManager.useSurferRooster = true;
        SkinManager.useExtraDynamicCamera = false;
        SkinManager.firstStrafeFactor = 1f;
        SkinManager.thirdPersonNearStrafeFactor = 0.5f;
        SkinManager.thirdPersonFarStrafeFactor = 1f;
        SkinManager.fov = 90f;
    }

    public static void PostLuaCleanup()
    {
        // The message carries the inverse of showSurfer, so true means the surfer is hidden.
        Messenger<bool>.Broadcast("HideSurfer", !SkinManager.showSurfer, MessengerMode.DONT_REQUIRE_LISTENER);
    }

    public enum CAMTYPE
    {
        first,
        third,
        first_jumpthird,
        first_trickthird,
        third_trickjumpthird,
        firstperson,
    }
    public static int numVisibleBlocksRequestedByMod = 0;
    public static bool allowFogColorEffectWhenJumping = true;
    public static float airDebrisFlashSizeIncreaseScaler = 1f;
    public static bool useSkywireCam = true;
    public static bool allowTowRopesToRender = true;
    public static bool showIntroFlyin = true;
    public static bool showSurfer = true;
    public static bool useExtraDynamicCamera = false;
    public static bool allowModBlockScaling = true;
    /// <summary>
    /// Reset never touches this, so it stays at the enum's first member, first, until something
    /// sets it.
    /// </summary>
    public static SkinManager.CAMTYPE camType;
    public static bool useSurferRooster = true;
    public static Color roosterColor = new Color(0.133f, 0.22f, 0.486f, 1f);
    public static Vector3 firstPersonPos = new Vector3(1f, 2.7f, 3.50475f);
    public static Vector3 firstPersonRot = new Vector3(20.49113f, 0.0f, 0.0f);
    public static float firstStrafeFactor = 1f;
    public static Vector3 ThirdPersonNearPos = new Vector3(1f, 3.9f, -0.23f);
    public static Vector3 ThirdPersonNearRot = new Vector3(20.49113f, 0.0f, 0.0f);
    public static float thirdPersonNearStrafeFactor = 0.5f;
    public static Vector3 ThirdPersonFarPos = new Vector3(1f, 1.8f, -3.17f);
    public static Vector3 ThirdPersonFarRot = new Vector3(25.836f, 0.0f, 0.0f);
    public static float thirdPersonFarStrafeFactor = 1f;
    public static float smoothBiasSpeed = 1f;
    public static float fov = 90f;
    public static bool useModForcedCamera = false;
    public static Vector3 modForcedPos = new Vector3(0.0f, 0.0f, 0.0f);
    public static Vector3 modForcedRot = new Vector3(0.0f, 0.0f, 0.0f);
    public static bool attachCameraToTrack = true;
    public static float cameraTrackOffset = 0.0f;
    public static bool useModForcedCameraParentRot = false;
    public static Vector3 modForcedParentRot = new Vector3(0.0f, 0.0f, 0.0f);
    public static bool showVRCockpit = false;
    /// <summary>
    /// readonly fixes only the reference, while Reset and mods change its contents. Values are
    /// boxed objects, so readers must cast them.
    /// </summary>
    public static readonly Dictionary<string, object> skinProperties = new Dictionary<string, object>();
    public static bool useOrthographicCameras = false;
    public static bool albumArtTrackGotStuckWithGreyscale = false;
}

/*
 * Creates a Lua interpreter in Awake, passes it to LuaSandbox.Sandboxify, and disposes it when the
 * component is disabled.
 */
using Ionic.Zip;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Networking;
public class LuaTest64 : MonoBehaviour {

    LuaInterface.Lua _lua;

    void Awake() {

        _lua = new LuaInterface.Lua();
        LuaSandbox.Sandboxify(_lua);
    }

    void OnDisable() {
        if(_lua != null) {
            _lua.Dispose();
            _lua = null;
        }
    }
}

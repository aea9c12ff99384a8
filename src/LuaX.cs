/*
 * Converts values coming from Lua scripts into Unity vectors, colours, arrays and enums, and
 * builds batched renderers from a Lua description table. Those values can be LuaTable objects,
 * numbers that arrive as double, strings, or Unity structs passed straight through. The Batch*
 * methods need "prefabName" and "locations" keys and subtract one from each location to get a ring
 * index. They gather optional per-location arrays through the TableTo* helpers and look up a
 * prototype in SceneManager for its mesh or renderer. The TryRead* readers do the core
 * conversions, and the OTo*, Oas* and array helpers wrap them, keeping the caller's default when a
 * value cannot be read.
 */
using System;
using LuaInterface;
using TrackServer;
using UnityEngine;
using UnityEngine.UI;

public static class LuaX {
    // Batch render a single track model at multiple track locations
    public static void BatchRender(LuaInterface.LuaTable table) {
        // Both keys are required; a missing or wrongly typed one makes the call draw nothing.
        var prefabName = table["prefabName"] as string;
        if(!(prefabName is string))
            return; // required

        var locations = table["locations"];
        if(!(locations is LuaInterface.LuaTable))
            return; //required


        // TableToInts returns null when no entry is a number, which also ends the call.
        int[] iLocations = TableToInts(locations);

        if(iLocations == null) return;

        Vector3[] offsets = null;
        var offs = table["offsets"];
        // Offsets may hold one vector per location; with fewer entries than locations the whole
        // table is read as a single vector for every location, e.g. {0, 2, 0} with five locations
        // becomes one offset (0, 2, 0).
        if(offs is LuaInterface.LuaTable) {
            offsets = TableToVector3s(offs);
            if(offsets.Length < iLocations.Length) offsets = new Vector3[] { OToVector3(offs) };
        }

        bool rotWithTrack = table.GetValue("rotateWithTrack").OrDefault(true);

        // Defaults: at most 50 meshes drawn and a look-ahead of 1000 rings.
        int maxShown = table.GetValue("maxShown").OrDefault(50);
        int maxDist = table.GetValue("maxDistanceShown").OrDefault(1000);

        var go = SceneManager.instance.prototypes[prefabName];

        // Only prototypes that have both a mesh renderer and a mesh filter are drawn.
        if(go.mr != null && go.mf != null) {
            Material mat = go.mr.material;
            // The draw window runs from 20 rings behind the playhead to maxDist ahead; with the
            // playhead at ring 500 and the default distance, rings 480 through 1500 qualify.
            int min = SongSync.Playhead.iCurrentRing - 20;
            int max = SongSync.Playhead.iCurrentRing + maxDist;

            int renderedCount = 0;

            var rings = Highway.Instance.rings;
            if(rings == null) return;

            for(int i = 0; i < iLocations.Length; i++) {
                // Subtracting one and clamping at zero gives the ring index, so location 1 and
                // location 0 both map to ring 0.
                int spot = Mathf.Max(0, iLocations[i] - 1);

                // Breaking rather than skipping treats the list as ascending: once one location
                // lies past the window, all later ones are ignored.
                if(spot > max) break;
                if(spot < min) continue;

                if(renderedCount >= maxShown) break;

                var currRot = rings[spot].rot;
                var currPos = rings[spot].pos;

                // The offset is rotated by the ring's rotation so it follows the track's local
                // frame; a single-entry array is shared by every location.
                if(offsets != null) currPos += currRot * offsets[offsets.Length > 1 ? i : 0];

                // Graphics.DrawMesh draws only for the current frame, so this method has to run
                // every frame for the meshes to stay visible.
                Graphics.DrawMesh(go.mf.mesh, currPos, currRot, mat, 11);
                renderedCount++;
            }
        }

    }

    /// <summary>
    /// Turns the hide and show location lists into indices one lower and hands them to
    /// FilterRenderList, hide first and show second. Unlike the Batch* builders, these indices are
    /// not clamped at zero.
    /// </summary>
    public static void UpdateBatchRenderer(BatchRenderEveryFrame bref, LuaInterface.LuaTable table) {
        //Hide
        int[] iLocations = TableToInts(table["hideLocations"]);

        if(iLocations != null) {
            for(int i = 0; i < iLocations.Length; i++) { iLocations[i]--; }
            bref.FilterRenderList(iLocations, false);
        }

        //Show
        int[] iLocations2 = TableToInts(table["showLocations"]);
        if(iLocations2 != null) {
            for(int i = 0; i < iLocations2.Length; i++) { iLocations2[i]--; }
            bref.FilterRenderList(iLocations2, true);
        }

    }

    /// <summary>
    /// Builds a new GameObject with a mesh filter, mesh renderer and BatchedSpritesRenderer, then
    /// initialises it from the table. The component is returned even when a required key is
    /// missing, in which case Init is never called.
    /// </summary>
    public static BatchedSpritesRenderer BatchSprites(LuaInterface.LuaTable table) {

        BatchedSpritesRenderer bsr = null;


        // create a new object with mesh filter and mesh renderer
        GameObject drawer = new GameObject("BatchedSpritesRenderer");
        drawer.AddComponent<MeshFilter>();
        drawer.AddComponent<MeshRenderer>();

        // add our custom behavior
        bsr = drawer.AddComponent<BatchedSpritesRenderer>();

        //new BatchSprites
        var prefabName = table["prefabName"] as string;
        if(!(prefabName is string))
            return bsr; // required

        var locations = table["locations"];
        if(!(locations is LuaInterface.LuaTable))
            return bsr; //required

        int[] iLocations = TableToInts(locations);

        if(iLocations == null) return bsr;


        // Same shift-and-clamp as BatchRender, done up front because the indices are handed to
        // Init.
        for(int i = 0; i < iLocations.Length; i++) {
            iLocations[i] = Mathf.Max(0, iLocations[i] - 1);
        }


        Vector3[] offsets = null;
        var offs = table["offsets"];
        // Unlike BatchRender, a non-table value is also accepted here: TableToVector3s returns
        // null for it, and OToVector3 then reads it as one vector, such as a Vector3 passed in
        // directly.
        if(offs != null) {
            offsets = TableToVector3s(offs);
            if(offsets == null || offsets.Length < iLocations.Length) offsets = new Vector3[] { OToVector3(offs) };
        }


        Vector3[] scales = null;
        var scl = table["scales"];
        // Scales follow the same rule as offsets: either one vector per location or a single
        // vector shared by all.
        if(scl != null) {
            scales = TableToVector3s(scl);
            if(scales == null || scales.Length < iLocations.Length) scales = new Vector3[] { OToVector3(scl) };
        }

        Color[] colors = null;
        var clrs = table["colors"];
        // Colour entries that cannot be read become white; see TableToColors.
        if(clrs is LuaInterface.LuaTable) colors = TableToColors(clrs);

        float[] spacings = null;
        var spaces = table["repeaterSpacings"];
        if(spaces is LuaInterface.LuaTable) spacings = TableToFloats(spaces);

        var go = SceneManager.instance.prototypes[prefabName].go;
        if(go != null) {

            // The prototype is activated for the lookup because GetComponentInChildren skips
            // inactive objects by default; its previous active state is restored afterwards.
            bool wasActive = go.activeSelf;
            go.SetActive(true);
            Renderer r = go.GetComponent<Renderer>();
            if(r == null) r = go.GetComponentInChildren<Renderer>();
            if(r != null) {
                // use the material from the original
                bsr.Init(r.sharedMaterial, iLocations, offsets, scales, colors, spacings);
            }
            if(!wasActive) go.SetActive(wasActive);
        }

        return bsr;
    }

    /// <summary>
    /// Creates a BatchRenderEveryFrame on a new GameObject and configures it from the table. It
    /// returns null when prefabName or a numeric locations list is missing. Past that point the
    /// object exists even if the prototype has no GameObject, in which case Init is not called.
    /// </summary>
    public static BatchRenderEveryFrame BatchRenderEveryFramee(LuaInterface.LuaTable table) {

        BatchRenderEveryFrame bref = null;

        //new BatchSprites
        var prefabName = table["prefabName"] as string;
        if(!(prefabName is string))
            return bref; // required

        var locations = table["locations"];
        if(!(locations is LuaInterface.LuaTable))
            return bref; //required

        int[] iLocations = TableToInts(locations);

        if(iLocations == null) return bref;


        for(int i = 0; i < iLocations.Length; i++) {
            iLocations[i] = Mathf.Max(0, iLocations[i] - 1);
        }


        Vector3[] offsets = null;
        var offs = table["offsets"];
        // Offsets must be a table here; a table shorter than the location list is read as one
        // vector shared by all locations, as in BatchRender.
        if(offs != null && offs is LuaInterface.LuaTable) {
            offsets = TableToVector3s(offs);
            if(offsets.Length < iLocations.Length) offsets = new Vector3[] { OToVector3(offs) };
        }

        Vector3[] scales = null;
        var scl = table["scales"];
        // Scales, rotations, rotation speeds and the impact overrides are taken as given, with no
        // length check against the locations.
        if(scl != null && scl is LuaInterface.LuaTable) scales = TableToVector3s(scl);

        Vector3[] rotations = null;
        var rot = table["rotations"];
        if(rot != null && rot is LuaInterface.LuaTable) rotations = TableToVector3s(rot);

        Vector3[] rotationspeeds = null;
        var rotspeeds = table["rotationspeeds"];
        if(rotspeeds != null && rotspeeds is LuaInterface.LuaTable) rotationspeeds = TableToVector3s(rotspeeds);

        Vector3[] impactPositions = null;
        var impactPosition = table["override_impactpositions"];
        if(impactPosition != null && impactPosition is LuaInterface.LuaTable) impactPositions = TableToVector3s(impactPosition);

        Vector3[] impactVelocities = null;
        var impactVelocity = table["override_velocities"];
        if(impactVelocity != null && impactVelocity is LuaInterface.LuaTable) impactVelocities = TableToVector3s(impactVelocity);

        GameObject cpyOfOriginal = new GameObject("BatchRenderEveryFrame");
        bref = cpyOfOriginal.AddComponent<BatchRenderEveryFrame>();

        // The tuning keys below write into the component's fields; the OrDefault calls use the
        // component's current value as the fallback.
        table.GetValue("afternodereached_numbernodesrendered").TryGetAs(ref bref.post_impactNodeDistanceToStillRender);
        bref.scaleOverrideVelocitiesByTrackSpeed = table.GetValue("override_velocities_scaledbytrackspeed").OrDefault(bref.scaleOverrideVelocitiesByTrackSpeed);
        Vector3[] distortionPeaks = null;
        var oDistortionPeaks = table["sinCurvePositionDistortionPeaks"];
        if(oDistortionPeaks is LuaInterface.LuaTable) distortionPeaks = TableToVector3s(oDistortionPeaks);
        bref.sinCurvePositionDistortionPeaks = distortionPeaks;

        table.GetValue("rotateWithTrack").TryGetAs(ref bref.rotateWithNodes);
        table.GetValue("maxShown").TryGetAs(ref bref.maxRenderCount);
        table.GetValue("maxDistanceShown").TryGetAs(ref bref.maxRenderDist);
        table.GetValue("collisionLayer").TryGetAs(ref bref.collisionLayer);
        table.GetValue("broadcastimpactvelocities").TryGetAs(ref bref.reportImpactVelocities);

        bool hideIfCollideWithTrack = table.GetValue("testAndHideIfCollideWithTrack").OrDefault(false);
        bref.floatWavingWater = table.GetValue("waterfloat").OrDefault(bref.floatWavingWater);

        // Lua numbers arrive as double, so a single ratio is cast to float; a table of ratios goes
        // through TableToFloats instead.
        object oLocations = table["songspeedratio"];
        if(oLocations is double) bref.SetCompression((float)((double)oLocations));

        oLocations = table["songspeedratios"];
        if(oLocations is LuaInterface.LuaTable) bref.SetCompressions(TableToFloats(oLocations));


        oLocations = table["ismeteortail"];
        if(oLocations is bool) bref.SetIsMeteorTails((bool)oLocations);

        oLocations = table["typeids"];
        if(oLocations != null && oLocations is LuaInterface.LuaTable) bref.SetTypes(TableToInts(oLocations));

        oLocations = table["worldspaceoffsets"];
        if(oLocations is LuaInterface.LuaTable) {
            Vector3[] woso = TableToVector3s(oLocations);
            // World-space offsets are applied only when there is exactly one per location; any
            // other length is logged and ignored.
            if(woso.Length != iLocations.Length) {
                Logger.LogError("Batchrendereveryframe. worldspaceoffsets wrong length");
            } else {
                bref.SetWorldSpaceOffsets(woso);
            }
        }

        // Defaults: tilt factor 1, no alpha fade (0 distance and 0 seconds), no depth-only
        // foreground rerender, and no track collision test.
        float trackTiltFactor = table.GetValue("track_tilt_factor").OrDefault(1f);

        ////////////////////////
        Color[] colors = null;
        BatchRenderEveryFrame.ColorMode colormode = BatchRenderEveryFrame.ColorMode.none;
        oLocations = table["colors"];
        // A string picks a colour source: "highwayinverted" and "nodecolor" map to their modes and
        // any other string to highway. A table supplies explicit colours and selects array mode.
        if(oLocations != null) {
            if(oLocations is string) {
                switch((string)oLocations) {
                    case "highwayinverted": colormode = BatchRenderEveryFrame.ColorMode.highwayinverted; break;
                    case "nodecolor": colormode = BatchRenderEveryFrame.ColorMode.node; break;
                    default: colormode = BatchRenderEveryFrame.ColorMode.highway; break;
                }
            }
            if(oLocations is LuaTable) {
                colors = TableToColors(oLocations);
                colormode = BatchRenderEveryFrame.ColorMode.array;
            }
        }


        oLocations = table["emissivecolors"];
        Color[] emissiveColors = null;
        // A table of emissive colours also forces array mode, replacing a mode picked by a
        // "colors" string just above.
        if(oLocations != null) if(oLocations is LuaInterface.LuaTable) { emissiveColors = TableToColors(oLocations); colormode = BatchRenderEveryFrame.ColorMode.array; }
        if(emissiveColors != null) bref.emissiveColors = emissiveColors;
        ///////////////////////////

        float alphaFadeDist = table.GetValue("alpha_fade_distance").OrDefault(0f);
        float alphaFadeSeconds = table.GetValue("alpha_fade_seconds").OrDefault(0f);

        bool rerenderInForeground = table.GetValue("rerender_as_depthonly_inforeground").OrDefault(false);

        var go = SceneManager.instance.prototypes[prefabName].go;
        if(go != null) {

            bool wasActive = go.activeSelf;
            go.SetActive(true);

            // Init receives the object that carries the Renderer: the prototype itself, or else
            // the first child found with one.
            GameObject rendererGo = go;

            if(rendererGo.GetComponent<Renderer>() == null) {
                rendererGo = go.GetComponentInChildren<Renderer>().gameObject;
            }

            bref.Init(rendererGo, iLocations, offsets, colors, hideIfCollideWithTrack, impactPositions, impactVelocities, scales, colormode, rotations, trackTiltFactor, alphaFadeDist, alphaFadeSeconds, rotationspeeds, rerenderInForeground);

            if(!wasActive) go.SetActive(wasActive);

        }

        return bref;
    }

    // modifies 'trans' with the transform info in the supplied 'table', with support for a 'position' or 'pos', 'rotation' or 'rot' and 'scale'
    public static void ApplyTransform(LuaInterface.LuaTable table, Transform trans) {
        // Values are set in local space. "position" wins over "pos" and "rotation" over "rot" when
        // both are present, and a missing key leaves that part of the transform unchanged.
        object oPos = table["position"] ?? table["pos"];
        if(oPos != null) {
            trans.localPosition = OToVector3(oPos);
        }
        object oRot = table["rotation"] ?? table["rot"];
        if(oRot != null) {
            // A rotation may be a Quaternion or Euler angles in degrees; see OtoQuaternion.
            trans.localRotation = OtoQuaternion(oRot);
        }

        object oScale = table["scale"];
        if(oScale != null) {
            trans.localScale = OToVector3(oScale);
        }
    }

    /// <summary>
    /// Passes a Quaternion through; anything else is read as Euler degrees, so an unreadable value
    /// yields the identity rotation.
    /// </summary>
    public static Quaternion OtoQuaternion(object o) {
        if(o is Quaternion) return (Quaternion)o;
        return Quaternion.Euler(OToVector3(o));
    }


    /// <summary>
    /// Times the flattening and logs an error when it takes over half a second. Nested tables go
    /// back through this wrapper, so each level is timed and may log on its own.
    /// </summary>
    public static string TableToString_Recursive(LuaInterface.LuaTable table) {
        float t = Time.realtimeSinceStartup;
        string s = TableToString_RecursiveReal(table);
        float dif = Time.realtimeSinceStartup - t;
        if(dif > 0.5f) Debug.LogError("recursive string function took too long:" + dif);

        return s;
    }
    /// <summary>
    /// Appends each key and then its value in iteration order with no separators, e.g. {a=1} yields
    /// "a1"; nested tables add their own flattened text.
    /// </summary>
    static string TableToString_RecursiveReal(LuaInterface.LuaTable table) {
        string ret = string.Empty;
        table.ForEach((key, value) => {
            if(key is LuaTable) {
                ret += TableToString_Recursive((LuaTable)key);
            } else {
                ret += key.ToString();
            }
            if(value is LuaTable) {
                ret += TableToString_Recursive((LuaTable)value);
            } else {
                ret += value.ToString();
            }
        });
        return ret;
    }

    /// <summary>
    /// Public entry point to the private Table2Array.
    /// </summary>
    public static object[] Table2Array_Temp(LuaInterface.LuaTable table) {
        return Table2Array(table);
    }

    static object[] Table2Array(LuaInterface.LuaTable table) {
        return table.ToArray();
    }

    /// <summary>
    /// The Try readers leave the ref value untouched on failure, so these wrappers return the
    /// supplied default when the object cannot be read.
    /// </summary>
    public static Color OtoColor(object o, Color defaultColor = default(Color)) {
        TryReadColor(o, ref defaultColor);
        return defaultColor;
    }

    public static Vector3 OToVector3(object o, Vector3 defaultVector = default(Vector3)) {
        TryReadVector3(o, ref defaultVector);
        return defaultVector;
    }

    public static Vector2 OToVector2(object o, Vector2 defaultVector = default(Vector2)) {
        TryReadVector2(o, ref defaultVector);
        return defaultVector;
    }

    /// <summary>
    /// Accepts a Vector2, a positional table {x, y}, {x=, y=} or {u=, v=}, tried in that order, and
    /// both components must be numbers in the same form. On failure variable is left unchanged and
    /// false is returned. The given table is disposed before returning either way.
    /// </summary>
    public static bool TryReadVector2(object o, ref Vector2 variable) {
        // allow for Vector2 passthrough
        if(o is Vector2) {
            variable = (Vector2)o;
            return true;
        }

        var table = o as LuaInterface.LuaTable;
        if(table == null) { return false; }


        // fast path
        // BEWARE: LuaInterface.LuaTable raw get uses index starting at 1 while the regular indexers use 0
        var x = table.RawGetValue(1);
        var y = table.RawGetValue(2);

        if(x.Type != LuaType.Number || y.Type != LuaType.Number) { // check if we got numbers

            // nope, so do it the slow string way
            x = table.GetValue("x");
            y = table.GetValue("y");
            if(x.Type != LuaType.Number || y.Type != LuaType.Number) { // check if we got numbers

                // check uv alternate
                x = table.GetValue("u");
                y = table.GetValue("v");
                if(x.Type != LuaType.Number || y.Type != LuaType.Number) { // check if we got numbers
                    table.Dispose(); // clean up our table (is this necessary?)
                    return false;
                }
            }
        }
        table.Dispose(); // clean up our table (is this necessary?)

        // try to set all values
        variable = new Vector2((float)x, (float)y);

        // done
        return true;
    }

    /// <summary>
    /// Like TryReadVector2, but z is optional: a missing or non-numeric z keeps the variable's
    /// previous z, so {1, 2} read into (0, 0, 5) gives (1, 2, 5). x and y are required.
    /// </summary>
    public static bool TryReadVector3(object o, ref Vector3 variable) {
        // allow for Vector3 passthrough
        if(o is Vector3) {
            variable = (Vector3)o;
            return true;
        }

        var table = o as LuaInterface.LuaTable;
        if(table == null) { return false; }


        // fast path
        // BEWARE: LuaInterface.LuaTable raw get uses index starting at 1 while the regular indexers use 0
        var x = table.RawGetValue(1);
        var y = table.RawGetValue(2);
        var z = table.RawGetValue(3);// may return "nil" if not set, but avoids error

        if(x.Type != LuaType.Number || y.Type != LuaType.Number) { // check if we got numbers

            // nope, so do it the slow string way
            x = table.GetValue("x");
            y = table.GetValue("y");
            z = table.GetValue("z");// may return "nil" if not set, but avoids error
            if(x.Type != LuaType.Number || y.Type != LuaType.Number) { // check if we got numbers
                table.Dispose(); // clean up our table (is this necessary?)
                return false;
            }
        }
        table.Dispose(); // clean up our table (is this necessary?)

        // try to set all values
        variable.x = (float)x;
        variable.y = (float)y;
        if(z.Type == LuaType.Number) {
            variable.z = (float)z;
        }

        // done
        return true;
    }

    /// <summary>
    /// Only x is required; y, z and w each keep the incoming value when absent, and a Vector3 fills
    /// x, y, z while keeping w. The named form is tried only when the first positional entry is not
    /// a number.
    /// </summary>
    public static bool TryReadVector4(object o, ref Vector4 variable) {
        // allow for Vector4 passthrough, as well as upgraded Vector3 passthrough
        if(o is Vector4) {
            variable = (Vector4)o;
            return true;
        } else if(o is Vector3) {
            var v3 = (Vector3)o;
            variable.x = v3.x;
            variable.y = v3.y;
            variable.z = v3.z;
            return true;
        }

        var table = o as LuaInterface.LuaTable;
        if(table == null) { return false; }

        // fast path
        // BEWARE: LuaInterface.LuaTable raw get uses index starting at 1 while the regular indexers use 0
        var x = table.RawGetValue(1);
        LuaValue y, z, w;
        if(x.Type == LuaType.Number) {
            y = table.RawGetValue(2);
            z = table.RawGetValue(3);// may return "nil" if not set, but avoids error
            w = table.RawGetValue(4);// may return "nil" if not set, but avoids error
        } else {
            x = table.GetValue("x");
            if(x.Type != LuaType.Number) { // check if we got numbers
                table.Dispose(); // clean up our table (is this necessary?)
                return false;
            }
            y = table.GetValue("y");
            z = table.GetValue("z");
            w = table.GetValue("w");
        }
        table.Dispose(); // clean up our table (is this necessary?)

        // done

        variable.x = (float)x;
        if(y.Type == LuaType.Number) {
            variable.y = (float)y;
        }
        if(z.Type == LuaType.Number) {
            variable.z = (float)z;
        }
        if(w.Type == LuaType.Number) {
            variable.w = (float)w;
        }
        return true;
    }

    /// <summary>
    /// Accepts Color, Color32 (converted implicitly), {r, g, b[, a]} or {r=, g=, b=[, a=]}; r, g
    /// and b must be numbers, and alpha defaults to 1.
    /// </summary>
    public static bool TryReadColor(object o, ref Color variable) {
        // allow for Color and Color32 passthrough
        if(o is Color) {
            variable = (Color)o;
            return true;
        } else if(o is Color32) {
            variable = (Color32)o;
            return true;
        }

        var table = o as LuaInterface.LuaTable;
        if(table == null) { return false; }

        // fast path
        // BEWARE: LuaInterface.LuaTable raw get uses index starting at 1 while the regular indexers use 0
        var x = table.RawGetValue(1);
        var y = table.RawGetValue(2);
        var z = table.RawGetValue(3);
        var w = table.RawGetValue(4); // may not be set, so it won't error, it'll just be "nil"
        if(x.Type != LuaType.Number || y.Type != LuaType.Number || z.Type != LuaType.Number) {
            // nope, so do it the slow string way
            x = table.GetValue("r");
            y = table.GetValue("g");
            z = table.GetValue("b");
            w = table.GetValue("a");
            if(x.Type != LuaType.Number || y.Type != LuaType.Number || z.Type != LuaType.Number) {
                table.Dispose(); // clean up our table (is this necessary?)
                return false;
            }
        }
        table.Dispose(); // clean up our table (is this necessary?)

        // build a color out of the components
        Color c = new Color((float)x, (float)y, (float)z, w.OrDefault(1f));

        // correct the color to 0-1 scale if it's not
        if(c.r > 1f || c.g > 1f || c.b > 1f || c.a > 1f) {
            // If any component exceeds 1, the whole colour is treated as 0–255. For example, {255,
            // 128, 0} first becomes (1, 0.502, 0, 0.0039), and because no alpha was given the
            // alpha is reset to 1. A colour with every component at most 1 is kept as is.
            c /= 255f;

            // if alpha was not explicitly specified, fix for that case
            if(w.Type != LuaType.Number) {
                c.a = 1f;
            }
        }

        variable = c;
        return true;
    }

    /// <summary>
    /// Extension that reads the value under key as a Vector3, returning the default when it is
    /// absent or unreadable.
    /// </summary>
    public static Vector3 GetVector3(this LuaInterface.LuaTable table, string key, Vector3 defaultVector = default(Vector3)) {
        TryReadVector3(table[key], ref defaultVector);
        return defaultVector;
    }

    [Obsolete("use OtoVector3s", false)]
    public static Vector3[] TableToVector3s(object ot) {
        // Marked obsolete in favour of OtoVector3s. Each element is converted on its own, so
        // unreadable entries become the zero vector; a non-table input gives null.
        if(!(ot is LuaInterface.LuaTable)) return null;


        var valArr = Table2Array((LuaInterface.LuaTable)ot);

        Vector3[] varr = new Vector3[valArr.Length];

        for(int i = 0; i < valArr.Length; i++) {
            varr[i] = OToVector3(valArr[i]);
        }

        return varr;
    }

    /// <summary>
    /// A Vector3 array passes through unchanged. Otherwise the result is sized from the table
    /// length and filled by ForEachI, with the callback index moved down one so filling starts at
    /// zero.
    /// </summary>
    public static Vector3[] OtoVector3s(object o) {
        Vector3[] ret = o as Vector3[];
        if(ret != null) return ret;

        var table = o as LuaInterface.LuaTable;
        if(table == null) return null;

        ret = new Vector3[table.Length];
        table.ForEachI((i, value) => {
            ret[i - 1] = OToVector3(value);
        });
        return ret;
    }
    /// <summary>
    /// Generic form of OtoVector3s that applies the supplied converter to each element.
    /// </summary>
    public static T[] OtoArray<T>(object o, Func<object, T> converter) {
        T[] ret = o as T[];
        if(ret != null) return ret;

        var table = o as LuaInterface.LuaTable;
        if(table == null) return null;

        ret = new T[table.Length];
        table.ForEachI((i, value) => {
            ret[i - 1] = converter(value);
        });
        return ret;
    }

    /// <summary>
    /// A Vector2 array passes through unchanged. Otherwise each entry is converted with OToVector2,
    /// unreadable entries giving the zero vector, and the table is disposed afterwards.
    /// </summary>
    public static Vector2[] TableToVector2s(object o) {
        Vector2[] ret = o as Vector2[];
        if(ret != null) return ret;

        var table = o as LuaInterface.LuaTable;
        if(table == null) return null;

        ret = Array.ConvertAll(Table2Array(table), value => OToVector2(value));
        table.Dispose();
        return ret;
    }
    public static int[] TableToInts(object ot) {
        if(!(ot is LuaInterface.LuaTable)) return null;
        return TableToInts((LuaInterface.LuaTable)ot);
    }
    /// <summary>
    /// Non-numeric entries stay 0 in the result, and if no entry is numeric, including an empty
    /// table, null is returned. Numbers are truncated toward zero, so 2.9 becomes 2.
    /// </summary>
    public static int[] TableToInts(LuaInterface.LuaTable table) {
        var valArr = Table2Array(table);
        int[] iarr = new int[valArr.Length];
        int count = 0;

        for(int i = 0; i < valArr.Length; i++) {
            if(valArr[i] is double) {
                iarr[i] = (int)(double)valArr[i];
                count++;
            }
        }
        if(count < 1) return null;

        return iarr;
    }
    /// <summary>
    /// Same rule for booleans: non-bool entries stay false, and a table without any booleans gives
    /// null.
    /// </summary>
    public static bool[] TableToBools(LuaInterface.LuaTable table) {
        var valArr = Table2Array(table);
        bool[] iarr = new bool[valArr.Length];
        int count = 0;

        for(int i = 0; i < valArr.Length; i++) {
            if(valArr[i] is bool) {
                iarr[i] = (bool)valArr[i];
                count++;
            }
        }
        if(count < 1) return null;

        return iarr;
    }

    /// <summary>
    /// Same as TableToInts but keeps fractions by casting each double to float; a non-table input
    /// gives null.
    /// </summary>
    public static float[] TableToFloats(object ot) {
        if(!(ot is LuaInterface.LuaTable)) return null;

        var valArr = Table2Array((LuaInterface.LuaTable)ot);

        float[] flarr = new float[valArr.Length];
        int count = 0;
        for(int i = 0; i < valArr.Length; i++) {
            if(valArr[i] is double) {
                flarr[i] = (float)(double)valArr[i];
                count++;
            }
        }
        if(count < 1) return null;

        return flarr;
    }

    /// <summary>
    /// These nullable forms return null instead of a default, so callers can tell an absent or
    /// unreadable value from a zero one.
    /// </summary>
    public static Color? OasColor(object o) {
        var c = default(Color);
        if(TryReadColor(o, ref c)) return c;
        return null;
    }
    public static Vector3? OasVector3(object o) {
        var v = default(Vector3);
        if(TryReadVector3(o, ref v)) return v;
        return null;
    }

    public static Vector2? OasVector2(object o) {
        var v = default(Vector2);
        if(TryReadVector2(o, ref v)) return v;
        return null;
    }

    /// <summary>
    /// Entries that cannot be read as colours become white rather than clear.
    /// </summary>
    public static Color[] TableToColors(object ot) {
        if(!(ot is LuaInterface.LuaTable)) return null;


        object[] valArr = Table2Array((LuaInterface.LuaTable)ot);

        Color[] larr = new Color[valArr.Length];

        for(int i = 0; i < valArr.Length; i++) {
            larr[i] = OtoColor(valArr[i], Color.white);
        }

        return larr;
    }


    /// <summary>
    /// Creates a table {x, y, z} with double components through the target table's owner and stores
    /// it under key; the local handle is disposed once stored.
    /// </summary>
    public static void VectorToTable(LuaInterface.LuaTable table, string key, Vector3 v) {
        var v3 = table.Owner.NewTable(0, 3);
        v3.RawSetValue("x", (double)v.x);
        v3.RawSetValue("y", (double)v.y);
        v3.RawSetValue("z", (double)v.z);
        table.RawSet(key, v3);
        v3.Dispose();
    }

    /// <summary>
    /// Accepts a value already of type T or a name parsed by Enum.Parse, which throws for an
    /// unknown name. Null gives the default, and any other type throws when strict and gives the
    /// default otherwise.
    /// </summary>
    public static T OtoEnum<T>(object o, T @default = default(T), bool ignore_case = true, bool strict = true) where T : struct {
        if(o is T) return (T)o;

        var str = o as string;
        if(str != null) {
            return (T)Enum.Parse(typeof(T), str, ignore_case);
        }
        if(strict && o != null) throw new ArgumentException("Enum setting was of an unsupported type '" + o.GetType() + "'.");
        return @default;
    }
    /// <summary>
    /// Same rules as OtoEnum, but returns null where OtoEnum would return the default.
    /// </summary>
    public static T? OasEnum<T>(object o, bool ignore_case = true, bool strict = true) where T : struct {
        if(o is T) return (T)o;

        var str = o as string;
        if(str != null) {
            return (T)Enum.Parse(typeof(T), str, ignore_case);
        }
        if(strict && o != null) throw new ArgumentException("Enum setting was of an unsupported type '" + o.GetType() + "'.");
        return null;
    }
}

/*
 * Exposes commands that take Lua tables and act on this object and its hierarchy: they place or
 * reparent it, hide or blink its renderers, change its layer, swap its mesh and material for a
 * block or powerup look, change its highway ring offset, and recolour its shader. Renderer, mesh
 * filter, SetMaterialColor, highway attachment and renderer-array lookups are cached in fields on
 * first use, so later calls reuse them. ChangeTrafficBlockCloneType and ChangeShaderColors share
 * the cached renderer. Hide, Show and Blink share the cached renderer array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PrototypeCommands : MonoBehaviour
{
    public void SetTransform(LuaInterface.LuaTable table)
    {
        LuaX.ApplyTransform(table, transform);
    }

    /// <summary>
    /// Deactivates grandchildren only, not the direct children. A grandchild stays active when
    /// "exception" has at least two characters and appears case-insensitively in its name. For
    /// example, exception "lamp" keeps "StreetLamp_01" active. A one-character or missing exception
    /// hides every grandchild.
    /// </summary>
    public void HideChildren(LuaInterface.LuaTable table)
    {
        var exception = table.GetValue("exception").OrDefault(string.Empty);

        for (int i = 0; i < transform.childCount; ++i)
        {
            Transform t = transform.GetChild(i);

            if (t != null)
            {
                // The grandchild count is read once before the loop. Deactivating objects does not
                // change it.
                int numGrandchildren = t.childCount;
                for (int j = 0; j < numGrandchildren; ++j)
                {
                    GameObject go = t.GetChild(j).gameObject;

                    if (exception.Length < 2 || !go.name.ToLower().Contains(exception.ToLower()) )
                    {
                        go.SetActive(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The root always gets the layer, and so does each object below it that has a Renderer.
    /// Objects without a renderer keep their layer. The default layer is 13.
    /// </summary>
    public void SetRenderLayerRecursively(LuaInterface.LuaTable table)
    {
        int layer = table.GetValue("layer").OrDefault(13);

        gameObject.layer = layer;
        Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>();
        foreach (Renderer r in renderers)
        {
            r.gameObject.layer = layer;
        }
    }

    /// <summary>
    /// Moves this object's parent, not this object, under the target and resets its local position,
    /// rotation and scale. An unknown or missing parent name leaves the hierarchy unchanged.
    /// </summary>
    public void SetParent(LuaInterface.LuaTable table)
    {
        string parent = table.GetValue("parent").AsString;
        Transform parentTransform = null;

        if (parent != null)
        {
            if (parent == "builtin_vehicle")
            {
                parentTransform = SceneManager.instance.vehicle.GetComponentInChildren<Vehicle>().vehicle.transform;
            }
            else
            {
                var clone = LuaMods.instance.GetClone(parent);
                if (clone != null)
                {
                    parentTransform = clone.Value.pc.transform;
                }
            }
        }

        if (parentTransform != null)
        {
            this.transform.parent.parent = parentTransform;
            this.transform.parent.localPosition = Vector3.zero;
            this.transform.parent.localRotation = Quaternion.identity;
            this.transform.parent.localScale = Vector3.one;
        }
    }

    public TrafficManager trafficManager;
    private AttachToHighway att;
    private AttachToHighway_Custom att_Custom;
    private Renderer myRenderer;
    private MeshFilter myMeshFilter;
    private MeshReferencer myMeshReferencer;
    private TextureReferencer myTextureReferencer;
    private SetMaterialColor mySMC;

    /// <summary>
    /// Does nothing until trafficManager is assigned. Values below 100 select a block look; other
    /// values select a powerup by name, and the method returns without change on an empty name or
    /// an unknown powerup.
    /// </summary>
    public void ChangeTrafficBlockCloneType(LuaInterface.LuaTable table)
    {
        if (trafficManager == null) return;

        int blocktype = table.GetValue("blocktype").OrDefault(0);
        string powerupname = table.GetValue("powerupname").AsString;

        // Each lookup checks this object first and then its children. The result is cached, so the
        // search runs only while the field is still null.
        if (myRenderer == null)
        {
            myRenderer = gameObject.GetComponent<Renderer>();

            if (myRenderer == null)
            {
                myRenderer = gameObject.GetComponentInChildren<Renderer>();
            }
        }

        if (myMeshFilter == null)
        {
            myMeshFilter = gameObject.GetComponent<MeshFilter>();

            if (myMeshFilter == null)
            {
                myMeshFilter = gameObject.GetComponentInChildren<MeshFilter>();
            }
        }

        if (mySMC == null)
        {
            mySMC = gameObject.GetComponent<SetMaterialColor>();

            if (mySMC == null)
            {
                mySMC = gameObject.GetComponentInChildren<SetMaterialColor>();
            }
        }

        if (blocktype < 100)
        {
                //block prototype
                if (blocktype == CharacterManager.Instance.greyBlockType)
                {
                    myMeshFilter.mesh = trafficManager.meshSpike.mesh;
                    myRenderer.material = trafficManager.materialSpike;
                }
                else
                {
                    myMeshFilter.mesh = trafficManager.mesh.mesh;
                    myRenderer.material = trafficManager.material;
                }

                if (mySMC == null)
                {
                    mySMC = gameObject.AddComponent<SetMaterialColor>();
                }

                mySMC.colorMode = SetMaterialColor.ColorMode.blockColor;
                mySMC.blockType = blocktype;
                // This runs after the material assignment. Reading Renderer.material gives the
                // renderer's own instance of the newly set material, and that instance becomes the
                // colour target.
                mySMC.materialTarget = myRenderer.material;
        }
        else
        {
            if (string.IsNullOrEmpty(powerupname)) return;
            
            TrafficManager.Powerup? p = trafficManager.GetPowerup(powerupname);
            if (p == null) return;
            
            TrafficManager.Powerup powerup = p.Value;

                //powerup prototype
                myMeshFilter.mesh = powerup.mp.mesh;
                myRenderer.material = powerup.material;

                // Powerups without a colour id keep their material's own colours. Any
                // SetMaterialColor left from an earlier block call is not reset here.
                if (powerup.useColorid)
                {
                    if (mySMC == null)
                    {
                        mySMC = gameObject.AddComponent<SetMaterialColor>();
                    }

                    mySMC.colorMode = SetMaterialColor.ColorMode.blockColor;
                    mySMC.blockType = powerup.colorid;
                    mySMC.materialTarget = myRenderer.material;
                }
        }
    }

    /// <summary>
    /// Searches this object, then its parent, then the parent's children, first for AttachToHighway
    /// and then for AttachToHighway_Custom. Once either is found, it is cached and the search is
    /// not repeated. The standard component wins when both exist.
    /// </summary>
    public void ChangeTrackOffset(LuaInterface.LuaTable table)
    {
        if (att == null && att_Custom == null)
        {
            att = gameObject.GetComponent<AttachToHighway>();
            if (att == null)
            {
                Transform parentT = gameObject.transform.parent;
                if (parentT != null)
                {
                    att = parentT.gameObject.GetComponent<AttachToHighway>();
                    if (att == null)
                    {
                        att = parentT.gameObject.GetComponentInChildren<AttachToHighway>();
                    }
                }
            }
            if (att == null)
            {
                att_Custom = gameObject.GetComponent<AttachToHighway_Custom>();
                if (att_Custom == null)
                {
                    Transform parentT = gameObject.transform.parent;
                    if (parentT != null)
                    {
                        att_Custom = parentT.gameObject.GetComponent<AttachToHighway_Custom>();
                        if (att_Custom == null)
                        {
                            att_Custom = parentT.gameObject.GetComponentInChildren<AttachToHighway_Custom>();
                        }
                    }
                }
            }
        }

        if (att != null || att_Custom != null)
        {

            if (att != null)
            {
                // The current ringOffset is the default, so a table without "offset" leaves the
                // value unchanged.
                float offset = table.GetValue("offset").OrDefault(att.ringOffset);
                att.ringOffset = offset;
            }
            else
            {
                float offset = table.GetValue("offset").OrDefault(att_Custom.ringOffset);
                att_Custom.ringOffset = offset;
            }
        }
    }

    public void ChangeShaderColors(LuaInterface.LuaTable table)
    {
        if (myRenderer == null)
        {
            myRenderer = gameObject.GetComponent<Renderer>();

            if (myRenderer == null)
            {
                myRenderer = gameObject.GetComponentInChildren<Renderer>();
            }
        }

        if (myRenderer != null)
        {
            Material myMaterial = myRenderer.material;
            // The renderer's own material instance is passed, so only this renderer is recoloured.
            SceneManager.instance.SetShaderColors(table, null, myMaterial);

            if (myMeshReferencer == null)
            {
                myMeshReferencer = myRenderer.gameObject.GetComponent<MeshReferencer>();
            }

            //copy textures if we are on a SkinnnedMesh
            if (myMeshReferencer != null)
            {
                if (myTextureReferencer == null)
                {
                    // The TextureReferencer is created and initialised only once, from the source
                    // object's shared material. Later calls only point it at the current material
                    // instance.
                    myTextureReferencer = myRenderer.gameObject.AddComponent<TextureReferencer>();
                    myTextureReferencer.myMaterial = myMaterial;
                    myTextureReferencer.sourceMaterial = myMeshReferencer.sourceGo.GetComponent<Renderer>().sharedMaterial;

                    myTextureReferencer.Init();
                }
                else
                {
                    myTextureReferencer.myMaterial = myMaterial;
                }
            }
        }
    }

    /// <summary>
    /// Filled on the first call to Hide, Show or BlinkCO and never refreshed, so renderers added
    /// afterwards are not affected.
    /// </summary>
    private Renderer[] rends;

    public void Hide()
    {
        if (rends == null)
        {
            rends = gameObject.GetComponentsInChildren<Renderer>();
        }

        for (int i = 0; i < rends.Length; ++i)
        {
            rends[i].enabled = false;
        }

        // The message reaches this object and all its descendants. With DontRequireReceiver,
        // objects without a handler raise no error.
        gameObject.BroadcastMessage("OnHideCommandSent", SendMessageOptions.DontRequireReceiver);
    }

    public void Show()
    {
        if (rends == null)
        {
            rends = gameObject.GetComponentsInChildren<Renderer>();
        }

        for (int i = 0; i < rends.Length; ++i)
        {
            rends[i].enabled = true;
        }

        gameObject.BroadcastMessage("OnShowCommandSent", SendMessageOptions.DontRequireReceiver);
    }

    public void Blink(LuaInterface.LuaTable table)
    {
        int numBlinks = table.GetValue("numBlinks").OrDefault(5);
        float duration = table.GetValue("duration").OrDefault(2f);
        // The values are read before the table is disposed, so the coroutine does not depend on
        // the table.
        StartCoroutine(BlinkCO(numBlinks, duration));
        table.Dispose();
    }

    IEnumerator BlinkCO(int numBlinks, float duration)
    {
        // Each blink is two toggles. With the defaults of 5 blinks over 2 seconds, that is 10
        // toggles 0.2 seconds apart. An even toggle count returns each renderer to the state it
        // started in, and zero blinks skips the loop.
        int numFlickers = numBlinks * 2;
        float flickerSpan = duration / numFlickers;

        if (rends == null)
        {
            rends = gameObject.GetComponentsInChildren<Renderer>();
        }

        for (int i = 0; i < numFlickers; ++i)
        {
            for (int j = 0; j < rends.Length; ++j)
            {
                // Each renderer's current state is flipped, so renderers that start hidden blink
                // opposite to the visible ones.
                rends[j].enabled = !rends[j].enabled;
            }
            yield return new WaitForSeconds(flickerSpan);
        }
    }
}

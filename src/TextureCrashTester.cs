/*
 * Synchronously reads OBJ meshes and PNG textures from a skin folder beside the application's data
 * folder and keeps every result in two lists, so none of them are freed. A single missing file
 * makes File.ReadAllText or ReadAllBytes throw, which stops the loading partway.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class TextureCrashTester : MonoBehaviour
{
    /// <summary>
    /// The lists hold references to every loaded texture and converted object array, so they stay
    /// in memory for the life of this component.
    /// </summary>
    private List<Texture2D> texs;

    private List<GameObject[]> meshes;

    private void LoadABunchOfTextures()
    {
        // Logged as an error so it stands out in the log whenever this test load runs.
        Debug.LogError("WARNING: loading test textures to try and crash the game");
        // The Parent of Application.dataPath is the folder that contains the data folder, so the
        // skin path is built relative to that folder.
        string fullName = new DirectoryInfo(Application.dataPath).Parent.FullName;
        string path = fullName + "/skins/Stage Dive";
        texs = new List<Texture2D>();
        meshes = new List<GameObject[]>();
        // Creates the shared ObjReader only when none exists, because every conversion below goes
        // through ObjReader.instance.
        if (ObjReader.instance == null)
        {
            ObjReader.instance = new ObjReader();
        }
        // Each OBJ file is read fully as text and converted by ObjReader into an array of
        // GameObjects; the numbered frames are loaded one after another.
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/jumpCrowd.0000.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/jumpCrowd.0001.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/jumpCrowd.0002.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/jumpCrowd.0003.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/jumpCrowd.0004.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/jumpCrowd.0005.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/jumpCrowd.0006.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/jumpCrowd.0007.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/jumpCrowd.0008.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/jumpCrowd.0009.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/jumpCrowd.0010.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/jumpCrowd.0011.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/jumpCrowd.0012.obj")));
        texs.Add(SyncLoadTexture(path + "/jumpCrowd_color.png"));
        texs.Add(SyncLoadTexture(path + "/jumpCrowd_emissive.png"));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/nearground_objects.obj")));
        texs.Add(SyncLoadTexture(path + "/nearGround_color.png"));
        // Passing false keeps the metalness and gloss maps readable and makes them use RGBA32
        // instead of DXT1.
        texs.Add(SyncLoadTexture(path + "/nearGround_metalness.png", false));
        texs.Add(SyncLoadTexture(path + "/nearGround_gloss.png", false));
        texs.Add(SyncLoadTexture(path + "/velvet_rope_color.png"));
        texs.Add(SyncLoadTexture(path + "/velvet_rope_nmap.png"));
        texs.Add(SyncLoadTexture(path + "/velvet_rope_metalness.png", false));
        texs.Add(SyncLoadTexture(path + "/velvet_rope_gloss.png", false));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/velvet_rope.obj")));
        texs.Add(SyncLoadTexture(path + "/baygakoid_color.png"));
        texs.Add(SyncLoadTexture(path + "/baygakoid_nmap.png"));
        texs.Add(SyncLoadTexture(path + "/baygakoid_metalness.png", false));
        texs.Add(SyncLoadTexture(path + "/baygakoid_gloss.png", false));
        texs.Add(SyncLoadTexture(path + "/baygakoid_emissive.png"));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/baygakoid.obj")));
        texs.Add(SyncLoadTexture(path + "/playerPlatform_UV_color.png"));
        texs.Add(SyncLoadTexture(path + "/playerPlatform_UV_metalness.png", false));
        texs.Add(SyncLoadTexture(path + "/playerPlatform_UV_gloss.png", false));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/playerPlatform_front_floor.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/playerPlatform_front_floor_nubs.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/playerPlatform_front_railing.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/playerPlatform_back_railing.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/playerPlatform_back_floor.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/woofer.0001.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/woofer.0002.obj")));
        texs.Add(SyncLoadTexture(path + "/woofer_color.png"));
        texs.Add(SyncLoadTexture(path + "/woofer_metalness.png", false));
        texs.Add(SyncLoadTexture(path + "/woofer_gloss.png", false));
        texs.Add(SyncLoadTexture(path + "/woofer_emissive.png"));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/flag.0001.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/flag.0002.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/flag.0003.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/flag.0004.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/flag.0005.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/flag.0006.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/flag.0007.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/flag.0008.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/flag.0009.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/flag.0010.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/flag.0011.obj")));
        meshes.Add(ObjReader.instance.ConvertString(File.ReadAllText(path + "/flag.0012.obj")));
        texs.Add(SyncLoadTexture(path + "/flag_color.png"));
        texs.Add(SyncLoadTexture(path + "/flag_color.png"));
        texs.Add(SyncLoadTexture(path + "/skyball.png"));
        texs.Add(SyncLoadTexture(path + "/skyball.png"));
    }

    /// <summary>
    /// A null or empty path returns null without reading anything. Otherwise a 16x16 mipmapped
    /// texture is created, using DXT1 when makeUnreadable is true and RGBA32 when it is false.
    /// LoadImage then fills it from the file bytes and is passed makeUnreadable as its
    /// markNonReadable argument.
    /// </summary>
    public Texture2D SyncLoadTexture(string texpath, bool makeUnreadable = true)
    {
        Texture2D result = null;
        if (!string.IsNullOrEmpty(texpath))
        {
            Debug.Log("loading tex:" + texpath);
            result = new Texture2D(16, 16, makeUnreadable ? TextureFormat.DXT1 : TextureFormat.RGBA32, true);
            result.LoadImage(File.ReadAllBytes(texpath), makeUnreadable);
        }
        return result;
    }
}

/*
 * Turns Lua skin tables into Unity scene content and settings: game objects, meshes, materials,
 * textures, lights, rails, sky, post effects, blocks, water, fog and camera options. Each public
 * method reads keys from a LuaTable with defaults and then either writes the result into fields of
 * other singletons or announces it through Messenger broadcasts. Building goes through a few
 * shared helpers: BuildGameObject, AssembleMaterial, ReadMesh and AssembleCubemap. Start must run
 * before any script call, because it creates the prototype dictionary and finds the PostEffects
 * components. Owned meshes, materials and lights are collected in dictionaries and lists and
 * destroyed when "EndCleanup" is broadcast. Killswitch objects, together with UniqueName and
 * CreationNeeded, let a script be run again without rebuilding objects whose parameters have not
 * changed.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using MovementEffects;
using LuaInterface;
using System.Linq;
using static LuaInterface.LuaAPI;
using UnityEngine.Rendering;

	/// <summary>
	/// Scene-level singleton. Other code reaches it through the static instance property, which
	/// finds the component in the scene the first time it is asked for.
	/// </summary>
	public class SceneManager : MonoBehaviour {
		
		/// <summary>
		/// Pairs a loader mesh pointer with a flag that says whether ManagedMeshesEndCleanup should
		/// destroy the mesh at end of level, or leave it to whoever owns it.
		/// </summary>
		private class MaybeManagedMeshPointer
		{
			public Loader.MeshPointer mp;
			public bool shouldManageMeshLifetimeInSceneManager;
			
			public MaybeManagedMeshPointer(Loader.MeshPointer meshPointer, bool bSceneManagerManaged)
			{
				mp = meshPointer;
				shouldManageMeshLifetimeInSceneManager = bSceneManagerManaged;
			}
		}
		
		/// <summary>
		/// Options for LoadMesh, GetMesh and ReadMesh. It is passed by value, so ReadMesh can
		/// change its own copy, for example when a table supplies meshGo, without affecting the
		/// caller. The default value has recalculateNormals and rejectWww both false.
		/// </summary>
		private struct MeshSettings
		{
			public bool recalculateNormals;
			public bool computeTangents;
			public bool useSubmeshesWhenCombining;
			public bool rejectWww;
			public GameObject go;
			public string completionMessage;
			
			/// <summary>
			/// Inverse view of recalculateNormals, so setting either one sets the other. GetMesh
			/// passes this form to SyncLoadMesh, while LoadMesh passes recalculateNormals.
			/// </summary>
			public bool useSuppliedNormals
			{
				get { return !recalculateNormals; }
				set { recalculateNormals = !value; }
			}
			
			/// <summary>
			/// Inverse view of rejectWww, so a default MeshSettings accepts web paths. It is passed
			/// as the second argument of absoluteAssetPath.
			/// </summary>
			public bool acceptWww
			{
				get { return !rejectWww; }
				set { rejectWww = !value; }
			}
			
			/// <summary>
			/// Always reads as null and ignores writes. LoadMesh's `?? defaultHotloadHolder`
			/// therefore always uses the scene's default holder.
			/// </summary>
			public GameObject hotloadHolder
			{
				get { return null; }
				set { }
			}
			
			/// <summary>
			/// A struct constructor must assign every field, so the struct is zeroed first and then
			/// only the target object and completion message are set.
			/// </summary>
			public MeshSettings(GameObject go, string completionMessage = null)
			{
				this = default(MeshSettings);
				this.go = go;
				this.completionMessage = completionMessage;
			}
			
			/// <summary>
			/// In load mode the mesh has to go into a GameObject, so one is required. In get mode
			/// there is no object to notify, so a completion message is rejected. Both cases throw
			/// ArgumentException with the given parameter name.
			/// </summary>
			public void EnforceArg(bool load, string paramName = "s")
			{
				if (load)
				{
					if (go == null)
					{
						throw new ArgumentException("Cant load mesh into null GameObject.", paramName);
					}
				}
				else if (completionMessage != null)
				{
					throw new ArgumentException("completionMessage can only be used when loading into a GameObject.", paramName);
				}
			}
		}
		
		/// <summary>
		/// Pair of vectors. AddForest stores per-tree offset ranges as v1 = min and v2 = max, with
		/// both equal for a fixed offset.
		/// </summary>
		public struct V3Pair
		{
			public Vector3 v1;
			public Vector3 v2;
		}
		
		/// <summary>
		/// Meshes produced by BuildMesh, keyed by the Unity Mesh. StoreBuiltMesh adds entries,
		/// RetrieveBuiltMesh lets ReadMesh reuse an existing pointer for the same mesh, and
		/// ManagedMeshesEndCleanup empties the dictionary.
		/// </summary>
		private Dictionary<Mesh, MaybeManagedMeshPointer> managedMeshes = new Dictionary<Mesh, MaybeManagedMeshPointer>();
	
		/// <summary>
		/// Stores nothing when the pointer or its mesh is null. Dictionary.Add throws on a
		/// duplicate key; that exception is turned into a logged error, so the first entry for a
		/// mesh is kept.
		/// </summary>
		private void StoreBuiltMesh(Loader.MeshPointer mp, bool manageMeshLifetimeInSceneManager)
		{
			Mesh mesh;
			
			if(mp == null || (mesh = mp.mesh) == null)
			{
				Debug.LogError("Tried to store a null mesh pointer!", this);
				return;
			}
			
			var mmppp = new MaybeManagedMeshPointer(mp, manageMeshLifetimeInSceneManager);
			
			try
			{
				this.managedMeshes.Add(mesh, mmppp);
			}
			catch(ArgumentException)
			{
				Debug.LogError("Tried to store built mesh that was already stored. Name:" + mesh.name, mesh);
			}
		}
		
		/// <summary>
		/// Returns the stored pointer for a mesh, or null when BuildMesh never stored it.
		/// </summary>
		private Loader.MeshPointer RetrieveBuiltMesh(Mesh mesh)
		{
			MaybeManagedMeshPointer mmponj;
			if(this.managedMeshes.TryGetValue(mesh, out mmponj))
			{
				return mmponj.mp;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Destroys only meshes flagged as SceneManager-owned; the rest are left to their other
		/// owners. The dictionary is cleared in every case, so no pointer survives into the next
		/// level.
		/// </summary>
		private void ManagedMeshesEndCleanup()
		{
			foreach(var mmponj in this.managedMeshes.Values)
			{
				if(mmponj.shouldManageMeshLifetimeInSceneManager)
				{
					Destroy(mmponj.mp.mesh);
				}
			}
			
			this.managedMeshes.Clear();
		}
		
		/// <summary>
		/// Same lazy lookup as the instance property, but it reports absence as false without
		/// logging a warning.
		/// </summary>
		static public bool Exists()
		{
			// Try to find the instance in case we are called from a static context
			// and instance = null was not called yet
			if(s_Instance == null)
			{
				s_Instance = FindObjectOfType<SceneManager>();
			}

			return s_Instance != null;
		}
	
		/// <summary>
		/// Cached singleton. It is filled lazily by FindObjectOfType from instance or Exists, and
		/// stays null until one of them is called.
		/// </summary>
		private static SceneManager s_Instance = null;
		
		/// <summary>
		/// Looks the component up again whenever the cache is null, so a destroyed and recreated
		/// SceneManager is found again. The warning appears only in the editor.
		/// </summary>
		public static SceneManager instance
		{
			get
			{
				// Check if instance is null
				if (s_Instance == null)
				{
					// Try to idenify an instance in memory that we may have missed
					s_Instance = FindObjectOfType<SceneManager>();

					if (s_Instance == null && Application.isEditor)
					{
						Debug.LogWarning( "Could not locate a SceneManager object. You should have exactly one SceneManager in the scene." );
					}
				}
				return s_Instance;
			}
		}
		
		/// <summary>
		/// Procedural sky component. SetSkybox writes time, location, wind and cloud fields to it
		/// and switches its parent object on or off as a whole rig.
		/// </summary>
		public SilverLining			silverLining;
		public GameObject			skyWires;
		public GameObject			puller_left;		// initiates unwinding of highway from left ski rail
		public GameObject			puller_right;		// initiates unwinding of highway from right ski rail
		public TrafficManager		trafficManager;
		public ArmMover				armMover;			// controls ski animations
		public LegMover				legMover;			// controls ski animations
		public SurferCharacter		surferCharacter;	//controls surfer mode behavior.
		public Chainspans			chainspans;
		public BoardSkiManager		boardSkiManager;
		public WaterSurfaceCubes	waterSurfaceCubes;
		public GameObject			towRopes;
		public Crease				creaseImageEffect;
		
		public PuzzleRenderer		puzzleRenderer;
		
		/// <summary>
		/// Holder object passed to asynchronous texture and mesh loads as their hotload target.
		/// </summary>
		public GameObject			defaultHotloadHolder;
		/// <summary>
		/// Prefabs registered as prototypes by Start under their own object names.
		/// </summary>
		public GameObject[]			defaultPrefabs;
		/// <summary>
		/// GameObject that collects the SetMaterialColor and ToggleShaderWithJumps components added
		/// for animated colors.
		/// </summary>
		public GameObject 			setMaterialColorHolder;
		/// <summary>
		/// CreateLight copies this light's culling mask onto every light it creates.
		/// </summary>
		public Light				defaultLight;
		public GameObject 			skySphere;
		public GameObject			towBoats;
		public GameObject 			vehicle;
		/// <summary>
		/// Quad used as a camera-attached sky screen. SetSkybox sets its layer, material and, when
		/// the main camera is the sky camera, its parent and placement.
		/// </summary>
		public GameObject 			skyScreen;
		public SkyscreenSetter 		skyscreenSetter;
		public Camera				closeCam;
		public Reflector			vehicleReflector;
		public SetAmbientLight		setAmbientLight;

		/// <summary>
		/// Reset to false in Start and set by SetSkybox. They record which sky path was taken
		/// during the current game.
		/// </summary>
		public static bool didCallSetSkyThisGame;
		public static bool didSetSkysphereWithColor;
		public static bool didSetSkysphereWithoutColor;
		public static bool didSetSilverLining;

		public Camera				closeCamBlitter;
		public Camera				theMainCamera;

		/// <summary>
		/// Prototype objects by name. Filled by Start and by CreateObject when a name is given;
		/// read by BuildGameObject (prefabName), RepeatObject and CreateRepeatedMeshRail.
		/// </summary>
		public Dictionary<string,PROTOTYPE> prototypes;
		
		/// <summary>
		/// Lights made by CreateLight. The number CreateLight returns to Lua is a position in this
		/// list, and UpdateLight uses that position to find the light again.
		/// </summary>
		public List<Light> builtLights;
		/// <summary>
		/// Static switches that SetSkybox overwrites from a procedural sky table's
		/// useProceduralSunLight and useProceduralAmbientLight entries.
		/// </summary>
		public static bool useAutoSunLight = true;
		public static bool useAutoAmbientLight = true;
		
		/// <summary>
		/// One PostEffects component per camera layer. Start disables all of them, and
		/// AddPostEffect picks one by the table's "depth" key.
		/// </summary>
		private PostEffects backgroundEffects;
		private PostEffects foreground_ExceptClose_Effects;
		private PostEffects foregroundEffects;
		private PostEffects foregroundOnlyEffects;

		/// <summary>
		/// Counter used by UniqueName for generated names. ResetForNextScriptRun sets it back to
		/// zero.
		/// </summary>
		private int	defaultNameIndex = 0;		
		/// <summary>
		/// Time of the last Profile call. It starts at zero, so the first call reports seconds
		/// since startup.
		/// </summary>
		private float prevCheckin;
		
		public GameObject 			yardsticks;
		
		/// <summary>
		/// Names UniqueName has handed out during the current script run. Only the keys matter;
		/// every value is true.
		/// </summary>
		private Dictionary<string, bool> namesUsedThisRun = new Dictionary<string, bool>();

		/// <summary>
		/// A prototype object together with the first MeshRenderer and MeshFilter found on it or
		/// its children. Either component can be null.
		/// </summary>
		public struct PROTOTYPE
		{
			public GameObject go;
			public MeshRenderer mr;
			public MeshFilter mf;
		}

		/// <summary>
		/// Killswitches by global name. Created on first registration, a repeated name replaces the
		/// earlier entry, and the whole registry is dropped on end cleanup.
		/// </summary>
		private Dictionary<string, Killswitch> killswitchRegistry;
		
		public GameObject[]			ropeAnchors;

		public GameObject				shieldStadiumDefaultGraphicsParent;
		
		public Camera				vrSpectatorCam;
		public GameObject			reflectionProbes;

		/// <summary>
		/// Maps the mesh produced by a MorpherMulti to that component, so UpdateMeshMorphWeights
		/// can find it from the Mesh that Lua holds. Created lazily by BuildMesh.
		/// </summary>
		private Dictionary<Mesh, MorpherMulti> morpherMultisIndexedByBuiltMeshIndices;
		private string trafficShader;
		private string ringTextureName;
		/// <summary>
		/// Feature table for CheckFeature, built on first use.
		/// </summary>
		private Dictionary<string, LuaValue> _features;

		/// <summary>
		/// Subscribes to the level-end broadcast for as long as the component is enabled; OnDisable
		/// removes the listener.
		/// </summary>
		void OnEnable()
		{
			Messenger.AddListener("EndCleanup", OnEndCleanup);
		}
		
		void OnDisable()
		{
			Messenger.RemoveListener("EndCleanup", OnEndCleanup);
		}
		
		/// <summary>
		/// Releases what this class created during the level: managed meshes, the Light components
		/// in builtLights and every material from BuildMaterial. The lists are set to null rather
		/// than cleared, so StoreLight and StoreBuiltMaterial recreate them on next use.
		/// </summary>
		void OnEndCleanup()
		{
			// Unity will eventually destroy all meshes as it loads the next level, whether or not they are in these collections. 
			// But if we clean it up immediately here, we can avoid causing an un-needed garbage collection later.
			ManagedMeshesEndCleanup();
			
			if(this.builtLights != null)
			{
				for(int i = 0; i < this.builtLights.Count; i++)
				{
					if(this.builtLights[i] != null)
					{
						// Destroys the Light component only; the GameObject made by CreateLight
						// stays, since the Light is what was stored.
						Destroy(this.builtLights[i]);
					}
				}
				
				this.builtLights = null;
			}
			
			if(this.builtMaterials != null)
			{
				for(int i = 0; i < this.builtMaterials.Count; i++)
				{
					if(this.builtMaterials[i] != null)
					{
						Destroy(this.builtMaterials[i]);
					}
				}
				
				this.builtMaterials = null;
			}
			
			// RegisterKillswitch recreates the registry the next time it is needed.
			this.killswitchRegistry = null;
		}

		/// <summary>
		/// Creates the registry on first use. Registering the same global name again replaces the
		/// earlier killswitch.
		/// </summary>
		public void RegisterKillswitch(Killswitch ks, string globalName)
		{
			if(this.killswitchRegistry == null)
			{
				this.killswitchRegistry = new Dictionary<string, Killswitch>();
			}
			
			this.killswitchRegistry[globalName] = ks;
		}
		
		/// <summary>
		/// The order matters. The prototypes dictionary must exist before defaultPrefabs are
		/// stored. The close-camera and blitter PostEffects are read without null checks, so both
		/// cameras must carry the component, while the background and except-close ones may be
		/// absent.
		/// </summary>
		void Start()		{
			// Static flag that SetScene can turn on, so it is reset at the start of each game.
			WaterSurfaceCubes.waterTint_Highway = false;

			prototypes = new Dictionary<string, PROTOTYPE>();
			// Runs for the life of the component and empties the death row once a second.
			StartCoroutine(KillDeathRow());

            if (skyscreenSetter != null)
            {
				backgroundEffects = skyscreenSetter.gameObject.GetComponent<PostEffects>();
			}
			foregroundEffects = closeCam.gameObject.GetComponent<PostEffects>();
			foregroundOnlyEffects = closeCamBlitter.gameObject.GetComponent<PostEffects>();
			foreground_ExceptClose_Effects = theMainCamera.gameObject.GetComponent<PostEffects>();

			if( backgroundEffects != null)
			{
				backgroundEffects.enabled = false;
				
			}
			foregroundEffects.enabled = false;
			foregroundOnlyEffects.enabled = false;
			
			if(foreground_ExceptClose_Effects != null)
				foreground_ExceptClose_Effects.enabled = false;
			
			// Each default prefab is registered under its own GameObject name. A later
			// StorePrototype call with the same name replaces it.
			for (int i = 0; i < this.defaultPrefabs.Length; i++)
			{
				this.StorePrototype(this.defaultPrefabs[i], this.defaultPrefabs[i].name);
			}

			// Hidden until SetSkybox picks a panorama sky, which turns it back on.
			if(skySphere != null)
				skySphere.SetActive(false);

			// Sky bookkeeping starts fresh each game; SetSkybox sets these again.
			didCallSetSkyThisGame = false;
			didSetSkysphereWithColor = false;
			didSetSkysphereWithoutColor = false;
			didSetSilverLining = false;
		}


		/// <summary>
		/// Prefers components on the root object and falls back to the first one in the children,
		/// so a prefab whose mesh sits on a child still works. Storing under an existing name
		/// replaces that prototype.
		/// </summary>
		public void StorePrototype(GameObject go, string name)
		{
			PROTOTYPE prt = new PROTOTYPE();
			prt.go = go;
			prt.mr = prt.go.GetComponent<MeshRenderer>();
			
			if(prt.mr == null)
			{
				prt.mr = prt.go.GetComponentInChildren<MeshRenderer>();
			}
			
			prt.mf = prt.go.GetComponent<MeshFilter>();
			
			if(prt.mf == null)
			{
				prt.mf = prt.go.GetComponentInChildren<MeshFilter> ();
			}
			
			prototypes[name] = prt;
		}

		/// <summary>
		/// Clearing the used names lets the next run hand out the same global names again. That is
		/// what allows CreationNeeded to find the previous run's Killswitch under that name and
		/// skip rebuilding.
		/// </summary>
		public void ResetForNextScriptRun()
		{
			defaultNameIndex = 0;
			this.namesUsedThisRun.Clear();
		}
		
		/// <summary>
		/// Returns the requested name the first time it is seen. When the name is empty or already
		/// used in this run, it returns a fixed prefix followed by the type and a counter. For
		/// example, a second "pine" asked for with type "forest" and counter 0 gets the prefix plus
		/// "forest0", and the counter moves to 1.
		/// </summary>
		string UniqueName(string desiredName, string type)
		{
			string ret = desiredName;
			
			if (string.IsNullOrEmpty(desiredName) || this.namesUsedThisRun.ContainsKey(desiredName))
			{
				ret = "_defaultEmanLabolg" + type +  defaultNameIndex++;
			}
			
			// Every returned name is recorded. Because Add is used, the result must not already be
			// in the set.
			this.namesUsedThisRun.Add(ret,true);
			
			return ret;
		}

        /// <summary>
        /// Loops without end and calls KillAll once per second.
        /// </summary>
        IEnumerator KillDeathRow()
        {
            while (true)
            {
                DeathRow.Instance.KillAll();
                yield return new WaitForSeconds(1);                
            }
        }
	
		/// <summary>
		/// Lua-facing wrapper. Unity's Destroy takes effect at the end of the current frame, not
		/// immediately.
		/// </summary>
		public void DestroyGameObject(GameObject go)
		{
			Destroy(go);
		}
		
		// SplitVertices() duplicates any mesh vertices for which more than one mesh index points to.
		// This allows the normals, uvs, colors, etc. for that mesh index to be modified without affecting other mesh indices. 


		[LuaGlobal]
		public void SplitVertices(Mesh mesh, bool barycentricTangents = false)
		{
			// For every index slot i, copies vertex indices[i] into a new slot i and points the
			// index at i. A mesh with 4 vertices and 6 indices (two triangles) ends with 6
			// vertices and indices 0..5. Only positions and UVs are copied; normals are recomputed
			// at the end, which gives per-face normals because no vertex is shared any more.
			Vector3[] verts = mesh.vertices;
			Vector2[] uvs = mesh.uv;
			Vector4[] tangents = null;
			int[] indices = mesh.triangles;
			if (barycentricTangents)
			{
				// One tangent per new vertex, which matches the new vertex count of
				// indices.Length.
				tangents = new Vector4[indices.Length];
			}
			
			Vector3[] newVerts = new Vector3[indices.Length];
			Vector2[] newUvs = new Vector2[indices.Length];
			
			// Cycles 0,1,2 so that the three corners of each triangle get tangents (1,0,0,1),
			// (0,1,0,1) and (0,0,1,1). A shader can then read these as barycentric coordinates
			// across the face.
			int nextBarycentricType = 0;

			for (int i = 0; i < indices.Length; i++)
			{
				newVerts[i] = verts[indices[i]];
				// UVs are copied only when the source mesh has them; otherwise newUvs stays all
				// zero and is still assigned below.
				if (uvs.Length > 0)
				{
					newUvs[i] = uvs[indices[i]];
				}
				indices[i] = i;
				
				if (barycentricTangents)
				{
					switch (nextBarycentricType)
					{
						case 0:
							tangents[i] = new Vector4(1, 0, 0, 1);
							break;
						case 1:
							tangents[i] = new Vector4(0, 1, 0, 1);
							break;
						case 2:
							tangents[i] = new Vector4(0, 0, 1, 1);
							break;
					}
					nextBarycentricType++;
					if (nextBarycentricType > 2) {
						nextBarycentricType = 0;
					}
				}
			}
			
			// Vertices are assigned before triangles, because Unity checks triangle indices
			// against the current vertex count when they are assigned.
			mesh.vertices = newVerts;
			mesh.uv = newUvs;
			mesh.triangles = indices;
			
			if (barycentricTangents)
			{
				mesh.tangents = tangents;
			}
			
			mesh.RecalculateNormals();
		}
		
		/// <summary>
		/// Lua node numbers start at 1 and the C# ring array starts at 0, so node 1 in Lua means
		/// ring 0 here.
		/// </summary>
		[LuaGlobal(Name = "ShapeMeshToTrack")]
		// stretches a mesh home at a node to the next node
		// the scripted rails use this to shape some objects to the shape of the rails
		// requires your mesh to be centered at the node
		// the mesh will stretch to the next node
		public void ShapeMeshToTrackLua(Mesh mesh, int shapetotrack_at)
		{
			ShapeMeshToTrack.ShapeMeshTT(mesh, shapetotrack_at - 1);  // -1 for lua to cs indexing
		}

		/// <summary>
		/// Unity reports seconds, so the value is multiplied by 1000. For example, 2.5 seconds
		/// becomes 2500.
		/// </summary>
		public double GetMillisecondsSinceStartup()
		{
			return Time.realtimeSinceStartup*1000.0f;
		}

		/// <summary>
		/// Logs the seconds since the previous Profile call and then moves the checkpoint forward,
		/// so calls in sequence time consecutive stretches.
		/// </summary>
		public void Profile(string name)
		{
			Debug.Log("Profile elapsed time for skin (" + name + "):" + (Time.realtimeSinceStartup - prevCheckin));
			prevCheckin = Time.realtimeSinceStartup;
		}
	
		/// <summary>
		/// Unity quality levels start at 0, so one is added and the result is capped. Level 0 gives
		/// 1, level 1 gives 2 and level 5 gives 3. GetQualityLevel4 below does the same with a cap
		/// of 4.
		/// </summary>
		public int GetQualityLevel()
		{
			return Mathf.Min(3,QualitySettings.GetQualityLevel()+1);
		}

		public int GetQualityLevel4()
		{
			return Mathf.Min(4,QualitySettings.GetQualityLevel()+1);
		}

		public double GetTrafficSpeedRatio()
		{
			return CharacterManager.Instance.trafficCompression;
		}


		public LuaTable GetAlbumArtPalette(LuaTable table)
		{
			// The placeholder string is passed through as given to ask the loader for the current
			// song's album art.
			Texture2D tex = Loader.instance.GetAlbumArtTextureForCurrentSong ("<ALBUMART>");
			
			// Defaults used when the table is absent or lacks "mincount" or "maxcount". TryGetAs
			// leaves a default unchanged when the key is missing.
			int minCount = 3;
			int maxCount = 5;

			if (table != null)
			{
				table.GetValue("mincount").TryGetAs(ref minCount);
				table.GetValue("maxcount").TryGetAs(ref maxCount);
			}

			Color32[] colors = null;
			
			// A texture with zero width is treated like a missing one.
			if (tex != null && tex.width > 0)
			{
				colors = ColorThief.GetPalette(tex, minCount, maxCount);
			}
			else
			{
				//make the default N colors the music tab is under loading image/nothing
				colors = new Color32[minCount];
				// Without art, minCount random opaque colors are produced; with the defaults that
				// is 3.
				for (int i = 0; i < colors.Length; i++)
				{
					colors[i] = new Color(UnityEngine.Random.Range(0,1.0f),UnityEngine.Random.Range(0,1.0f),UnityEngine.Random.Range(0,1.0f));
				}
			}

			// This is a static flag from ColorThief's most recent palette call. It is checked in
			// both branches, and it only ever turns the SkinManager flag on.
			if (ColorThief.lastGetPaletteHadToSettleForGreys)
			{
				SkinManager.albumArtTrackGotStuckWithGreyscale = true;
			}

			
			// Lua array of color tables {r,g,b,a} at keys 1..n. Alpha is always 1 whatever the
			// source color holds.
			LuaTable lt = LuaController.lua.NewTable(colors.Length, 0);
			
			for (int i = 0; i < colors.Length; i++)
			{
				Debug.Log("ALBUMART color" + i + ":" + colors[i]);

				LuaTable colorTable = LuaController.lua.NewTable(0, 4);

				Color color = colors[i];
				
				colorTable.RawSetValue("r", color.r);
				colorTable.RawSetValue("g", color.g);
				colorTable.RawSetValue("b", color.b);
				colorTable.RawSetValue("a", 1.0);
				
				lt.RawSet(i + 1, colorTable);
				
				// The C# handle to each color table is released once the table has been stored in
				// lt.
				colorTable.Dispose();
			}
			
			return lt;
		}
		
		public LuaTable GetSkinProperties()
		{
			// Copies SkinManager.skinProperties into a new Lua table. Values that are dictionaries
			// of LuaValues become sub-tables one level deep; anything else is stored as it is.
			var ret = LuaController.lua.NewTable(0, SkinManager.skinProperties.Count);
			
			foreach (var kvp in SkinManager.skinProperties)
			{
				Dictionary<LuaValue, LuaValue> dv = kvp.Value as Dictionary<LuaValue, LuaValue>;
				
				if (dv != null)
				{
					LuaTable sub = LuaController.lua.NewTable();
					
					foreach (var kvp2 in dv)
					{
						sub.RawSetValue(kvp2.Key, kvp2.Value);
					}
					
					ret.RawSet(kvp.Key, sub);
					sub.Dispose();
				}
				else
				{
					ret.RawSet(kvp.Key, kvp.Value);
				}
			}
			
			// An extra "colorcount" key is added after the properties, so a property with that
			// name is overwritten.
			ret.RawSetValue("colorcount", (double)SkinManager.colorCount);
			
			return ret;
		}

		public float GetIntensity()	//returns the intensity of the block
		{
			// Normalized intensity of the ring under the playhead.
			return Highway.Instance.rings[ SongSync.Playhead.iCurrentRing ].intensityNormalized;
		}

		public LuaTable GetSpectrum()
		{
			// Get* methods allocate a fresh table each call. Update* methods refill the table Lua
			// passes in, so a per-frame caller can reuse one table. The variants differ only in
			// which FFT is read: 16 bins, log-scaled 16 bins or 512 bins.
			return _GetSpectrum(null,Music.Instance.GetFFT16());
		}
		
		public LuaTable GetLogSpectrum()  
		{
			return _GetSpectrum(null,Music.Instance.GetFFT16_Log());
		}
		
		public LuaTable UpdateSpectrum(LuaTable table)
		{
			return _GetSpectrum(table,Music.Instance.GetFFT16());
		}
		
		public LuaTable UpdateSpectrum512(LuaTable table)
		{
			return _GetSpectrum(table,Music.Instance.GetFFT512());
		}
		
		/// <summary>
		/// Writes spectrum values at keys 1..n. A reused table is marked IsOrphaned and then
		/// overwritten. Keys past the spectrum length are not touched: a table last filled by
		/// UpdateSpectrum512 and then passed to UpdateSpectrum keeps its entries 17..512.
		/// </summary>
		private LuaTable _GetSpectrum(LuaTable lt, float[] spectrum)
		{
			if (lt == null)
			{
				lt = LuaController.lua.NewTable(spectrum.Length, 0);
			}
			else
			{
				lt.IsOrphaned = true;
			}
			
			for(int i = 0; i < spectrum.Length; i++)
			{
				lt.RawSetValue(i + 1, spectrum[i]);
			}
			
			return lt;
		}

		
		public LuaTable GetTrack()
		{
			// Builds the Lua view of the track from the highway's rings.
			return LuaMods.BuildHighwayLuaTable(LuaController.lua, Highway.Instance.rings,true);
		}


		public float GetSongDuration()
		{
			return Music.Instance.GetCurrentSong().DurationSeconds;
		}

		public float GetSongDensity()
		{
			// Traffic density and air rating are stored as doubles on Game and narrowed to float
			// here.
			return (float)Game.Instance.trafficDensity;
		}
		
		public float GetSongAirRating()
		{
			return (float)Game.Instance.airRating;
		}
		// returns true if player can jump. will return false when in a jumpzone or right near a highway node.
		public bool PlayerCanJump()
		{
			return CharacterManager.Instance.canJump;
		}
		
		/// <summary>
		/// Intentionally does nothing with the table it is given.
		/// </summary>
		public void Empty(LuaTable table)
		{
		}
		
		/// <summary>
		/// Each entry's key names the sound. A string value is resolved to an asset path and loaded
		/// asynchronously, with the key as the target name. An AudioClip is announced at once
		/// through the same "LoadedSound" message. Any other value is skipped.
		/// </summary>
		public void LoadSounds(LuaTable table)
		{
			table.ForEachS((key, value) =>
			{
				var path = value as string;
				
				if (!string.IsNullOrEmpty(path))
				{
					path = CodeEditor.absoluteAssetPath(path, true);
					Loader.instance.AsyncLoadSoundInto(path, null, key);
					return;
				}
				
				var clip = value as AudioClip;
				
				if (clip != null)
				{
					Messenger<AudioClip, string>.Broadcast("LoadedSound", clip, key);
				}
			});
		}
		
		/// <summary>
		/// Static switch read by CreateRail. It gates the "highwayscaledfollowmaxjumpheights" color
		/// mode.
		/// </summary>
		public static bool isLoadingFromModFolder = false;
		
		/// <summary>
		/// Camera options are applied on every call. Vehicles and surfer parts are built only when
		/// isFirstRun is set, so re-running a script changes the cameras without duplicating
		/// models.
		/// </summary>
		public void SetPlayer(LuaTable table)
		{
			if (table.ContainsKey("trackStartDelay"))
			{
				float trackStartDelay = System.Convert.ToSingle(table["trackStartDelay"]);
				
				// Delays below 0.1 seconds count as no skin delay. 0.05 clears it, while 2 sets a
				// 2-second delay.
				if (trackStartDelay < 0.1f)
				{
					SongSync.SkinPlayDelay = null;
				}
				else
				{
					SongSync.SkinPlayDelay = trackStartDelay;
				}
			}
			else
			{
				SongSync.SkinPlayDelay = null;
			}

			// Field of view defaults to 90 when the skin does not give one.
			SkinManager.fov = (float)table.GetValue("fov").OrDefault(90f);
			SkinManager.useOrthographicCameras = table.GetValue("cameraortho").OrDefault(false);
            CharacterManager.Instance.cameraIgnoreSlope = table.GetValue("cameraignoreslope").OrDefault(false);
            CharacterManager.Instance.cameraHeightTrackingRatio = (float)table.GetValue("cameraHeightTrackingRatio").OrDefault(1.0f);
            // cameramode is parsed case-insensitively into CAMTYPE, so "FIRST" and "first" match
            // the same member. A name that matches no member makes Enum.Parse throw.
            var camType = (string)table["cameramode"];
			
			if (camType != null)
			{
				SkinManager.camType = (SkinManager.CAMTYPE)Enum.Parse(typeof(SkinManager.CAMTYPE), camType, true);
			}
			
			// Only "high", in any letter case, turns on the extra dynamic camera. A missing or
			// different value leaves it off.
			SkinManager.useExtraDynamicCamera = false;
			var chk = (string)table["cameradynamics"];
			if (chk != null)
			{
				chk = chk.ToLower();
				if (chk == "high")
					SkinManager.useExtraDynamicCamera = true;
			}
			
			LuaTable firstCam = table["camfirst"] as LuaTable;
			if (firstCam != null)
			{
				SkinManager.firstPersonPos = LuaX.OToVector3(firstCam["pos"]);
				SkinManager.firstPersonRot = LuaX.OToVector3(firstCam["rot"]);
				// strafefactor keeps the current SkinManager value when the key is missing.
				SkinManager.firstStrafeFactor = (float)firstCam.GetValue("strafefactor").OrDefault(SkinManager.firstStrafeFactor);
				
				if (puzzleRenderer!=null)
				{
					firstCam.GetValue("puzzleoffset").TryGetAs(ref puzzleRenderer.ringOffsetFirst);
				}
			}
			
			LuaTable thirdCam = table["camthird"] as LuaTable;
			if (thirdCam != null)
			{
				SkinManager.ThirdPersonNearPos = LuaX.OToVector3(thirdCam["pos"]);
				SkinManager.ThirdPersonNearRot = LuaX.OToVector3(thirdCam["rot"]);
				SkinManager.thirdPersonNearStrafeFactor = (float)thirdCam.GetValue("strafefactor").OrDefault(SkinManager.thirdPersonNearStrafeFactor);

				// With no second position the far view copies the near view, so the transition
				// between them has nothing to blend.
				object pos2 = thirdCam["pos2"];
				if (pos2 != null)
				{
					SkinManager.ThirdPersonFarPos = LuaX.OToVector3(pos2);
					SkinManager.ThirdPersonFarRot = LuaX.OToVector3(thirdCam["rot2"]);
					SkinManager.thirdPersonFarStrafeFactor = (float)thirdCam.GetValue("strafefactorFar").OrDefault(SkinManager.thirdPersonFarStrafeFactor);
				}
				else
				{
					SkinManager.ThirdPersonFarPos = SkinManager.ThirdPersonNearPos;
					SkinManager.ThirdPersonFarRot = SkinManager.ThirdPersonNearRot;
					SkinManager.thirdPersonFarStrafeFactor = SkinManager.thirdPersonNearStrafeFactor;
				}
				
				// transitionspeed is optional and leaves smoothBiasSpeed unchanged when missing.
				thirdCam.GetValue("transitionspeed").TryGetAs(ref SkinManager.smoothBiasSpeed);
				
				if (puzzleRenderer!=null)
				{
					thirdCam.GetValue("puzzleoffset").TryGetAs(ref puzzleRenderer.ringOffsetClose);
					thirdCam.GetValue("puzzleoffset2").TryGetAs(ref puzzleRenderer.ringOffsetFar);
				}
			}
			
			// Cleared on every call. Only the surfer branch below, which needs a first run, sets
			// it back to true.
			SkinManager.showSurfer = false;
			
			if (!isFirstRun)
				return;
		
			// A missing vehicle table still broadcasts SetVehicle with null and default
			// parameters, so listeners reset to no custom vehicle.
			LuaTable luaGo = table["vehicle"] as LuaTable;
			
			if (luaGo != null)
			{
				LuaTable luaGoVehicle = luaGo;
				GameObject go = this.BuildGameObject(luaGoVehicle);
				
				SkinManager.showSurfer = false;
				
				if (luaGoVehicle.GetValue("reflect").OrDefault(false))
				{
					vehicleReflector.enabled = true;
				}
				
				// Per-key defaults for hovering, rooster, roll, pan and tilt behaviour, used when
				// the skin leaves a key out.
				Vehicle.VehicleParams vparams = new Vehicle.VehicleParams()
				{
					minHeight = (float)luaGoVehicle.GetValue("min_hover_height").OrDefault(0.0f),
					maxHeight = (float)luaGoVehicle.GetValue("max_hover_height").OrDefault(0.0f),
					useRooster = luaGoVehicle.GetValue("use_water_rooster").OrDefault(true),
					rollAngleScaler = (float)luaGoVehicle.GetValue("rollscaler").OrDefault(-1.0f),
					panAngleScaler = (float)luaGoVehicle.GetValue("panscaler").OrDefault(0.0f),
					smoothTilting = luaGoVehicle.GetValue("smooth_tilting").OrDefault(false),
					tiltingSpeed = (float)luaGoVehicle.GetValue("smooth_tilting_speed").OrDefault(10.0f),
					maxTiltingOffset = (float)luaGoVehicle.GetValue("smooth_tilting_max_offset").OrDefault(-20.0f),
					waterRoosterZOffset = (float)luaGoVehicle.GetValue("water_rooster_z_offset").OrDefault(-1.04f)
				};

				if(vparams.useRooster == false)
				{
					Messenger<bool>.Broadcast("HideRooster",true);
				}

				// Water rooster color falls back to a fixed blue when "roostercolor" is missing or
				// cannot be read.
				SkinManager.roosterColor = LuaX.OtoColor(luaGoVehicle["roostercolor"], new Color(0.133f, 0.22f, 0.486f, 1.0f));
				Messenger<Color>.Broadcast("SetRoosterColor", SkinManager.roosterColor, MessengerMode.DONT_REQUIRE_LISTENER);
				Messenger<float>.Broadcast("SetRoosterOffset", vparams.waterRoosterZOffset, MessengerMode.DONT_REQUIRE_LISTENER);
                Messenger<GameObject, Vehicle.VehicleParams>.Broadcast("SetVehicle", go, vparams);
			}
			else
			{
                Messenger<GameObject, Vehicle.VehicleParams>.Broadcast("SetVehicle", null, new Vehicle.VehicleParams());
			}
			
			luaGo = table["airvehicle"] as LuaTable;
			
			if (luaGo != null)
			{
				GameObject go = BuildGameObject(luaGo);
				
				Messenger<GameObject>.Broadcast("SetAirVehicle", go);
			}
			
			luaGo = table["watervehicle"] as LuaTable;
			
			if (luaGo != null)
			{
				GameObject go = BuildGameObject(luaGo);

				Messenger<GameObject>.Broadcast("SetWaterVehicle", go);
			}

			// Surfer mode. Each body part table is built as its own object, and the matching
			// "...PrototypeReady" message is broadcast when its mesh is ready.
			luaGo = table["surfer"] as LuaTable;
			
			if (luaGo != null)
			{
				SkinManager.showSurfer = true;
				SkinManager.useSurferRooster = luaGo.GetValue("use_water_rooster").OrDefault(true);

				if(SkinManager.useSurferRooster == false)
				{
					Messenger<bool>.Broadcast("HideRooster",false,MessengerMode.DONT_REQUIRE_LISTENER);
				}

				SkinManager.roosterColor = LuaX.OtoColor(luaGo["roostercolor"], new Color(0.133f, 0.22f, 0.486f, 1.0f));
				Messenger<Color>.Broadcast("SetRoosterColor", SkinManager.roosterColor, MessengerMode.DONT_REQUIRE_LISTENER);
				
				if (luaGo.ContainsKey("water_rooster_z_offset"))	{	
					Messenger<float>.Broadcast("SetRoosterOffset", luaGo.GetValue("water_rooster_z_offset").OrDefault(-1.04f), MessengerMode.DONT_REQUIRE_LISTENER);
				}
				
				LuaTable luaGoSub = luaGo["arms"] as LuaTable;
				
				if (luaGoSub != null)
				{
					// Arm and leg prototypes are built on layer 14; body, board and tow parts use
					// layer 0.
					this.BuildGameObject(luaGoSub, "ArmPrototypeReady", 14);
				}
				
				// Without a "leg" table the arms table is used again, so the same model serves as
				// both prototypes.
				LuaTable luaGoLeg = luaGo["leg"] as LuaTable ?? luaGoSub;
				
				if (luaGoLeg != null)
				{
					this.BuildGameObject(luaGoLeg, "LegPrototypeReady", 14);
					luaGoLeg.Dispose();
				}
				
				if (luaGoSub != null)
				{
					luaGoSub.Dispose();
				}
				
				luaGoSub = luaGo["body"] as LuaTable;
				
				if (luaGoSub != null)
				{
					this.BuildGameObject(luaGoSub, "BodyPrototypeReady", 0);
					luaGoSub.Dispose();
				}
				
				luaGoSub = luaGo["board"] as LuaTable;
				
				if (luaGoSub != null)
				{
					this.BuildGameObject(luaGoSub, "BoardPrototypeReady", 0);
					luaGoSub.Dispose();
				}
				
				luaGoSub = luaGo["towrope_node"] as LuaTable;
				
				if (luaGoSub != null)
				{
					this.BuildGameObject(luaGoSub, "TowropeNodePrototypeReady", 0);
					luaGoSub.Dispose();
				}
				
				luaGoSub = luaGo["towboat"] as LuaTable;
				
				if (luaGoSub != null)
				{
					this.BuildGameObject(luaGoSub, "TowboatPrototypeReady", 0);
					luaGoSub.Dispose();
				}
			}
		}

		public double GetSongCompletionPercentage()
		{
			// Returns the elapsed fraction of the song, as the current ring's time divided by the
			// last ring's time. Ring time 30 on a 120-second track gives 0.25.
			return ((double)Highway.Instance.rings[SongSync.Playhead.iCurrentRing].seconds) / (double)Highway.Instance.rings[Highway.Instance.rings.Length - 1].seconds;
		}

		#region SILVERLINING
				public void SetVideoScreenTransform(LuaTable table)
				{
					// A temporary object carries the parsed transform. Destroy is deferred to the
					// end of the frame, so listeners can read the Transform during the broadcast
					// but must copy its values rather than keep the reference.
					var go = new GameObject();
					ApplyTransform(table, go);
					Messenger<Transform>.Broadcast("SetVideoScreenTransform", go.transform, MessengerMode.DONT_REQUIRE_LISTENER);
					Destroy(go);
				}
				
				public bool IsVideoscreenUsed()
				{
					// True when the current song is played from a YouTube source.
					return CoherentYoutubeHandler.currentSongIsYoutube;
				}
			
	#endregion
	
	#region SKYBOX/CLOUDS
		// This function calc skybox params and initialize cloud params
		public void UpdateProceduralSky(LuaTable table)
		{
			// Only latitude and longitude are written; each keeps its current value when the key
			// is missing.
			table.GetValue("latitude").TryGetAs(ref silverLining.latitude);		
			table.GetValue("longitude").TryGetAs(ref silverLining.longitude);	     
		}  

		// cached skybox params
		string skyBoxParams_texs;
		/// <summary>
		/// Parameters of the last applied sky. SetSkybox compares a new request against them and
		/// returns early when nothing relevant has changed.
		/// </summary>
		string skyBoxParams_name;
		Color? skyBoxParams_color;
		bool skyBoxParams_useProcedural;
		
		double skyBoxParams_month;
		double skyBoxParams_hour;
		double skyBoxParams_minute;

		double skyBoxParams_cloudMaxHeight;
		double skyBoxParams_cloudMinHeight;
		double skyBoxParams_cloudDensity;
		double skyBoxParams_cirrusPosition;
		
		/// <summary>
		/// Set from outside this class. True on the first run of a skin script; it gates one-time
		/// setup in SetPlayer, SetSkybox, CreateRepeatedMeshRail and SetScene.
		/// </summary>
		[HideInInspector]
		public bool isFirstRun;
	    
		/// <summary>
		/// Parses the request, compares it with the cache, optionally sets up the SilverLining
		/// procedural sky, finds the sky camera and applies one sky source. The sources are checked
		/// in this priority: sky screen, panorama material, panorama path, built-in skybox name,
		/// custom texture set. Camera clear flags are set last to match the chosen source.
		/// </summary>
		public void SetSkybox(LuaTable table)
		{
			didCallSetSkyThisGame = true;
			
			var mat = (Material)null;
			
			bool useProcedural = false;
		
			double month = 2;
			double hour = 12;
			double minute = 0;
			
			double cloudMaxHeight = 1.1;
			double cloudMinHeight = -1.1;
			
			Vector3 cloudboundsmin = Vector3.zero;
			Vector3 cloudboundsmax = Vector3.zero;
			bool hasBounds = false;
			
			double cloudDensity = 0.6;
			double cirrusPosition = 0;
            bool showProceduralSun = true;
			
			Color? color = null;
			string gradientColor = null;
			LuaTable gradientColorTable = null;
			// "color" can hold three things. A string names a color source such as "highway", a
			// value readable as a color is a fixed tint, and any other table is treated as a
			// color-source table for Add_SetMaterialColor.
			object colorValue = table["color"];
			if (colorValue != null)
			{
				gradientColor = colorValue as string;
				if(gradientColor == null)
				{
					color = LuaX.OasColor(colorValue);
					if(color.HasValue == false)
					{
						gradientColorTable = colorValue as LuaTable;
						if(gradientColorTable != null)
						{
							gradientColorTable = (LuaTable)table["color"];
						}
					}
				}
			}
			
			object skyValue = table["sky"];
			string skyStr;
			LuaTable skyTable = null;
			// "sky" as a string names a built-in skybox under Resources. As a table it turns on
			// the procedural sky, which starts from month 2, 12:00, cloud heights ±1.1, density
			// 0.6 and no cirrus before the table's entries are read.
			if ((skyStr = skyValue as string) == null)
			{
				if ((skyTable = skyValue as LuaTable) != null)
				{
					skyTable = (LuaTable)skyValue;
					useProcedural = true;
					
					didSetSilverLining = true;
					
					skyTable.GetValue("month").TryGetAs(ref month);
					skyTable.GetValue("hour").TryGetAs(ref hour);
					skyTable.GetValue("minute").TryGetAs(ref minute);
					
					skyTable.GetValue("cloudmaxheight").TryGetAs(ref cloudMaxHeight);
					skyTable.GetValue("cloudminheight").TryGetAs(ref cloudMinHeight);
					
					skyTable.GetValue("clouddensity").TryGetAs(ref cloudDensity);
					skyTable.GetValue("cirrusposition").TryGetAs(ref cirrusPosition);
					
					skyTable.GetValue("showsun").TryGetAs(ref showProceduralSun);
					
					// Explicit cloud bounds are used only when both corners can be read; otherwise
					// the clouds are placed from the track bounds.
					if(LuaX.TryReadVector3(skyTable["cloudboundsmin"], ref cloudboundsmin)
						&& LuaX.TryReadVector3(skyTable["cloudboundsmax"], ref cloudboundsmax))
					{
						hasBounds = true;
					}

					if (skyTable.GetValue("flare").OrDefault(true)==false)
					{
						Messenger<bool>.Broadcast("EnableFlare",false);
					}
				}
			}
			
			string panorama = null;
			Material panoramaMat = null;
			
			string skyscreen = null;
			Material skyscreenMat = null;
			
			// Layer used by the sky screen unless the table gives "skyscreenlayer".
			int skyscreenLayer = 18;	// 	"Don't render UI (aka only renders skybox/daytime sky)",
			Vector3? skyscreen_global_offset = null;
			Vector3? skyscreen_fixedtrack_offset = null;
			
			string customSkyString = null;
			// A custom texture set is turned into a string so it can be compared with the cache.
			// When it is present, skysphere and skyscreen are not read at all.
			LuaTable customSky = table["custom"] as LuaTable;
			
			if (customSky != null)
			{
				customSkyString = LuaX.TableToString_Recursive(customSky);
			}
			else
			{
				skyValue = table["skysphere"];
				
				if (skyValue is string)
				{
					panorama = (string)skyValue;
				}
				else if (skyValue is Material)
				{
					panoramaMat = (Material)skyValue;
				}
				
				skyValue = table["skyscreen"];
				
				if (skyValue is string)
				{
					skyscreen = (string)skyValue;
				}
				else if (skyValue is Material)
				{
					skyscreenMat = (Material)skyValue;
				}
				
				if (skyscreen != null || skyscreenMat != null)
				{
					table.GetValue("skyscreenlayer").TryGetAs(ref skyscreenLayer);
					skyscreen_global_offset = LuaX.OasVector3(table["skyScreen_TrackOffset"]);
					skyscreen_fixedtrack_offset = LuaX.OasVector3(table["skyScreen_FixedTrackOffset"]);
				}
			}

            // The early return needs all of these: no sky screen or panorama requested, and the
            // same skybox name, fixed color, custom-set string and procedural flag as last time.
            // For procedural skies the seven time and cloud numbers must match as well. Other
            // options, such as showsun, cloud bounds, wind and gradient colors, are not part of
            // the comparison.
            if (skyscreen == null && skyscreenMat == null
				&& panorama == null && panoramaMat == null
				&& skyStr == skyBoxParams_name
				&& color == skyBoxParams_color
				&& customSkyString == skyBoxParams_texs
				&& useProcedural == skyBoxParams_useProcedural)
            {
				bool changed = false;
				
                if (useProcedural)
                {
                    if (month != skyBoxParams_month
                        || hour != skyBoxParams_hour 
                        || minute != skyBoxParams_minute 
                        || cloudMaxHeight != skyBoxParams_cloudMaxHeight
                        || cloudMinHeight != skyBoxParams_cloudMinHeight
                        || cloudDensity != skyBoxParams_cloudDensity
                        || cirrusPosition != skyBoxParams_cirrusPosition)				
                    {
                        changed = true;
                    }
                }

                if (!changed)
                    return;
            }
			
            // The cache is updated before the sky is applied, so a later identical call returns
            // early.
            skyBoxParams_name = skyStr;
            skyBoxParams_color = color;
			skyBoxParams_texs = customSkyString;
			
			skyBoxParams_useProcedural = useProcedural;
			skyBoxParams_month = month;
			skyBoxParams_hour = hour;
			skyBoxParams_minute = minute;
			
			skyBoxParams_cloudMaxHeight = cloudMaxHeight;
			skyBoxParams_cloudMinHeight = cloudMinHeight;
			skyBoxParams_cloudDensity = cloudDensity;
			skyBoxParams_cirrusPosition = cirrusPosition;
			
			if (useProcedural)
			{
				// Reactivating the whole rig also turns the sun child back on, which is why the
				// sun is searched for and hidden again each time showsun is false.
				silverLining.transform.parent.gameObject.SetActiveRecursively(true);
				
				if( showProceduralSun == false )
				{
					for(int k=0; k<silverLining.transform.parent.childCount; k++)
					{
						if(silverLining.transform.parent.GetChild(k).gameObject.name == "SilverLiningSun")
						{
							silverLining.transform.parent.GetChild(k).gameObject.SetActive(false);
							break;
						}
					}
				}

				// Time values are truncated to whole numbers. An hour of 12.9 becomes 12.
				silverLining.month = (int)month;
				silverLining.hour = (int)hour;
				silverLining.minutes = (int)minute;
				
				// skyTable is always set here, because useProcedural is only turned on in the
				// branch that assigns it.
				skyTable.GetValue("latitude").TryGetAs(ref silverLining.latitude);
				skyTable.GetValue("longitude").TryGetAs(ref silverLining.longitude);

				skyTable.GetValue("useProceduralAmbientLight").TryGetAs(ref useAutoAmbientLight);
				skyTable.GetValue("useProceduralSunLight").TryGetAs(ref useAutoSunLight);
				
				silverLining.windVelocity = LuaX.GetVector3(skyTable, "windspeed", silverLining.windVelocity);

				// Cumulus
				var boundsMin_trackBounds = Highway.Instance.trackBounds_Min;
				var boundsMax_trackBounds = Highway.Instance.trackBounds_Max;
				var center = new Vector3(0,0,0);
				// Midpoint of the track bounds, used to place cumulus and cirrus layers when no
				// explicit bounds are given.
				center.x = (boundsMin_trackBounds.x+boundsMax_trackBounds.x)/2;
				center.y = (boundsMin_trackBounds.y+boundsMax_trackBounds.y)/2;
				center.z = (boundsMin_trackBounds.z+boundsMax_trackBounds.z)/2;
				// A positive density turns cumulus on each time, since the procedural sky keeps no
				// memory of earlier requests.
				if (cloudDensity>0)
				{
					// this must be done every time per request.
					silverLining.hasCumulusClouds = true;
					silverLining.cumulusCoverage = (float) cloudDensity;
					
					// Explicit bounds give the center and size directly. Min (-10,0,-10) and max
					// (10,100,10) give position (0,50,0) and dimensions (20,100,20).
					if (hasBounds)
					{
						silverLining.cumulusPosition.x = (cloudboundsmin.x + cloudboundsmax.x) / 2;
						silverLining.cumulusPosition.y = (cloudboundsmin.y + cloudboundsmax.y) / 2;
						silverLining.cumulusPosition.z = (cloudboundsmin.z + cloudboundsmax.z) / 2;
						
						silverLining.cumulusDimensions.x = (cloudboundsmax.x - cloudboundsmin.x);
						silverLining.cumulusDimensions.y = (cloudboundsmax.y - cloudboundsmin.y);
						silverLining.cumulusDimensions.z = (cloudboundsmax.z - cloudboundsmin.z);
					}
					else
					{
						silverLining.cumulusPosition.x = center.x;
						silverLining.cumulusPosition.z = center.z;
						
						// Cloud heights are multiples of the track's half-height measured from its
						// center. For a track with y from 0 to 100 (center 50, half-height 50),
						// max 1.1 gives 105 and min -1.1 gives -5. The layer is then centered at y
						// 50 with a height of 110.
						float pos_max = center.y + (float) cloudMaxHeight * (boundsMax_trackBounds.y - center.y);
						float pos_min = center.y + (float) cloudMinHeight * (boundsMax_trackBounds.y - center.y);
						
						// Keeps the top from falling below the bottom, so the computed height is
						// never negative even when min and max are given the wrong way round.
						pos_max = Mathf.Max(pos_max, pos_min);
						
						silverLining.cumulusPosition.y = (pos_max + pos_min) / 2;
						
						silverLining.cumulusDimensions.y = (pos_max - silverLining.cumulusPosition.y) * 2;
						
						// Horizontal extent is at least 80000 units, or twice the track's extent
						// when that is larger, so the cloud layer reaches past the horizon.
						silverLining.cumulusDimensions.x = Mathf.Max(80000, 2.0f * (boundsMax_trackBounds.x - boundsMin_trackBounds.x));
						silverLining.cumulusDimensions.z = Mathf.Max(80000, 2.0f * (boundsMax_trackBounds.z - boundsMin_trackBounds.z));
					}
				}
				else
				{
					silverLining.hasCumulusClouds = false;
				}

				// Zero turns cirrus off. A positive value places it that many units above the
				// track's top and a negative value that far below its bottom. For example, 200
				// with a track top of 100 puts it at y 300.
				if (cirrusPosition == 0)
				{
					silverLining.hasCirrusClouds = false;
				}
				else
				{
					silverLining.hasCirrusClouds = true;
					float globalY = center.y;
					
					if (cirrusPosition>0)
						globalY = boundsMax_trackBounds.y;
					else
						globalY = boundsMin_trackBounds.y;
					
					globalY += (float)cirrusPosition;
					
					silverLining.cirrusPosition = new Vector3(center.x, globalY, center.z);
				}
			}
			else
			{
				if (silverLining!=null)
					silverLining.transform.parent.gameObject.SetActiveRecursively(false);
			}

			var isPSTexMode = false;
			var isMainCam = false;
			Camera maincam = null;
			
			// With quality above the lowest level and the skywire camera enabled, the camera
			// tagged "SkyBox" is used. Otherwise the "MainCamera" is used, and isMainCam records
			// that the sky must be attached to the gameplay camera.
			for (int i = 0; i < Camera.allCamerasCount; i++)
			{
				if(QualitySettings.GetQualityLevel() > 0 && SkinManager.useSkywireCam)
				{
					if (Camera.allCameras[i].tag == "SkyBox")
					{
						maincam = Camera.allCameras[i];
						break;
					}
				}
				else if (Camera.allCameras[i].tag == "MainCamera")
				{
					maincam = Camera.allCameras[i];
					isMainCam = true;
					break;
				}
			}
			
			if (!useProcedural || customSky != null || skyscreen != null || skyscreenMat != null || panorama != null || skyStr != null || panoramaMat != null)
			{
				if (skyscreen != null || skyscreenMat != null) // Skyscreen
				{
					skyScreen.SetActive(true);
					skyScreen.layer = skyscreenLayer;

					// A string sky screen is treated as a shader path and built through the string
					// BuildMaterial, so it is not recorded in builtMaterials.
					Material skyscreenMaterial = skyscreenMat ?? BuildMaterial(skyscreen);

					skyScreen.GetComponent<Renderer>().sharedMaterial = skyscreenMaterial;
					skyscreenSetter.AddRenderer(skyScreen.GetComponent<Renderer>(), skyscreen_global_offset, skyscreen_fixedtrack_offset);

					if (isMainCam)
					{
						// On the gameplay camera the screen is parented to it, pushed far ahead
						// and scaled so it fills the view behind everything else.
						skyScreen.transform.parent = maincam.transform;
						skyScreen.transform.localPosition = new Vector3(0, 0, 99999f);
						skyScreen.transform.localRotation = Quaternion.identity;
						skyScreen.transform.localScale = new Vector3(1000000f, 1000000f, 1000000f);
						skyScreen.layer = 13;		//background
					}
				}
				else if (panoramaMat != null)
				{
					mat = panoramaMat;
				}
				else if (panorama != null) // Panorama
				{
					// Renderer.material returns an instance of the sphere's material, so the edits
					// below do not reach the shared asset.
					mat = skySphere.GetComponent<Renderer>().material;

					object rotValue = table["sphererot"];
					if (rotValue != null)
					{
						skySphere.transform.rotation = LuaX.OtoQuaternion(rotValue);
					}
					
					Texture texture = Loader.instance.SyncLoadTexture(table["emissionmap"], new string[]{string.Empty, "default"}, false, false, true, TextureWrapMode.Clamp, false, true);
					
					if (texture != null)
					{
						mat.SetTexture("_EmissiveTex", texture);
					}
					
					object texScaleValue = table["texturescale"];
					
					if (texScaleValue != null)
					{
						mat.mainTextureScale = LuaX.OToVector2(texScaleValue);
					}
					
					object texOffsetValue = table["textureoffset"];
					
					if (texOffsetValue != null)
					{
						mat.mainTextureOffset = LuaX.OToVector2(texOffsetValue);
					}

					if(color.HasValue)
					{
						didSetSkysphereWithColor = true;
						mat.SetColor("_Color", color.Value);
					}
					else
					{
						didSetSkysphereWithoutColor = true;
					}
					
					string pathCopy = panorama;
					
					// The panorama image is streamed in only on the first run. The literal
					// "default" skips the load.
					if (isFirstRun)
					{
						if (pathCopy != "default")
						{
							pathCopy = CodeEditor.absoluteAssetPath(pathCopy, true);
							Loader.instance.AsyncLoadTextureInto(pathCopy, this.defaultHotloadHolder, mat);
						}
					}
				}
				else if (skyStr != null)	// Hard code skybox
				{
					// Built-in skyboxes are looked up as "Skyboxes/<name>/<name>" under Resources.
					mat = (Material)Resources.Load("Skyboxes/" + skyStr + "/" + skyStr, typeof(Material));
				}
				else if (customSky != null)	// Texture skybox
				{
					isPSTexMode = true;

					mat = (Material)Resources.Load("Skyboxes/customSky", typeof(Material));

					mat.SetColor("_Tint", Color.white);

					if (customSky != null)
					{
						// Each key names a material texture property and each value names the
						// image loaded into it, for example a front-face key mapped to a file
						// path.
						customSky.ForEachS((key, value) => {Loader.instance.AsyncLoadTextureInto(value, this.defaultHotloadHolder, mat, key, null, false, true, TextureWrapMode.Clamp);});
					}
					else
					{
						Logger.LogError( "tried to load custom sky, but texture names not found");
					}
				}
				
				// A fixed color becomes the _Tint. A color source is animated by
				// Add_SetMaterialColor on _Tint for the custom sky shader and on _Color otherwise.
				if (color.HasValue)
				{
					if (mat != null)
					{
						mat.SetColor("_Tint", color.Value); 
					}
				}
				else if(gradientColor != null)
				{
						Add_SetMaterialColor(isPSTexMode ? "_Tint" : "_Color",gradientColor, null, mat);
				}	
				else if(gradientColorTable != null)
				{
					Add_SetMaterialColor(isPSTexMode ? "_Tint" : "_Color",gradientColorTable, null, mat);
				}
			}
			
			if(useProcedural && maincam != null)
			{
				// The procedural sky draws the background itself, so the camera clears only depth.
				maincam.clearFlags = CameraClearFlags.Depth;
			}
			
			// && binds tighter than ||, so this returns when none of the four image-based sources
			// was given, or when no camera was found.
			if (panorama == null && skyStr == null && customSky == null && panoramaMat == null || maincam == null)
				return;

			if (panorama != null || panoramaMat != null) // Panorama
			{
				skySphere.SetActive(true);
				
				if (panoramaMat != null)
				{
					skySphere.GetComponent<Renderer>().sharedMaterial = mat;
				}
				
				// The sphere covers the whole view, so the camera only needs to clear to black
				// behind it.
				maincam.clearFlags = CameraClearFlags.Color;
				maincam.backgroundColor = Color.black;
				
				if (isMainCam)
				{
					skySphere.layer = 13;
				}
			}
			else if (skyStr != null || customSky != null) // Skybox
			{
				maincam.clearFlags = CameraClearFlags.Skybox;				
				// The camera must carry a Skybox component, since the material is assigned to it
				// and not to RenderSettings.
				maincam.GetComponent<Skybox>().material = mat;
			}
		}

		private bool CreationNeeded(string globalName, string allParams)
		{
			// The previous run's object is found through the Lua global of the same name, which
			// UniqueName makes repeatable between runs.
			Killswitch killSwitch = null;
			object luaKsKS = LuaController.lua[globalName];
			if(luaKsKS is Killswitch)
			{
				killSwitch = (Killswitch)luaKsKS;
			}
			
			bool creationNeeded = false;
			
			// Rebuilding is needed when no Killswitch exists, when the serialized parameters
			// differ, or when its GameObject has been destroyed.
			if (killSwitch == null)
			{
				creationNeeded = true;
			}
			else if(killSwitch.ParametersChanged(globalName,allParams))
			{
				creationNeeded = true;
			}
			
			if(creationNeeded == false)
			{
				if(killSwitch.go != null)
				{
					// Reuse refreshes the watcher's keep-alive code, so the existing object counts
					// as still wanted by the current run.
					killSwitch.watcher.keepAliveCode = LuaController.keepAliveCode;
				}
				else
				{
					creationNeeded = true;	// if the killswitch was lost or something
				}
			}
			
			return creationNeeded;
		}
		
		#endregion




		/// <summary>
		/// Materials made by the public BuildMaterial(LuaTable). OnEndCleanup destroys them.
		/// Materials assembled directly through AssembleMaterial are not added here.
		/// </summary>
		List<Material> builtMaterials;

		private void StoreBuiltMaterial(Material mat)
		{
			if (mat == null) return;
			
			if(this.builtMaterials == null) this.builtMaterials = new List<Material>();
			
			this.builtMaterials.Add(mat);
		}

		public void AddPostEffect(LuaTable table)
		{
			PostEffects effect;
			
			// "depth" defaults to "background"; "middle" is another name for the
			// foreground-except-close camera. Any other value disposes the table and throws.
			switch (table.GetValue("depth").OrDefault("background"))
			{
				case "background":
					effect = this.backgroundEffects;
					break;
				case "foreground":
					effect = this.foregroundEffects;
					break;
				case "topmost_exclusive":
					effect = this.foregroundOnlyEffects;
					break;				
				case "middle":
				case "foreground_exceptclose":
					effect = this.foreground_ExceptClose_Effects;
					break;
				default:
					table.Dispose();
					throw new System.ArgumentException("invalid 'depth' setting");
			}
			
			// The component is switched on while effects are attached. Afterwards it stays on only
			// if a custom material was added; built-in effects alone leave it in its earlier
			// state.
			bool oldState = effect.enabled;
			effect.enabled = true;
			bool addedCustomEffect = false;
			
			Material customMaterial = table["material"] as Material;

			
			if (customMaterial != null)
			{
				addedCustomEffect = true;
				effect.AddEffect(customMaterial);
			}
			
			LuaTable builtinEffectTable = table["builtin"] as LuaTable;
			
			string builtInEffectName = builtinEffectTable != null? builtinEffectTable["name"] as string : null;
			
			switch (builtInEffectName)
			{
				
				case "amplifycolor":
				case "AmplifyColor":
				{
					float blendAmount = builtinEffectTable.GetValue("blendamount").OrDefault(0.0f);
					
					// The three textures are loaded synchronously in the order lut, blendlut,
					// mask, which matches indexes 0, 1 and 2 below.
					Texture2D[] textures = Array.ConvertAll(new string[]{"lut", "blendlut", "mask"}, key =>
					{
						object o = builtinEffectTable[key];
						return (Texture2D)Loader.instance.SyncLoadTexture(o, new string[]{string.Empty}, true, true, true, TextureWrapMode.Clamp, false, false, TextureFormat.RGBA32);
					});
					
					effect.AddAmplifyColorEffect(textures[0], blendAmount, textures[1], textures[2]);
					break;
				}
				case "CandelaSSR":
				case "CandelaSSRR":
				case "SSR":
				case "ssr":
				effect.AddSSR();
				break;
				
				case "SelectiveGlow":
				case "selectiveglow":
				case "HeathenSelectiveGlow":
				effect.AddHeathenSelectiveGlow();
				break;
				
				case "SENaturalBloomAndDirtyLens":
				case "NaturalBloom":
				case "SENaturalBloom":
				case "senaturalbloom":
				case "naturalbloom":
				{
					// Bloom and lens-dirt intensities default to 0.05; the dirt texture may be
					// missing.
					float dirtIntensity = builtinEffectTable.GetValue("dirtintensity").OrDefault(0.05f);
					float bloomIntensity = builtinEffectTable.GetValue("bloomintensity").OrDefault(0.05f);
					Texture2D dirtLens = (Texture2D)Loader.instance.SyncLoadTexture(builtinEffectTable["dirt"], new string[]{string.Empty}, true, true, true, TextureWrapMode.Clamp, false, false, TextureFormat.RGBA32);
					
					effect.AddSENaturalBloomAndDirtyLens(bloomIntensity, dirtLens, dirtIntensity);
					break;
				}
				case "SSAOPro":
				case "ssaopro":
				case "ssao":
				case "SSAO":
				effect.AddSSAOPro();
				break;
				
				case "GlobalFog":
				{
					// Fog defaults to white, height -400 and height scale 200.
					var fogColor = LuaX.OtoColor(builtinEffectTable["color"], Color.white);
					var fogHeight = (float)builtinEffectTable.GetValue("height").OrDefault(-400f);
					var fogHeightScale = (float)builtinEffectTable.GetValue("heightscale").OrDefault(200f);
					
					effect.AddGlobalFog(fogColor, fogHeight, fogHeightScale);
					break;
				}
				
			}
			
			if (builtinEffectTable != null)
			{
				builtinEffectTable.Dispose();
			}
			
			if (addedCustomEffect == false)
			{
				effect.enabled = oldState;
			}
			
			table.Dispose();
		}

		public Material CreateMaterial(LuaTable table)
		{
			// Lua-facing name for BuildMaterial, so the result is also recorded for end-of-level
			// cleanup.
			return BuildMaterial(table);
		}
		
		/// <summary>
		/// Assembles the material and records it for destruction on end cleanup; a null result is
		/// not recorded.
		/// </summary>
		public Material BuildMaterial(LuaTable table)
		{
			var ret = this.AssembleMaterial(table);
			this.StoreBuiltMaterial(ret);
			return ret;
		}
		
		public void UpdateShaderSettings(LuaTable table)
		{
			UpdateMaterial(table);
		}

		/// <summary>
		/// Changes an existing material in place. Numeric shader settings become floats and
		/// vector-like values become vectors; other values are skipped.
		/// </summary>
		public void UpdateMaterial(LuaTable table)
		{

			Material mat = table["material"] as Material;
			
			if (mat == null)
			{
				throw new System.ArgumentException("missing 'material' entry in table");
			}
			
			LuaTable shaderSettings = table["shadersettings"] as LuaTable;
			
			if (shaderSettings != null)
			{
				shaderSettings.ForEachS(delegate(string property, object value)
				{
					if (value is double)
					{
						mat.SetFloat(property, (float)(double)value);
						return;
					}
					Vector4 v4;
					v4 = default(Vector4);
					
					if (LuaX.TryReadVector4(value, ref v4))
					{
						mat.SetVector(property, v4);
					}
				});
				shaderSettings.Dispose();
			}
			
			LuaTable textureSettings = table["texturesettings"] as LuaTable;
			
			if (textureSettings != null)
			{
				object offsetValue = textureSettings["offset"];

				if (offsetValue != null)
				{
					mat.mainTextureOffset = LuaX.OToVector2(offsetValue, Vector2.zero);
				}
				
				object scaleValue = textureSettings["scale"];

				if (scaleValue != null)
				{
					mat.mainTextureScale = LuaX.OToVector2(scaleValue, Vector2.zero);
				}
				
				// tiling is applied after scale, so it wins when both are given.
				object tilingValue = textureSettings["tiling"];

				if (tilingValue != null)
				{
					mat.mainTextureScale = LuaX.OToVector2(tilingValue, Vector2.zero);
				}
				
				textureSettings.Dispose();
			}
			
			LuaTable shaderColors = table["shadercolors"] as LuaTable;

			if(shaderColors != null)
			{
				this.SetShaderColors(shaderColors, null, mat);
			}
			
			// Top-level textureoffset and texturescale are applied last and override
			// texturesettings. texturescale is only read when it is a table.
			var textureOffsetObject = table["textureoffset"];
	
			if (textureOffsetObject != null)
			{
				mat.mainTextureOffset = LuaX.OToVector2(textureOffsetObject, new Vector2(0, 0));
			}

			textureOffsetObject = table["texturescale"] as LuaTable;
	
			if (textureOffsetObject != null)
			{
				mat.mainTextureScale = LuaX.OToVector2(textureOffsetObject, new Vector2(1, 1));
			}
			
			table.Dispose();
		}

		/// <summary>
		/// With no material given, one is created from "shader": a Shader asset is used directly
		/// and a string goes through BuildMaterial(string). Null is returned if neither works. The
		/// rest of the table then sets the render queue, shader values, colors and textures.
		/// </summary>
		private Material AssembleMaterial(LuaTable table,GameObject go = null, Material matRet = null)
		{
			if(matRet == null)
			{
				object matGraph = table["shader"];
				
				Shader shaderAsset = matGraph as Shader;
				
				if (shaderAsset != null)
				{
					matRet = new Material(shaderAsset);
				}
				else
				{
					matRet = this.BuildMaterial(matGraph as string);
				}
				
				if(matRet == null) return null;
			}
			
			if(go != null)
			{
				object objectValue = table["diffuseinair"];
				
				// diffuseinair adds a ToggleShaderWithJumps component aimed at the target object.
				// This needs a target object, so it is skipped for shared materials.
				if (objectValue is bool && (bool)objectValue)
				{
					this.setMaterialColorHolder.AddComponent<ToggleShaderWithJumps>().target = go;
				}
			}
			
			// The render queue is set before shader settings, so a "_Mode" entry overrides it.
			// renderqueue 2500 together with _Mode 2 ends at 3000.
			object renderqueueValue = table["renderqueue"];
			
			if (renderqueueValue is Double)
			{
				matRet.renderQueue = (int)(Double)renderqueueValue;
			}

			LuaTable shaderSettings =  (LuaTable)table["shadersettings"];
			
			if(shaderSettings != null)
			{
				shaderSettings.ForEachS(delegate(string property, object value)
				{
							if(value is Double)
							{
								matRet.SetFloat(property, (float)(Double)value);

								if (property == "_Mode")
								{
									// Sets up the Standard shader blend modes: 0 opaque, 1 cutout,
									// 2 fade, 3 premultiplied transparent. Each sets blend
									// factors, depth writes, keywords and queue together. A queue
									// of -1 means the shader's own queue.
									switch ((int)(double)value)
									{
										case 0:
											matRet.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
											matRet.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
											matRet.SetInt("_ZWrite", 1);
											matRet.DisableKeyword("_ALPHATEST_ON");
											matRet.DisableKeyword("_ALPHABLEND_ON");
											matRet.DisableKeyword("_ALPHAPREMULTIPLY_ON");
											matRet.renderQueue = -1;
											break;
										case 1:
											matRet.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
											matRet.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
											matRet.SetInt("_ZWrite", 1);
											matRet.EnableKeyword("_ALPHATEST_ON");
											matRet.DisableKeyword("_ALPHABLEND_ON");
											matRet.DisableKeyword("_ALPHAPREMULTIPLY_ON");
											matRet.renderQueue = 2450;
											break;
										case 2:
											matRet.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
											matRet.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
											matRet.SetInt("_ZWrite", 0);
											matRet.DisableKeyword("_ALPHATEST_ON");
											matRet.EnableKeyword("_ALPHABLEND_ON");
											matRet.DisableKeyword("_ALPHAPREMULTIPLY_ON");
											matRet.renderQueue = 3000;
											break;
										case 3:
											matRet.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
											matRet.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
											matRet.SetInt("_ZWrite", 0);
											matRet.DisableKeyword("_ALPHATEST_ON");
											matRet.DisableKeyword("_ALPHABLEND_ON");
											matRet.EnableKeyword("_ALPHAPREMULTIPLY_ON");
											matRet.renderQueue = 3000;
											break;
									}

								}

								return;
							}
							
							Vector4 v4;
							v4 = default(Vector4);
							
							if(LuaX.TryReadVector4(value, ref v4))
							{
								matRet.SetVector(property, v4);
							}
				});
				
				shaderSettings.Dispose();
			}

			object colorsObject = table["shadercolors"];
			
			if (colorsObject is LuaTable)
			{
				SetShaderColors((LuaTable)colorsObject, go, matRet);
			}
			
			// Only the exact lowercase "clamp" selects clamping; every other value repeats.
			TextureWrapMode wrapMode = TextureWrapMode.Repeat;
			
			if (table.GetValue("texturewrap").OrDefault("repeat") == "clamp")
			{
				wrapMode = TextureWrapMode.Clamp;
			}
			
			bool useMipMaps = table.GetValue("usemipmaps").OrDefault(true);

			FilterMode filterMode = FilterMode.Bilinear;
			
			// Unknown filter names keep the bilinear default.
			switch (table.GetValue("texturefilter").OrDefault("bilinear"))
			{
				case "bilinear":
				case "Bilinear":
				filterMode = FilterMode.Bilinear;
				break;
				case "trilinear":
				case "Trilinear":
				filterMode = FilterMode.Trilinear;
				break;			
				case "Point":
				case "point":
				filterMode = FilterMode.Point;
				break;
			}
			
			// Anisotropy defaults to 1 and is passed on to every texture load below.
			int aniso = (int)table.GetValue("aniso").OrDefault(1);

			if(aniso > 1)
			{
				Debug.Log("found high aniso");
			}

			// The main texture arrives asynchronously, so the returned material may be drawn
			// without it for a while.
			Loader.instance.AsyncLoadTextureInto(table["texture"], this.defaultHotloadHolder, matRet, null, new string[]{string.Empty},  true, true, wrapMode, useMipMaps, filterMode, 0, aniso);
			
			object texOffsetObject;

				texOffsetObject = table["textureoffset"];
				
				if( texOffsetObject != null )
				{	
					matRet.mainTextureOffset = LuaX.OToVector2(texOffsetObject, new Vector2(0f,0f));
				}
				
				texOffsetObject = table["texturescale"];
				
				if( texOffsetObject != null )
				{	
					matRet.mainTextureScale = LuaX.OToVector2(texOffsetObject, new Vector2(1f,1f));
				}
		

			
			object texturesObject = table["textures"];
			
			// Each key names a texture property. A table value is built into a cubemap
			// synchronously; any other value is loaded asynchronously with this material's wrap,
			// mip and filter choices.
			if (texturesObject is LuaTable)
			{
				(texturesObject as LuaTable).ForEachS((target, value) => {
					
					if (value is LuaTable)
					{
						matRet.SetTexture(target, AssembleCubemap(value));
						return;
					}
					
					Loader.instance.AsyncLoadTextureInto(value, this.defaultHotloadHolder, matRet, target, null, false, true, wrapMode, useMipMaps, filterMode, 0, aniso);
				});
			}
			
			return matRet;
		}
		
		// PERF NOTE: If destroyFaceTextures is true, faces will be destroyed immediately, which adds risk.
		// NOTE: If this gets called with a o that is null, it will just return null and not call apply.
		private static Cubemap AssembleCubemap(object o, TextureFormat? textureFormat = null, bool mipmap = true, bool unreadable = true, bool destroyFaceTextures = true, bool apply = true)
		{
			// Accepts null (returns null), a ready Cubemap (returned as it is) or a table of face
			// textures. Face names are matched case-insensitively, and an unrecognized name falls
			// back to the +Z face. The first loaded face sets the cubemap's size from its width.
			if (o == null)
			{
				return null;
			}
			
			Cubemap cm = o as Cubemap;
			
			if (cm != null)
			{
				return cm;
			}
			
			LuaTable lt = (LuaTable)o;
			
			// With no format given, the project's default lossless format with alpha is used.
			TextureFormat format = textureFormat == null? TextureSettings.DefaultFormatLosslessTransparent : (TextureFormat)textureFormat;
			
			lt.ForEachS((target, value) =>
			{
				CubemapFace face = CubemapFace.PositiveZ;
				
				switch (target.ToLowerInvariant())
				{
					case "_fronttex":
					case "fronttex":
					case "front":
					case "positivez":
						face = CubemapFace.PositiveZ;
						break;
					case "_backtex":
					case "backtex":
					case "back":
					case "negativez":
						face = CubemapFace.NegativeZ;
						break;
						
					case "_lefttex":
					case "lefttex":
					case "left":
					case "negativex":
						face = CubemapFace.NegativeX;
						break;
						
					case "_righttex":
					case "righttex":
					case "right":
					case "positivex":
						face = CubemapFace.PositiveX;
						break;
						
					case "_uptex":
					case "uptex":
					case "up":
					case "top":
					case "_toptex":
					case "positivey":
						face = CubemapFace.PositiveY;
						break;
						
					case "_downtex":
					case "downtex":
					case "down":
					case "bottom":
					case "_bottomtex":
					case "negativey":
						face = CubemapFace.NegativeY;
						break;
				}
				
				// We assume the user can and will use keys other than basic order, since Lua noobs might do something with sorting the keys that are all strings.
				var texture = (Texture2D)Loader.instance.SyncLoadTexture(value, null, false, true, false, TextureWrapMode.Clamp, false, false, TextureFormat.RGBA32);
				
				if (texture != null)
				{
					if (cm == null)
					{
						var textureFormat2 = texture.format;
						// When the requested and actual formats differ only by alpha, the face's
						// own format is adopted. An RGB24 face requested as RGBA32 produces an
						// RGB24 cubemap.
						if (format != textureFormat2)
						{
							// If the desired format and the actual format differ only by the alpha channel, use the actual format.
							 if(
								(format == TextureFormat.RGBA32 && textureFormat2 == TextureFormat.RGB24) ||
								(format == TextureFormat.DXT5 && textureFormat2 == TextureFormat.DXT1)
								)
							{
								format = textureFormat2;
							}
						}
						
						cm = new Cubemap(texture.width, format, mipmap);
					}
					
					cm.SetPixels(texture.GetPixels(), face);
					
					if (destroyFaceTextures)
					{
						// Face textures are destroyed at once by default, so a face value that
						// refers to a shared texture asset is destroyed too.
						DestroyImmediate(texture, true);
					}
				}
			});
			
			lt.Dispose();
			
			// BuildTexture passes apply = false so it can smooth edges first and then apply once.
			if (apply && cm != null)
			{
				cm.Apply(mipmap, unreadable);
			}
			
			return cm;
		}
		
		
		/// <summary>
		/// Resolves a shader path to a new material. A ".shader" file is first read to find the
		/// name in the first line starting with "shader": `Shader "Custom/Glow" {` yields
		/// Custom/Glow. Compiled text files come next, then Shader.Find, and finally a copy of a
		/// default material from Resources.
		/// </summary>
		private Material BuildMaterial(string shaderpath, string defaultMaterial = null)
		{
			Debug.Log("BuildMaterial");

			Material shaderObj = null;

			if (!string.IsNullOrEmpty(shaderpath) && shaderpath.EndsWith(".shader"))
			{
				string[] lines = File.ReadAllLines(CodeEditor.absoluteAssetPath(shaderpath, false));
				bool foundShaderLine = false;
				for (int i = 0; i < lines.Length; i++)
				{
					if(!foundShaderLine)
					{
						var line2 = lines[i];
						if (line2.ToLower().StartsWith("shader"))
						{
							string line = line2;
							var startIndex = line.IndexOf("\"");
							var lastIndex = line.LastIndexOf("\"");

							// Takes the text between the first and last double quote on that line.
							shaderpath = line.Substring(startIndex+1, lastIndex-startIndex-1);

							foundShaderLine = true;
							break;
						}
					}
				}
				
				var shaderpathLower = shaderpath.ToLower();
				
				switch (shaderpathLower)
				{
					case "rimlight.shader":
					// some skinner has his skin materials pointing to shader's location on his computer.
					// so we only have the file name and need to match it to the enum
						
					shaderpath = "RimLight";
					break;
				}
			}
			
			if(shaderpath != null)
			{
				bool log = false;
				
				// After the name has been pulled out above, the path usually no longer ends in
				// ".shader", so most shader files continue to the built-in lookup. ".txt" paths
				// are compiled from their text.
				if (shaderpath.EndsWith(".txt") || shaderpath.EndsWith(".shader"))
				{
					shaderObj = new Material(Loader.instance.SyncGetText(CodeEditor.absoluteAssetPath(shaderpath, false)));
					
					// When the compiled shader is missing or unsupported, its name is kept and
					// handed to the built-in lookup below as a fallback.
					if(shaderObj.shader == null || shaderObj.shader.isSupported == false)
					{
						string errMessage = string.Copy(shaderpath);
						
						shaderpath = string.Copy(shaderObj.name);
						
						if(shaderObj.shader != null)
						{
							shaderpath = string.Copy(shaderObj.shader.name);
						}
						
						Debug.Log("Error - Failed to load compiled shader:" + errMessage + ". Instead, tring to load built-in shader:" + shaderpath);
					}
					else
					{
						log = true;
					}
				}
				
				if (log == false)
				{
					Debug.Log("using built-in shader: " + shaderpath);
					
					Shader shaderAsset = Shader.Find(shaderpath);
					
					if ((UnityEngine.Object)shaderAsset==null)
					{
						// A second try without spaces lets "Rim Light" match RimLight.
						shaderAsset = Shader.Find(shaderpath.Replace(" ", string.Empty));
					}
					
					Debug.Log("found shader: " + shaderAsset);
					
					if (shaderAsset != null)
					{
						Debug.Log("Using shader "+shaderAsset.name);
						shaderObj = new Material(shaderAsset);
						
						// New Standard materials are reset to opaque mode, with the same values
						// AssembleMaterial uses for _Mode 0.
						if (shaderpath.ToLower().StartsWith("standard"))
						{
							shaderObj.SetOverrideTag("RenderType", string.Empty);
							
							shaderObj.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
							shaderObj.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
							shaderObj.SetInt("_ZWrite", 1);
							shaderObj.DisableKeyword("_ALPHATEST_ON");
							shaderObj.DisableKeyword("_ALPHABLEND_ON");
							shaderObj.DisableKeyword("_ALPHAPREMULTIPLY_ON");
							shaderObj.renderQueue = -1;
						}
					}
					else if (defaultMaterial != null)
					{
						// When no shader is found, a copy of the named default material is used,
						// so callers still get something to render with.
						shaderObj = new Material((Material)Resources.Load(defaultMaterial, typeof(Material)));
					}
				}
			}
			else if (!string.IsNullOrEmpty(defaultMaterial))
			{
				Debug.Log("shader path was null");
				
				shaderObj = new Material((Material)Resources.Load(defaultMaterial, typeof(Material)));
			}
			
			return shaderObj;
		}
		
		private void ApplyMaterial(string shaderpath, GameObject go, string defaultMaterial)
		{
			// Assigns to sharedMaterial on the object's Renderer. A null result is only logged.
			Material shaderObj = BuildMaterial(shaderpath, defaultMaterial);
			
			if (shaderObj != null)
			{
				if (go != null)
				{
					go.GetComponent<Renderer>().sharedMaterial = shaderObj;
				}
			}
			else
			{
				Logger.LogError("Tried to apply null material from shaderpath:"+shaderpath);
			}
		}
		
		// value can be a color-compatible-lua-table, a string, or a colorsource lua table
		public void Add_SetMaterialColor(string target, object value, GameObject go, Material targetMat)
		{
			// A string goes to the string overload, a value readable as a color is applied once,
			// and any other table becomes an animated SetMaterialColor component.
			string str = value as string;
			
			if (str != null)	// how the skins call to it. this is the value part of a key value pair. This is used so scripts don't need to know the target to be effective.
			{
				Add_SetMaterialColor(target, str, go, targetMat);
				return;
			}

			LuaTable lt = value as LuaTable;
			
			if (lt != null)
			{
				// A second reference is taken so that lt can be disposed on its own without
				// releasing the caller's value.
				lt = lt.NewReference();
			}

			Color color = new Color();

			if(LuaX.TryReadColor((lt != null)?lt:value, ref color))
			{
				Light lightTemp = null;
				if(go != null)
				{
					lightTemp = go.GetComponent<Light>();
				}
				
				// A Light on the target object takes the color; otherwise the target material's
				// property named by target is set.
				if(lightTemp != null)
				{
					lightTemp.color = color;
				}
				else
				{
					targetMat.SetColor(target, color);
				}
				
				if(lt != null)
				{
					lt.Dispose();
				}
			}
			else if(lt == null)
			{
				return;
			}
			else
			{
				// We need to use LuaTable instead of IDictionary because we want
				// to read using LuaInterface.LuaTable.GetValue(string) instead of LuaX.OToColor.
				lt.Dispose();
				// From here on the caller's table is read directly; the extra reference was
				// released above.
				lt = (LuaTable)value;
				
				SetMaterialColor setmat = setMaterialColorHolder.AddComponent<SetMaterialColor>();
				// set colorName as 'target' ... for certain shaders (pano-cloud ) targetMat turns out to be null
				// basically, only targetMat XOR colorName can't be null
				setmat.colorName = target; 

				if (go != null)
				{
					setmat.targetGo = go;
				}
				else
				{
					setmat.materialTarget = targetMat;
				}
				
				object oColorSource = lt["colorsource"];
				
				if (oColorSource != null)
				{
					string colorSource = oColorSource as string;
					if(colorSource != null)
					{
						// The text after the 11-character "blockcolor_" prefix is the block type.
						// "blockcolor_3" gives 3, and text that does not parse gives 0.
						if (colorSource.StartsWith("blockcolor_"))
						{
							setmat.colorMode = SetMaterialColor.ColorMode.blockColor;
							
							int blockType = 0;
							int.TryParse(colorSource.Substring(11),out blockType);
							setmat.blockType = blockType;
						}
						else if (colorSource=="highwayinverted" || colorSource=="invertedhighway" || colorSource=="highway_inverted" || colorSource=="inverted_highway")
						{
							setmat.colorMode = SetMaterialColor.ColorMode.inverseTrackColor;							
						}
						else // "highway" (default)
						{
							setmat.colorMode = SetMaterialColor.ColorMode.trackColor;
						}
					}
					else
					{
						// Exactly two colors give a lerp between them. Anything else is tried as a
						// single fixed base color, and if that fails too the component keeps its
						// default mode.
						Color[] gradient = LuaX.TableToColors(oColorSource);
						
						if (gradient!=null && gradient.Length == 2)
						{
							setmat.colorMode = SetMaterialColor.ColorMode.lerpColors;
							setmat.baseColor = gradient[0];
							setmat.baseColor2 = gradient[1];
						}
						else
						{
							if(LuaX.TryReadColor(oColorSource, ref setmat.baseColor))
							{
								setmat.colorMode = SetMaterialColor.ColorMode.baseColor;
							}
						}
					}
				}

				string scaleType = (string)lt["scaletype"];
				
				object minScaler = lt["minscaler"];
				// minscaler and maxscaler default to 1. The scaling type is only set up when the
				// two differ, so equal values give a constant scaler.
				float colorScalerStart = minScaler == null || !(minScaler is Double) ? 1f : (float)(Double)minScaler;
				
				object maxScaler = lt["maxscaler"];
				float colorScalerEnd = maxScaler == null || !(maxScaler is Double) ? 1f : (float)(Double)maxScaler;
				
				setmat.scaleWithImpacts = false;
				setmat.scaleWithMatchSize = false;
				setmat.rangeColorScalerByIntensity = false;
				
				setmat.colorScaler = colorScalerStart;
				
				if (scaleType != null && colorScalerStart != colorScalerEnd)
				{
					setmat.colorScalerFrom = colorScalerStart;
					setmat.colorScalerTo = colorScalerEnd;
					
					switch (scaleType)
					{
						case "intensity":
						setmat.rangeColorScalerByIntensity = true;
						break;
						case "impact":
						setmat.scaleWithImpacts = true;
						break;
						case "grid":
						setmat.scaleWithMatchSize = true;
						break;
					}
					
				}
				
				
				
				
				// "param" also drives a float property between paramMin and paramMax, which
				// default to 0 and 1.
				object propertyTo = lt["param"];
				if (propertyTo is string)
				{
					setmat.setFloatProperty = true;
					setmat.floatProperty = (string)propertyTo;
					setmat.floatPropertyFrom = lt.GetValue("paramMin").OrDefault(0f);
					setmat.floatPropertyTo = lt.GetValue("paramMax").OrDefault(1f);
				}

				object staticAlphaObj = lt["staticalpha"];
				if(staticAlphaObj is double)
				{
					setmat.staticAlpha = (float)(double)staticAlphaObj;
				}
			}
		}

		/// <summary>
		/// Same color-source rules as the table form, plus "highwaysmooth", which only this string
		/// form recognizes.
		/// </summary>
		public void Add_SetMaterialColor(string target, string colorSource, GameObject go, Material targetMat)
		{
			SetMaterialColor setmat = setMaterialColorHolder.AddComponent<SetMaterialColor>();
			setmat.colorName = target;
			
			if (go != null)
			{
				setmat.targetGo = go;
			}
			else
			{
				setmat.materialTarget = targetMat;
			}
			
			// Same 11-character prefix rule as above: "blockcolor_2" selects block type 2.
			if (colorSource.StartsWith("blockcolor_")) // blockcolor_{number}
			{
				setmat.colorMode = SetMaterialColor.ColorMode.blockColor;
				
				int blockType = 0;
				int.TryParse(colorSource.Substring(11),out blockType);
				setmat.blockType = blockType;
			}
			else if (colorSource=="highwaysmooth")
			{
				setmat.colorMode = SetMaterialColor.ColorMode.smoothTrackColor;
			}
			else if(colorSource=="highwayinverted" || colorSource=="invertedhighway" || colorSource=="highway_inverted" || colorSource=="inverted_highway")
			{
				setmat.colorMode = SetMaterialColor.ColorMode.inverseTrackColor;
			}
			else // "highway"
			{
				setmat.colorMode = SetMaterialColor.ColorMode.trackColor;
			}
		}
		
		public void SetShaderColors(LuaTable table, GameObject go, Material targetMat = null)
		{
			// With no material given, the target object's shared renderer material is used, so
			// every object sharing that material changes.
			if (targetMat == null)
			{
				targetMat = go.GetComponent<Renderer>().sharedMaterial;
			}
			
			table.ForEachS((target, value) =>
			{
				if(target == "_EmissionColor")
				{
					try
					{
						// Emission colors only show when the _EMISSION keyword is on. A failure
						// here is logged and the color is still applied.
						targetMat.EnableKeyword ("_EMISSION");
					}
					catch(Exception e)
					{
						Debug.Log(e.ToString() + " oops. tried to enable _EMISSION keyword on shader:" + targetMat.shader.name );
					}
				}
				
				this.Add_SetMaterialColor(target, value, go, targetMat);
			});
		}
		
		private void LoadMesh(string meshpath, MeshSettings s = default(MeshSettings))
		{
			// Load mode requires a target object. An empty path loads nothing and raises no error.
			s.EnforceArg(true);
			
			if (!string.IsNullOrEmpty(meshpath))
			{
				meshpath = CodeEditor.absoluteAssetPath(meshpath, s.acceptWww);
				// The load is asynchronous into the first MeshFilter in the object or its
				// children. The completion message goes out when the loader finishes.
				Loader.instance.AsyncLoadMeshInto(meshpath, s.go.GetComponentInChildren<MeshFilter>(), s.hotloadHolder ?? this.defaultHotloadHolder, s.completionMessage, s.recalculateNormals, s.computeTangents, s.useSubmeshesWhenCombining);
			}
		}
		
		private Loader.MeshPointer GetMesh(string meshpath, MeshSettings s = default(MeshSettings))
		{
			// Get mode, so a completion message is rejected. The mesh is loaded synchronously, and
			// null is returned for an empty path.
			s.EnforceArg(false);
			
			if (!string.IsNullOrEmpty(meshpath))
			{
				meshpath = CodeEditor.absoluteAssetPath(meshpath, s.acceptWww);
				return Loader.instance.SyncLoadMesh(meshpath, s.useSuppliedNormals, s.useSubmeshesWhenCombining, s.computeTangents, true);
			}
			
			return null;
		}
		
		
		private void LoadMesh(object o, MeshSettings s = default(MeshSettings))
		{
			bool foundExisting = false;
			// The object forms route through ReadMesh. The reuse flag it reports is not needed by
			// these callers.
			this.ReadMesh(true, o, ref foundExisting, s);
		}
		
		private Loader.MeshPointer GetMesh(object o, MeshSettings s = default(MeshSettings))
		{
			bool foundExisting = false;
			return this.ReadMesh(false, o, ref foundExisting, s);
		}
		
		private Loader.MeshPointer ReadMesh(bool load, object o, ref bool builtMesh, MeshSettings s = default(MeshSettings), bool avoidDuplicatePointers = false)
		{
			// A table may give meshGo, mesh, meshmorph and normal, tangent and submesh options;
			// any other value is treated as the mesh or path itself. In load mode the result goes
			// into s.go, and in get mode a pointer is returned. builtMesh is set when the pointer
			// was already stored by StoreBuiltMesh.
			LuaTable infoTable = o as LuaTable;
			
			bool gotRecalculateNormals = false;
			bool stillNeedBuildComplete = false;

			object meshObject;
			object meshMorphObject;
			
			if (infoTable != null)
			{
				// meshGo overrides the target object, which is why EnforceArg only runs after the
				// table has been read.
				s.go = infoTable["meshGo"] as GameObject ?? s.go;
				meshObject = infoTable["mesh"];
				// A morph target is only read when there is an object to put the Morpher on.
				meshMorphObject = s.go == null? null : infoTable["meshmorph"];

				// Records whether normals were chosen explicitly, so morphing can default to
				// supplied normals only when the skin did not choose.
				if(infoTable.GetValue("calculateNormals").TryGetAs(ref s.recalculateNormals))
				{
					gotRecalculateNormals = true;
				}
				infoTable.GetValue("calculateTangents").TryGetAs(ref s.computeTangents);
				infoTable.GetValue("submeshesWhenCombining").TryGetAs(ref s.useSubmeshesWhenCombining);
			}
			else
			{
				meshObject = o;
				meshMorphObject = null;
			}
			
			s.EnforceArg(load);
			
			Loader.MeshPointer mp = null;
			
			string meshpath = meshObject as string;
			string meshmorphObject = meshMorphObject as string;
			
			Mesh mesh = null;
			// Get mode always reads synchronously. Load mode does so only when a morph needs both
			// meshes right away.
			bool readMeshNow = !load;
			
			// If there's at least one blend target, UnityEngine.Mesh is a type that Morpher.SetMesh accepts.
			Mesh blendTargetMesh = null;
			
			// A string morph target is loaded synchronously. Its completion message is suppressed,
			// because only the main mesh reports completion.
			if(meshmorphObject != null)	// mesh pointer or path to mesh pointer
			{
				var s2 = s;
				s2.completionMessage = null;
				
				if(!gotRecalculateNormals)
					s2.useSuppliedNormals = true;
				
				blendTargetMesh = this.GetMesh(meshmorphObject,s2).mesh;
			}
			else
			{
				blendTargetMesh = meshMorphObject as Mesh;
			}
			
			if(blendTargetMesh != null)
			{
				readMeshNow = true;
				
				if(!gotRecalculateNormals)
					s.useSuppliedNormals = true;
			}

			if (readMeshNow)
			{
				if (meshpath != null)
				{
					// The completion message is dropped from the synchronous read, because this
					// method sends it itself further down.
					var s3 = s;
					s3.completionMessage = null;
					mp = this.GetMesh(meshpath,s3);
					
					if(mp != null)
					{
						mesh = mp.mesh;
						
						// Marks that the pointer must still be matched against stored meshes
						// below; existing comment gives the reason.
						if(avoidDuplicatePointers)
						{
							// if we use a pointer, and don't use it in a way where it gets stored in a manager, that will increment referenceCount without decrementing it ever.
							// this would cause a memory leak. so we must avoid it.
							stillNeedBuildComplete = true;
						}
					}
				}
				else
				{
					mesh = meshObject as Mesh;
				}
				
				if (mesh==null)
				{
					return null;
				}
				
				if(blendTargetMesh != null)
				{
					// The Morpher blends from the main mesh to the target. "meshmorphOutGlobal"
					// publishes the component to Lua under that global name.
					var morph = s.go.AddComponent<Morpher>();
					
					object meshmorphOutGlobal = infoTable["meshmorphOutGlobal"];
					if(meshmorphOutGlobal != null)
					{
						infoTable.Owner[(string)meshmorphOutGlobal] = morph;
					}
					
					morph.SetMesh0(mesh);
					morph.SetMesh1(blendTargetMesh);
					morph.smoothSpeed = (float)infoTable.GetValue("meshmorphsmoothspeed").OrDefault(morph.smoothSpeed);
					
					// A missing or unknown morph type is logged and falls back to "intensity".
					string morphType = infoTable.GetValue("meshmorphtype").AsString;
					
					switch(morphType)
					{
						case "intensitysmooth":
							morph.morphMode = Morpher.MorphMode.intensitysmooth;
							break;
						case "intensitysmoothfall":
							morph.morphMode = Morpher.MorphMode.intensitysmoothfall;
							break;
						case "intensitysmoothrise":
							morph.morphMode = Morpher.MorphMode.intensitysmoothrise;
							break;
						case "intensity":
							morph.morphMode = Morpher.MorphMode.intensity;
							break;
						default:
							Debug.LogError("Invalid meshmorphtype '" + morphType + "', defaulting to 'intensity'.", s.go);
							morph.morphMode = Morpher.MorphMode.intensity;
							break;
					}
					
					if (load)
					{
						// The morph drives the first MeshFilter, and the pointer's client becomes
						// that filter. Clearing mp hands ownership to the filter and skips the
						// pointer handling below.
						MeshFilter filt = morph.targetFilter = s.go.GetComponentInChildren<MeshFilter>();
						
						if (mp != null)
						{
							mp.AddClient(filt);
							mp = null;	// null'ing it so we don't do the AddClient/Dispose logic later.
						}
					}
					else // pointer must be returned
					{
						// the original mesh variable could be the blendtarget mesh, in case we did blendtarget loading
						// don't use it, instead use the active mesh in the morph
						Mesh activeMesh = morph.m_Mesh;
						
						// When the Morpher's active mesh differs from the loaded one, that mesh is
						// returned instead, through the lookup or new pointer below.
						if(mesh != activeMesh)
						{
							mesh = activeMesh;
							mp = null;
						}
					}
				}
			}
			else if (meshpath != null)
			{
				// Asynchronous load. mesh stays null, so no completion message is sent here; the
				// loader sends it.
				LoadMesh(meshpath,s);
			}
			else
			{
				// Only load mode gets here, because get mode always takes the readMeshNow branch.
				mesh = meshObject as Mesh;
				
				if (mesh == null)
				{
					return null;
				}
				s.go.GetComponentInChildren<MeshFilter>().sharedMesh = mesh;
			}
			
			if(load)
			{
				// send mesh complete
				if (s.completionMessage != null && mesh != null)
				{
					// The completion message is sent only when the mesh is already in place.
					Loader.instance.SendCompletionMessage(s.go, s.completionMessage);
				}
			}
			else
			{
				if (mp == null || stillNeedBuildComplete)
				{
					// The same Mesh built earlier reuses its stored pointer, and builtMesh tells
					// BuildMesh not to store it a second time. Otherwise a new pointer is made for
					// a mesh that has none.
					Loader.MeshPointer alreadyBuilt = this.RetrieveBuiltMesh(mesh);
					
					if(alreadyBuilt != null)
					{
						mp = alreadyBuilt;
						builtMesh = true;
					}
					else if (mp == null) // if mp is null, we can recreate it here
					{
						mp = new Loader.MeshPointer(mesh, null);
					}
				}
			}
			
			return mp;
		}

		public void UpdateMeshMorphWeights(LuaTable table)
		{
			// Only meshes made by BuildMesh's "meshes" list have a MorpherMulti. Other meshes and
			// non-table weights are ignored, and the table is still disposed.
			Mesh mesh = table["mesh"] as Mesh;

			MorpherMulti mm;
			
			if(mesh != null && morpherMultisIndexedByBuiltMeshIndices!= null && morpherMultisIndexedByBuiltMeshIndices.TryGetValue(mesh, out mm))
			{
				object weightsValue = table["weights"];
				
				if(weightsValue != null && weightsValue is LuaTable)
				{
					var weights = LuaX.TableToFloats(weightsValue);
					mm.SetMorphWeights(weights);
				}
			}
			
			table.Dispose();
		}
		
		public Mesh BuildMesh(LuaTable table)
		{
			bool builtMesh = false;
			bool gotHandMadeMesh = false;
			
			// barycentricTangents means splitting vertices and writing barycentric tangents;
			// splitVertices splits without them.
			bool needToSplitVertices = table.GetValue("barycentricTangents").OrDefault(false);
			bool needSplitVertsWithoutTangents = table.GetValue("splitVertices").OrDefault(false);
			
			LuaValue dynValue = table.GetValue("dynamic");
			
			Mesh mesh;
			Loader.MeshPointer mp;

			//------ HANDMADE MESH BEGIN
			LuaTable meshesTable = table["meshes"] as LuaTable;

			// A "meshes" list builds a MorpherMulti on a new GameObject, and its output mesh
			// becomes the result. Otherwise a single mesh is read, or an empty mesh is created for
			// Lua to fill.
			if(meshesTable != null)
			{
				GameObject out_go = new GameObject();
				
				out_go.name = "_MorpherMulti";
				
				object meshesOutGlobal = table["meshesOutGlobal"];
				
				if(meshesOutGlobal != null)
				{
					// "meshesOutGlobal" publishes the holder object to Lua under that global name.
					table.Owner[(string)meshesOutGlobal] = out_go;
				}
				
				MeshFilter f = out_go.AddComponent<MeshFilter>();
				
				MeshRenderer mr = out_go.AddComponent<MeshRenderer>();
				mr.enabled = false;	// This turns on when Morpher.Update causes there to be at least two blend targets
				
				MorpherMulti mm = out_go.AddComponent<MorpherMulti>();

				Color[] meshColors = LuaX.TableToColors(table["meshcolors"]);
				
				List<MorpherMulti.MorphTarget> blendMeshes = new List<MorpherMulti.MorphTarget>(meshesTable.Length);
				
				// Each entry is loaded synchronously with the holder as target. A failed entry is
				// logged, reported to the skin through "LuaSkinError" and left out of the list.
				meshesTable.ForEachI((key,value) =>
				{
					Loader.MeshPointer meshPointer = this.GetMesh(value, new MeshSettings()
					{
						recalculateNormals = false,
						go = out_go
					});
				
					if (meshPointer != null)
					{
						blendMeshes.Add(new MorpherMulti.MorphTarget(meshPointer, null));
					}
					else
					{
						Debug.LogError("Failed loading mesh:"+value);
						Messenger<string>.Broadcast ("LuaSkinError", "Failed loading mesh:"+value);
					}
				});
				
				// With fewer than two loaded meshes, null is returned. The holder object made
				// above stays in the scene.
				if (blendMeshes.Count <= 1)
				{
					// This condition needed because a NullRef is thrown later if you only supply one mesh and splitVertices is false.
					return null;
				}				
				// Every blend mesh is split before Init, so they all share the same per-index
				// vertex layout. The flags are then cleared so the output mesh is not split again
				// below.
				if(needToSplitVertices || needSplitVertsWithoutTangents)
				{
					for(int i = 0; i < blendMeshes.Count; i++)
					{
						MorpherMulti.MorphTarget blendMesh = blendMeshes[i];
						SplitVertices(blendMesh.mp.mesh, needToSplitVertices);
						blendMeshes[i] = blendMesh;
					}
					
					// Manually mark finished; not intended for anyone else to see true because the tangents might not match the vertices anymore.
					needToSplitVertices = false;
					needSplitVertsWithoutTangents = false;
				}

				// The MorpherMulti becomes a client of every blend mesh pointer.
				for(int i = 0; i < blendMeshes.Count; i++)
				{
					blendMeshes[i].mp.AddClient(mm);
				}

				bool stay = (bool)table.GetValue("usesequentialmode").OrDefault(false);
				float speed = (float)table.GetValue("sequentialspeed").OrDefault(0.0f);
				MorpherMulti.SequentialMorphTypes morphType = MorpherMulti.SequentialMorphTypes.none;

				// Unknown or missing mode names leave sequential morphing off.
				switch(table.GetValue("sequentialmode").OrDefault(string.Empty))
				{
					case "loop":
						morphType = MorpherMulti.SequentialMorphTypes.sequential;
						break;
					case "intensityloop":
						morphType = MorpherMulti.SequentialMorphTypes.sequentialintensity;
						break;
					case "baycrowdloop":
						morphType = MorpherMulti.SequentialMorphTypes.sequentialcrowdwave;
						break;
					case "intensitymatch":
						morphType = MorpherMulti.SequentialMorphTypes.intensitymatch;
						break;
				}

				mm.Init(blendMeshes, meshColors, stay, speed, morphType);

				f.sharedMesh = mm.m_Mesh;
				mesh = mm.m_Mesh;
				mp = new Loader.MeshPointer(mesh, null);	// we still need a meshpointer to tell the Loader/SceneManager to call KillMesh later on (like when the mesh is no longer used, somewhere).
				gotHandMadeMesh = true;
				object recalcEveryFrame = table["recalculateNormalsEveryFrame"];
				
				if(recalcEveryFrame is bool)
				{
					mm.recalculateNormalsEveryFrame = (bool)recalcEveryFrame;
				}
				
				if (this.morpherMultisIndexedByBuiltMeshIndices == null)
				{
					this.morpherMultisIndexedByBuiltMeshIndices = new Dictionary<Mesh, MorpherMulti>();
				}

				// Indexed by the output mesh so UpdateMeshMorphWeights can find this component
				// from the Mesh returned to Lua.
				this.morpherMultisIndexedByBuiltMeshIndices[mesh] = mm;

			}
			//------ HANDMADE MESH END
			else
			{
				// Pointer reuse is requested here, so a mesh that was already built is not stored
				// twice.
				mp = this.ReadMesh(false, table, ref builtMesh, new MeshSettings(), true);
				
				if (mp != null)
				{
					mesh = mp.mesh;
				}
				else
				{
					// With no source mesh, an empty mesh is created for vertextable and the other
					// tables. "dynamic" defaults to true in that case.
					mesh = new Mesh();
					mp = new Loader.MeshPointer(mesh, null);
					
					if (dynValue.Type == LuaType.Nil)
					{
						dynValue = true;
					}
				}
			}
			
			if (dynValue.Type != LuaType.Nil && (bool)dynValue)
			{
				mesh.MarkDynamic();
			}
			
			// Supplying vertices counts as making the mesh here, so StoreBuiltMesh will destroy it
			// at level end.
			Vector3[] vertices = LuaX.OtoVector3s(table["vertextable"]);
			
			if (vertices != null)
			{
				gotHandMadeMesh = true;
				mesh.vertices = vertices;
			}
			
			Vector2[] uvtable = LuaX.TableToVector2s(table["uvtable"]);
			
			if (uvtable != null)
			{
				mesh.uv = uvtable;
			}
			
			Color[] colortable = LuaX.TableToColors(table["colortable"]);
			
			if (colortable != null)
			{
				mesh.colors = colortable;
			}
			
			object indecies = table["indextable"];
			int[] indextable = LuaX.TableToInts(indecies);
			
			if (indextable != null)
			{
				// An int[] value is taken as already 0-based. A Lua table is checked for any 0; if
				// there is none it is taken as 1-based and shifted down. {1,2,3} becomes {0,1,2},
				// while {0,1,2} stays as it is.
				if (!(indecies is int[]))	// Lua uses 1-indexing and this is a one-indexed array
				{
					// detects if you used zero-indexing. only lua table conversion provides one-indexing. return (lua) table will never be one-indexed
					bool is0Indexed = false;
					
					for (int j = 0; j < indextable.Length; j++)
					{
						if (indextable[j] == 0)
						{
							is0Indexed = true;
							break;
						}
					}
					
					if (is0Indexed == false)
					{
						for (int j = 0; j < indextable.Length; j++)
						{
							indextable[j]--;
						}
					}
				}
				
				mesh.triangles = indextable;
			}
			
			if (table.GetValue("calculatenormals").OrDefault(false))	// calculatenormals
			{
				mesh.RecalculateNormals();
			}
			
			var shapetotrackIndexObj = table["shapetotrack_at"];
			if(shapetotrackIndexObj is double)
			{
				// Lua node numbers start at 1, so shapetotrack_at 5 bends the mesh from ring index
				// 4.
				mp.mesh = ShapeMeshToTrack.ShapeMeshTT(mp.mesh, (int)((double)shapetotrackIndexObj - 1));
				gotHandMadeMesh = true;				
			}
			
			
			object recalculateBoundsObject = table["recalculatebounds"];
			// With "recalculatebounds" missing, bounds are recomputed only when new vertices were
			// given and the mesh was not shaped to the track; otherwise the flag decides.
			if((recalculateBoundsObject == null)?
			   (vertices != null && shapetotrackIndexObj == null) :
			   (bool)recalculateBoundsObject == true
			   )
			{
				mesh.RecalculateBounds();
			}
			
			// Find out if the read mesh should be split.
			if(needToSplitVertices || needSplitVertsWithoutTangents)
			{
				// Splitting comes after every other table has been applied, so the copied
				// positions and UVs are final.
				SplitVertices(mesh, needToSplitVertices);
			}
			
			// Find out if the read mesh should be stored in a SceneManager.
			if (!builtMesh)
			{
				// Stored only when the pointer did not come from managedMeshes. Lifetime is
				// managed here only for meshes made or reshaped in this method.
				StoreBuiltMesh(mp, gotHandMadeMesh);
				// If the vertices get replaced, it's presumed to be a loop closure and the mesh should be destroyed at the end of the level.
				// Or, if they're generating their own mesh by Lua code, then it should destroy it at the end of the level.
			}
			
			table.Dispose();
			return mesh;
		}




		
		/// <summary>
		/// A vector-like value sets a fixed scale. A table with min and max, each defaulting to
		/// one, adds ScaleDynamic to move between them, unless they are equal, which gives a fixed
		/// scale.
		/// </summary>
		public static void SetScale(object arg, GameObject go)
		{
			LuaTable lt = arg as LuaTable;
			
			if (lt != null)
			{
				lt = lt.NewReference();
			}
			
			Vector3 scale = new Vector3();
			
			if (LuaX.TryReadVector3(arg, ref scale))
			{
				go.transform.localScale = scale;
				
				if (lt != null)
				{
					lt.Dispose();
				}
				return;
			}
			
			Vector3 min = LuaX.GetVector3(lt, "min", Vector3.one);
			Vector3 max = LuaX.GetVector3(lt, "max", Vector3.one);
			
			if (lt != null)
			{
				lt.Dispose();
			}
			
			if (min == max)
			{
				go.transform.localScale = min;
				return;
			}
			
			ScaleDynamic sd = go.AddComponent<ScaleDynamic>();
			
			sd.scaleOrig = min;
			sd.scaleTo = max;
		}
		
		public static void ApplyTransform(LuaTable table, GameObject go)
		{
			// Accepts both short and long key names, trying "pos" before "position" and "rot"
			// before "rotation".
			go.transform.localPosition = LuaX.OToVector3(table["pos"] ?? table["position"]);
			go.transform.localRotation = LuaX.OtoQuaternion(table["rot"] ?? table["rotation"]);
			
			object scaleValue = table["scale"];
			
			if (scaleValue != null)
			{
				SetScale(scaleValue, go);
			}
			
			string lookAt = table.GetValue("lookat").AsString;
			
			if (lookAt != null)
			{
				// "start" aims at the first ring and "camera" keeps facing the camera. Any other
				// string aims at the last ring.
				LookAtPos lookAtPos = go.AddComponent<LookAtPos>();
				
				switch (lookAt)
				{
					case "start":
						lookAtPos.target = Highway.Instance.rings[0].pos;
						break;
					case "camera":
						lookAtPos.lookAtCamera = true;
						break;
					default:
						lookAtPos.target = Highway.Instance.rings[Highway.Instance.rings.Length - 1].pos;
						break;
				}
			}
		}
		
		private GameObject BuildGameObject(LuaTable table)
		{
			return BuildGameObject(table, null);
		}
		
		/// <summary>
		/// Picks a source in this order: assetBundle, prefabName (a prototype first, then
		/// Resources), prefab (copied) and go (used as it is); otherwise a new object with a mesh
		/// filter and renderer. Placement, layer, materials, shadows, thrusters, mesh, colliders
		/// and child objects are then applied from the same table.
		/// </summary>
		private GameObject BuildGameObject(LuaTable table, string completionMessage, int defaultLayer = 11)
		{
			bool usesPrefab = false;
			bool isSuppliedObject = false;
			GameObject go = null;
			
			object assetBundleValue = table["assetBundle"];
			object objectValue = table["prefabName"];
			
			if (assetBundleValue is string)
			{
				objectValue = assetBundleValue;
				usesPrefab = true;
				
				string bundlePath = CodeEditor.absoluteAssetPath((string)objectValue, false);
				GameObject loadedObject = Loader.instance.SyncLoadAssetBundle(bundlePath);
				
				// A bundle object is used only if the sandbox check accepts it.
				if (LuaSandbox.CheckLoadedObject(loadedObject))
				{
					go = loadedObject;
				}
			}
			else if (objectValue is string)
			{
				usesPrefab = true;
				
				string prefabName = (string)objectValue;
				GameObject source = instance.prototypes.ContainsKey(prefabName) ? instance.prototypes[prefabName].go : (GameObject)Resources.Load(prefabName);
				
				if (source != null)
				{
					// The source must have at least one child. The copy's first child gets a
					// MeshReferencer that points back at the source's first child.
					GameObject sourceChild = source.transform.GetChild(0).gameObject;
					go = Instantiate<GameObject>(source);
					go.SetActive(true);
					go.transform.GetChild(0).gameObject.AddComponent<MeshReferencer>().sourceGo = sourceChild;
				}
			}
			else if ((go = (GameObject)table["prefab"]) != null)
			{
				go = Instantiate<GameObject>(go);
				usesPrefab = true;
				isSuppliedObject = true;
			}
			else if ((go = (GameObject)table["go"]) != null)
			{
				usesPrefab = true;
				isSuppliedObject = true;
			}
			else
			{
				go = new GameObject("RenderedObject", typeof(MeshFilter), typeof(MeshRenderer));
			}
			
			objectValue = table["goOutGlobal"];
			
			if (objectValue != null)
			{
				table.Owner[(string)objectValue] = go;
			}
			
			// Position is always assigned, even when the table has no "pos".
			go.transform.localPosition = LuaX.OToVector3(table["pos"]);
			
			objectValue = table["scale"];
			
			// Only a table value is used; a plain number for scale is skipped here.
			if (objectValue is LuaTable)
			{
				SetScale((LuaTable)objectValue, go);
			}
			
			objectValue = table["lookat"];
			
			if (objectValue is string)
			{
				LookAtPos lookAtPos = go.AddComponent<LookAtPos>();
				
				switch ((string)objectValue)
				{
					case "start":
						lookAtPos.target = Highway.Instance.rings[0].pos;
						break;
					case "camera":
						lookAtPos.lookAtCamera = true;
						break;
					default:
						lookAtPos.target = Highway.Instance.rings[Highway.Instance.rings.Length - 1].pos;
						break;
				}
			}
			
			objectValue = table["transform"];
			
			if (objectValue is LuaTable)
			{
				ApplyTransform((LuaTable)objectValue, go);
			}
			
			LuaValue luaValue = table.GetValue("layer");
			int layer = luaValue.OrDefault(defaultLayer);
			
			// Unity layers run from 0 to 31. A value such as 40 is logged and leaves the object's
			// current layer.
			if (layer >= 0 && layer <= 31)
			{
				go.layer = layer;
			}
			else
			{
				Debug.LogWarning("skin error warning. tried to use out of bounds layer:" + layer);
			}
			
			Material material = table["material"] as Material;
			
			if (material != null)
			{
				go.GetComponent<Renderer>().sharedMaterial = material;
			}
			else
			{
				LuaTable materialsTable = table["materials"] as LuaTable;
				
				if (materialsTable != null)
				{
					List<Material> materials = new List<Material>(materialsTable.Length);
					
					// Each entry is either a Material or a table assembled for this object. Other
					// entries are skipped, and the order that remains becomes the renderer's
					// material slots.
					foreach (object entry in LuaX2.IntKeys(materialsTable))
					{
						Material entryMaterial = entry as Material;
						
						if (entryMaterial != null)
						{
							materials.Add(entryMaterial);
						}
						
						LuaTable entryTable = entry as LuaTable;
						
						if (entryTable != null)
						{
							materials.Add(AssembleMaterial(entryTable, go));
						}
					}
					
					go.GetComponent<Renderer>().sharedMaterials = materials.ToArray();
					materialsTable.Dispose();
				}
				else if (!usesPrefab)
				{
					// An object built here has no material yet, so one is assembled from this same
					// table.
					go.GetComponent<Renderer>().sharedMaterial = AssembleMaterial(table, go);
				}
				else
				{
					Renderer renderer = go.GetComponentInChildren<Renderer>();
					// Prefab materials are replaced unless prefabKeepExistingMaterial is true. A
					// supplied object without a "shader" key also keeps its own material by
					// default.
					bool keepExistingMaterial = false;
					
					objectValue = table["prefabKeepExistingMaterial"];
					
					if (objectValue is bool)
					{
						keepExistingMaterial = (bool)objectValue;
					}
					else if (isSuppliedObject && !table.ContainsKey("shader"))
					{
						keepExistingMaterial = true;
					}
					
					if (!keepExistingMaterial && renderer != null)
					{
						renderer.sharedMaterial = AssembleMaterial(table, renderer.gameObject);
					}
				}
			}
			
			// Shadow flags are applied only to objects built here, not to prefabs.
			if (!usesPrefab)
			{
				objectValue = table["shadowcaster"];
				
				if (objectValue is bool)
				{
					go.GetComponent<Renderer>().castShadows = (bool)objectValue;
				}
				
				objectValue = table["shadowreceiver"];
				
				if (objectValue is bool)
				{
					go.GetComponent<Renderer>().receiveShadows = (bool)objectValue;
				}
			}
			
			objectValue = table["thrusters"];
			
			if (objectValue is LuaTable)
			{
				LuaTable thrusterTable = (LuaTable)objectValue;
				GameObject mainThrusterGo = null;
				Thruster thruster = null;
				MeshRenderer thrusterRenderer = null;
				
				object instancesValue = thrusterTable["instances"];
				
				if (instancesValue is LuaTable)
				{
					foreach (object thrusterInstance in LuaX2.IntKeys((LuaTable)instancesValue))
					{
						if (!(thrusterInstance is LuaTable))
						{
							continue;
						}
						
						// The first instance table creates the "Main Thruster" child with its
						// material, layer and Thruster settings. Later instances make clones that
						// share its material and follow the main thruster. Entries that are not
						// tables are skipped.
						if (mainThrusterGo == null)
						{
							mainThrusterGo = new GameObject("Main Thruster");
							mainThrusterGo.transform.parent = go.transform;
							mainThrusterGo.AddComponent<MeshFilter>();
							thrusterRenderer = mainThrusterGo.AddComponent<MeshRenderer>();
							
							Material thrusterMaterial = thrusterTable["material"] as Material;
							
							if (thrusterMaterial != null)
							{
								thrusterRenderer.sharedMaterial = thrusterMaterial;
							}
							else
							{
								luaValue = thrusterTable.GetValue("shader");
								// Shader name and fallback material used when neither a material
								// nor a shader is given.
								ApplyMaterial(luaValue.OrDefault("VertexColorUnlitTinted"), mainThrusterGo, "RailedObject_Default");
							}
							
							Material sharedMaterial = thrusterRenderer.sharedMaterial;
							luaValue = thrusterTable.GetValue("renderqueue");
							sharedMaterial.renderQueue = luaValue.OrDefault(thrusterRenderer.sharedMaterial.renderQueue);
							
							luaValue = thrusterTable.GetValue("layer");
							layer = luaValue.OrDefault(mainThrusterGo.layer);
							
							if (layer >= 0 && layer <= 31)
							{
								mainThrusterGo.layer = layer;
							}
							else
							{
								Debug.LogWarning("skin error warning. thruster tried to use out of bounds layer:" + layer);
							}
							
							thruster = mainThrusterGo.AddComponent<Thruster>();
							thruster.extrusionPoints = LuaX.TableToVector3s(thrusterTable["crossSectionShape"]);
							// Extrusion defaults: 22 rings, stretch -0.1 and an update every 0.025
							// seconds.
							thruster.numRings = thrusterTable.GetValue("extrusions").OrDefault(22);
							thruster.ringSeparation = thrusterTable.GetValue("stretch").OrDefault(-0.1f);
							thruster.extrusionColorScalers = LuaX.TableToFloats(thrusterTable["perShapeNodeColorScalers"]);
							thruster.updateInterval = thrusterTable.GetValue("updateseconds").OrDefault(0.025f);
							
							ApplyTransform((LuaTable)thrusterInstance, mainThrusterGo);
							
							object colorScalerValue = thrusterTable["colorscaler"];
							
							// colorscaler is either one number or a close/far pair; the pair is
							// used only when both are numbers.
							if (colorScalerValue != null)
							{
								if (colorScalerValue is double)
								{
									thruster.colorScaler = (float)(double)colorScalerValue;
								}
								else if (colorScalerValue is LuaTable)
								{
									LuaTable colorScalerTable = (LuaTable)colorScalerValue;
									object closeValue = colorScalerTable["close"];
									object farValue = colorScalerTable["far"];
									
									if (closeValue is double && farValue is double)
									{
										thruster.nearColorScaler = (float)(double)closeValue;
										thruster.distantColorScaler = (float)(double)farValue;
									}
								}
							}
							
							thruster.sizeFalloffScaler = thrusterTable.GetValue("sizefalloff").OrDefault(thruster.sizeFalloffScaler);
							thruster.minAllowedSize = thrusterTable.GetValue("minrenderedsize").OrDefault(thruster.minAllowedSize);
							thruster.Init();
						}
						else
						{
							GameObject cloneGo = new GameObject("thruster clone");
							cloneGo.transform.parent = go.transform;
							cloneGo.layer = mainThrusterGo.layer;
							cloneGo.AddComponent<MeshFilter>();
							cloneGo.AddComponent<MeshRenderer>().sharedMaterial = thrusterRenderer.sharedMaterial;
							cloneGo.AddComponent<ThrusterClone>().thrusterParent = thruster;
							ApplyTransform((LuaTable)thrusterInstance, cloneGo);
						}
					}
				}
			}
			
			if (!usesPrefab)
			{
				// Objects built here get their mesh loaded asynchronously, and completion is
				// reported by the loader. Without a mesh the completion message is broadcast at
				// once and requires a listener.
				if (table.ContainsKey("mesh"))
				{
					LoadMesh((object)table, new MeshSettings(go, completionMessage));
				}
				else if (completionMessage != null)
				{
					Messenger<GameObject>.Broadcast(completionMessage, go, MessengerMode.REQUIRE_LISTENER);
				}
			}
			
			objectValue = table["collision"];
			
			if (objectValue is string)
			{
				switch ((string)objectValue)
				{
					// "mesh" also adds MakeSureMeshGetsAssignedToCollider, which matters when the
					// mesh arrives asynchronously.
					case "mesh":
						go.AddComponent<MeshCollider>();
						go.AddComponent<MakeSureMeshGetsAssignedToCollider>();
						break;
					case "box":
						go.AddComponent<BoxCollider>();
						break;
					case "sphere":
						go.AddComponent<SphereCollider>();
						break;
				}
			}
			
			objectValue = table["childobjects"];
			
			if (objectValue is LuaTable)
			{
				foreach (object child in LuaX2.IntKeys((LuaTable)objectValue))
				{
					if (child is LuaTable)
					{
						// Children are built recursively with the default layer 11 and no
						// completion message, then parented to this object.
						BuildGameObject((LuaTable)child).transform.parent = go.transform;
					}
				}
			}
			
			return go;
		}
		
		public void RepeatObject(LuaTable table)
		{
			// Does nothing unless prefabName is a string. A prototype is preferred over a
			// Resources asset with the same name.
			object objectValue = table["prefabName"];
			
			if (!(objectValue is string))
			{
				return;
			}
			
			string prefabName = (string)objectValue;
			GameObject proto = null;
			
			if (instance.prototypes.ContainsKey(prefabName))
			{
				proto = instance.prototypes[prefabName].go;
			}
			
			if (proto == null)
			{
				proto = (GameObject)Resources.Load(prefabName);
			}
			
			if (proto != null)
			{
				GameObject repeaterGo = new GameObject("repeater " + prefabName);
				RepeatedObjectManager manager = repeaterGo.AddComponent<RepeatedObjectManager>();
				
				int[] nodes = null;
				objectValue = table["nodes"];
				if (objectValue is LuaTable)
				{
					nodes = LuaX.TableToInts(objectValue);
				}
				
				Vector3[] offsets = null;
				objectValue = table["offsets"];
				if (objectValue is LuaTable)
				{
					offsets = LuaX.TableToVector3s(objectValue);
				}
				
				Vector3[] scales = null;
				objectValue = table["scales"];
				if (objectValue is LuaTable)
				{
					scales = LuaX.TableToVector3s(objectValue);
				}
				
				Vector3[] rotations = null;
				objectValue = table["rotations"];
				if (objectValue is LuaTable)
				{
					rotations = LuaX.TableToVector3s(objectValue);
				}
				
				// Defaults are 5 copies and a render-behind distance of 10.
				int count = table.GetValue("count").OrDefault(5);
				int renderBehindDistance = table.GetValue("renderBehindDistance").OrDefault(10);
				
				manager.Init(proto, count, renderBehindDistance, nodes, offsets, scales, rotations);
			}
		}
		
		public void BatchRenderEveryFrame(LuaTable table)
		{
			LuaX.BatchRenderEveryFramee(table);
		}
		
		public void CreateSpriteBatch(LuaTable table)
		{
			LuaX.BatchSprites(table);
		}
		
		public void AddForest(LuaTable table)
		{
			// The serialized table acts as the parameter signature, so any change to it rebuilds
			// the forest on the next run.
			var mainKSCode = LuaX.TableToString_Recursive(table);
			var globalName = UniqueName((string)table["globalName"], "forest");
			
			if (!CreationNeeded(globalName, mainKSCode))
			{
				return;
			}
			
			Killswitch killSwitch = new Killswitch(globalName, mainKSCode, LuaController.lua);
			killSwitch.go = new GameObject(globalName);
			
			Forest forest = killSwitch.go.AddComponent<Forest>();
			forest.treePrefabs = new List<GameObject>();
			
			LuaTable trees = table["trees"] as LuaTable;
			
			if (trees != null)
			{
				forest.treePrefabs.Capacity = table.Length;
				// Each table entry in "trees" is built as a GameObject and used as a tree prefab;
				// entries of other types are skipped.
				forest.treePrefabs.AddRange(trees.IPairs.OfType<LuaTable>().Select(t => BuildGameObject(t)));
			}
			
			forest.objectorder = table.GetValue("objectorder").OrDefault("random");
			forest.minspacing = table.GetValue("minspacing").OrDefault(1000);
			forest.maxspacing = table.GetValue("maxspacing").OrDefault(3000);
			
			forest.offsetPairs = new List<V3Pair>();
			
			LuaTable offsets = table["offsets"] as LuaTable;
			
			if (offsets != null)
			{
				// {min={0,0,0}, max={10,0,0}} gives v1 (0,0,0) and v2 (10,0,0). A plain vector
				// {5,0,0} gives (5,0,0) for both, and a missing max copies min.
				offsets.ForEachI((i, value) =>
				{
					V3Pair pair = default(V3Pair);
					LuaTable offsetTable = value as LuaTable;
					object minValue;
					
					if (offsetTable != null && (minValue = offsetTable["min"]) != null)
					{
						pair.v1 = LuaX.OToVector3(minValue);
						pair.v2 = LuaX.OToVector3(offsetTable["max"], pair.v1);
						offsetTable.Dispose();
					}
					else
					{
						pair.v1 = pair.v2 = LuaX.OToVector3(value);
					}
					
					forest.offsetPairs.Add(pair);
				});
			}
			
			forest.offsetorder = table.GetValue("offsetorder").OrDefault("random");
			forest.collisiontest = table.GetValue("collisiontest").OrDefault(true);
			forest.trackpositioncolorproperty = table.GetValue("trackpositioncolorproperty").AsString;
			forest.numrendered = table.GetValue("numrendered").OrDefault(50);
		}
		
		public LuaTable GetHighwayColor()
		{
			// Components are stored under both r/g/b/a and 1..4, so Lua can read the color either
			// way.
			LuaTable ret = LuaController.lua.NewTable(4, 4);
			Color color = GlobalColors.HighwayColor;
			
			ret.RawSetValue("r", color.r);
			ret.RawSetValue("g", color.g);
			ret.RawSetValue("b", color.b);
			ret.RawSetValue("a", color.a);
			
			ret.RawSetValue(1, color.r);
			ret.RawSetValue(2, color.g);
			ret.RawSetValue(3, color.b);
			ret.RawSetValue(4, color.a);
			
			return ret;
		}
		
		public void SetBackgroundColor(object arg)
		{
			// Unreadable values are ignored; a readable color switches the main camera to a
			// solid-color background.
			Color color = new Color();
			
			if (LuaX.TryReadColor(arg, ref color))
			{
				Camera.main.backgroundColor = color;
				Camera.main.clearFlags = CameraClearFlags.SolidColor;
			}
		}
		
		#region RAILEDOBJECTS
		public void UpdateLight(LuaTable table)
		{
			// The index is the 0-based position CreateLight returned. Missing or out-of-range
			// values are logged and the table is not disposed.
			int lightIndex = ((LuaTable)table).GetValue("light").OrDefault(-1);
			
			if (builtLights == null || lightIndex >= builtLights.Count || lightIndex < 0)
			{
				Debug.LogError("UpdateLight: Invalid light specified.");
				return;
			}
			
			Light light = builtLights[lightIndex];
			
			LuaTable transformT = table["transform"] as LuaTable;
			
			if (transformT != null)
			{
				ApplyTransform(transformT, light.gameObject);
			}
			
			object colorSettings = table["color"];
			
			if (colorSettings != null)
			{
				// With a target object holding a Light, a readable color sets it directly, and a
				// color-source table animates it through SetMaterialColor.
				this.Add_SetMaterialColor(null, colorSettings, light.gameObject, null);
			}
			
			light.intensity = (float)((LuaTable)table).GetValue("intensity").OrDefault(light.intensity);
			light.range = (float)((LuaTable)table).GetValue("range").OrDefault(light.range);

			LuaTable shadowSettingsT = table["shadows"] as LuaTable;
			
			if (shadowSettingsT != null)
			{
				SetLightShadowParameters(shadowSettingsT, light);
				shadowSettingsT.Dispose();
			}
			
			table.Dispose();
		}
		
		/// <summary>
		/// Unknown or missing shadow types give no shadows. The other values keep the light's
		/// current settings when missing. The table passed in is disposed here.
		/// </summary>
		void SetLightShadowParameters(LuaTable table, Light light)
		{
			string lightShadowsSetting = table["type"] as string;

			switch (lightShadowsSetting)
			{
			case "soft":
			case "Soft":
				light.shadows = LightShadows.Soft;
				break;
			case "hard":
			case "Hard":
				light.shadows = LightShadows.Hard;
				break;
			default:
				light.shadows = LightShadows.None;
				break;
			}
			
			light.shadowStrength = (float)table.GetValue("strength").OrDefault(light.shadowStrength);
			light.shadowBias = (float)table.GetValue("bias").OrDefault(light.shadowBias);
			light.shadowSoftness = (float)table.GetValue("softness").OrDefault(light.shadowSoftness);
			light.shadowSoftnessFade = (float)table.GetValue("softnessfade").OrDefault(light.shadowSoftnessFade);
			
			table.Dispose();
		}
		
		/// <summary>
		/// Returns the new light's position in builtLights, which is the number handed back to Lua.
		/// </summary>
		int StoreLight(Light light)
		{
			if (this.builtLights == null)
				this.builtLights = new List<Light>();
			
			this.builtLights.Add(light);
			
			return this.builtLights.Count - 1;
		}
		
		public double CreateLight(LuaTable table)
		{
			var mainKSCode = LuaX.TableToString_Recursive(table);
			var globalName = UniqueName((string)table["globalName"], "light");
			
			if (CreationNeeded(globalName, mainKSCode))
			{
				Killswitch killSwitch = new Killswitch(globalName, mainKSCode, LuaController.lua);
				
				killSwitch.go = new GameObject(globalName);
				
				GameObject all = killSwitch.go;
				
				
				var railOffsetObj = table.GetValue("railoffset");
				
				// A numeric railoffset attaches the object to the highway with ringOffset =
				// railoffset / 3, so 6 becomes 2. A nonzero tiltsmoother also enables smooth
				// tilting.
				if(railOffsetObj.Type == LuaType.Number)
				{
					AttachToHighway attheh = all.AddComponent<AttachToHighway>();
					float railOffset = (float)railOffsetObj;
					attheh.ringOffset = railOffset / 3f;
					attheh.followWavingWaterSurface = table.GetValue("floatonwaterwaves").OrDefault(false);
                    attheh.smoothTiltSpeed = table.GetValue("tiltsmoother").OrDefault(0f);
                    if (attheh.smoothTiltSpeed != 0f) attheh.smoothTilting = true;
				}
				// The Light sits on a child, so the transform is relative to the highway
				// attachment on the parent.
				GameObject go = new GameObject(globalName);
				go.transform.parent = all.transform;
				
				LuaTable transformT = table["transform"] as LuaTable;
				
				if (transformT != null)
				{
					ApplyTransform(transformT, go);
				}
				
				Light light = go.AddComponent<Light>();
				
				string t = table["type"] as string;
				
				// Only "directional" gives a directional light; any other type, or none, gives a
				// point light.
				if ((t == "directional"))
				{
					light.type = LightType.Directional;
				}
				else
				{
					light.type = LightType.Point;
				}
				
				
				
				var light_colorObj = table["color"];
				if(light_colorObj != null)
				{
					this.Add_SetMaterialColor(null, light_colorObj, go, null);
				}
				
				// set render mode
				switch (table["mode"] as string)
				{
					case "pixel":
					light.renderMode = LightRenderMode.ForcePixel;
					break;
					case "vertex":
					light.renderMode = LightRenderMode.ForceVertex;
					break;
					case "auto":
					light.renderMode = LightRenderMode.Auto;
					break;
				}
				
				// Intensity defaults to 0.5. Range keeps Unity's default when it is missing.
				light.intensity = (float)table.GetValue("intensity").OrDefault(0.5f);
				light.range = (float)table.GetValue("range").OrDefault(light.range);
				
				LuaTable shadowSettingsT = table["shadows"] as LuaTable;
				
				if (shadowSettingsT != null)
				{
					SetLightShadowParameters(shadowSettingsT, light);
				}
				else
				{
					light.shadows = LightShadows.None;
				}
				
				light.cullingMask = this.defaultLight.cullingMask;
				
				return this.StoreLight(light);
			}
			
			// When nothing was rebuilt, the index of the earlier run's light is returned. IndexOf
			// gives -1 if it is not in builtLights; 0 is returned when no earlier light exists.
			Killswitch existing = LuaController.lua[globalName] as Killswitch;
			
			if (existing != null && existing.go != null && this.builtLights != null)
			{
				return this.builtLights.IndexOf(existing.go.GetComponentInChildren<Light>());
			}
			
			return 0;
		}
		
		public GameObject CreatePrototype(LuaTable table)
		{
			// Both names create the same kind of object through CreateObject.
			return this.CreateObject(table);
		}
		
		public GameObject CreateObject(LuaTable table)
		{
			// Returns null when an identical object from the previous run is reused, and the new
			// root object otherwise.
			var mainKSCode = LuaX.TableToString_Recursive(table);
			var globalName = UniqueName((string)table["globalName"], "ro");
			var name = table.GetValue("name").AsString;
			
			if (CreationNeeded(globalName, mainKSCode))
			{
				Killswitch killSwitch = new Killswitch(globalName, mainKSCode, LuaController.lua);

				killSwitch.go = new GameObject(globalName);
				
				object goObject;
				
				goObject = table["gameobject"];
				
				if (goObject is LuaTable)
				{
					this.BuildGameObject((LuaTable)goObject).transform.parent = killSwitch.go.transform;
				}
				
				goObject = table["railoffset"];
				
				// Same highway attachment rules as CreateLight: a numeric railoffset divided by 3,
				// floatonwaterwaves and tiltsmoother.
				if (goObject is Double)
				{
					AttachToHighway atttrh = killSwitch.go.AddComponent<AttachToHighway>();
					float railOffset = (goObject is Double)? (float)(Double)goObject : 0;
					atttrh.ringOffset = railOffset / 3f;
					goObject = table["floatonwaterwaves"];
					atttrh.followWavingWaterSurface = (goObject != null) && (goObject is bool) && ( (bool)goObject != false);
					goObject = table["tiltsmoother"];
					atttrh.smoothTiltSpeed = (goObject == null || !(goObject is Double)) ? 0f : (float)(Double)goObject;

					if (atttrh.smoothTiltSpeed != 0) atttrh.smoothTilting = true;
				}
				else
				{
					// place prototype on track node
					
					int trackNode = -1;
					
					goObject = table["tracknode"];
					
					if (goObject is Double)
					{
						trackNode = (int)(Double)goObject;
					}
					else if (goObject is string)
					{
						switch ((string)goObject)
						{
							case "End":
							case "END":
							case "end":
								trackNode = Highway.Instance.rings.Length - 1;
								break;
							case "Start":
							case "START":
							case "start":
								trackNode = 0;
								break;
						}
						
					}
					
					// Only positive nodes move the object, capped at the last ring. 9999 on a
					// 500-ring track means ring 499, and "start" or 0 leaves it at the origin.
					if (trackNode > 0)	// 0 is default
					{
						trackNode = Math.Min(Highway.Instance.rings.Length - 1, trackNode);
						
						TrackServer.Node node = Highway.Instance.rings[trackNode];
						killSwitch.go.transform.localPosition = node.pos;
						killSwitch.go.transform.localRotation = node.rot;
					}
				}
				
				// Storing the root under "name" lets later BuildGameObject, RepeatObject or
				// CreateRepeatedMeshRail calls copy it by prefabName.
				if (name != null)	// if this thing has a name, add it to prototypes where class creation code can look for it.
				{
					StorePrototype(killSwitch.go, name);
				}
			
				goObject = table["shapetotrack_at"];
					
				if (goObject is Double)
				{
					MeshFilter filter = killSwitch.go.GetComponentInChildren<MeshFilter>();
					// Lua node numbers start at 1, so the ShapeMeshToTrack component gets the
					// value minus one for the first MeshFilter found.
					filter.gameObject.AddComponent<ShapeMeshToTrack>().Init(filter, (int)((Double)goObject - 1));
				}
					
				goObject = table["active"];
				
				if (goObject is bool)
				{
					killSwitch.go.SetActive((bool)goObject);
				}
				
				goObject = table["visible"];
				
				if (goObject is bool)
				{
					var visible = (bool)goObject;
					
					// Only false changes anything: every renderer under the object is disabled,
					// while true leaves them as they are.
					if (visible == false)
					{
						var renderers = killSwitch.go.GetComponentsInChildren<Renderer>();
						
						foreach (var r in renderers)
						{
							r.enabled = visible;
						}
					}
				}
				return killSwitch.go;
			}
			
			return null;
		}
		
		public GameObject CreateRailedObject(LuaTable table)
		{
			return this.CreateObject(table);
		}
		
		public void CreateRail(LuaTable table)
		{
			// Elapsed time is logged at the end.
			float st = Time.realtimeSinceStartup;

			string globalName = UniqueName((string)table["globalName"], "rail");

			Vector2 positionOffset = LuaX.OToVector2(table["positionOffset"]);
			Vector2[] shape = LuaX.TableToVector2s(table["crossSectionShape"]);
			string texPath = (string)table.GetValue("texture").AsString;
			string uvModeAsStr = (string)table.GetValue("textureMode").AsString;
			string colorMode = (string)table.GetValue("colorMode").AsString;
			int stretch = (int)table.GetValue("stretch").OrDefault(1);
			int ringSpan = (int)table.GetValue("ringSpan").OrDefault(500);
			Color? color = LuaX.OasColor(table["color"]);
			bool flatten = (bool)table.GetValue("flatten").OrDefault(false);
			
			float[] colorScalers = LuaX.TableToFloats(table["perShapeNodeColorScalers"]);
			string shaderPath = (string)table.GetValue("shader").AsString;
			int renderQueue = (int)table.GetValue("renderqueue").OrDefault(2000);
			int layer = (int)table.GetValue("layer").OrDefault(11);

			// Rails skip the CreationNeeded check and are built on every call. The killswitch
			// parameter string is just the name plus a fixed suffix.
			Killswitch killSwitch = new Killswitch(globalName, (globalName + "allParamsproxy"), LuaController.lua);
			killSwitch.go = new GameObject(globalName);
			
			killSwitch.go.AddComponent<MeshFilter>();
			MeshRenderer rr = killSwitch.go.AddComponent<MeshRenderer>();
			
			Rail_Scripted r = killSwitch.go.AddComponent<Rail_Scripted>();
			killSwitch.go.layer = layer;


			object materialObj = 
				table["material"];

			// A material entry or allowfullmaterialoptions selects full material assembly.
			// Otherwise only a shader path is used, with "Rail_Default" as fallback, and the
			// options further down adjust it.
			bool supportsFullMaterial = 
				materialObj != null
				|| (bool)table.GetValue("allowfullmaterialoptions").OrDefault(false);
			
			if (supportsFullMaterial)
			{
				rr.sharedMaterial =
					
					materialObj as Material 
					?? 	AssembleMaterial((materialObj as LuaTable) ?? table);
			}
			else
			{
				this.ApplyMaterial(shaderPath, killSwitch.go, "Rail_Default");
			}
			
			
			Vector3? perpendicular = LuaX.OasVector3(table["skyScreen_TrackOffset"]);
			Vector3? skyScreen_FixedTrackOffset = LuaX.OasVector3(table["skyScreen_FixedTrackOffset"]);
			
			// Either offset registers the rail with the sky screen setter, so it is drawn as part
			// of the background.
			if ((skyScreen_FixedTrackOffset != null) || (perpendicular != null)) // Add skyscreen capabilities
			{
				skyscreenSetter.AddRenderer(rr, perpendicular, skyScreen_FixedTrackOffset);
			}

			table.GetValue("ignoretrackscale").TryGetAs(ref r.ignoreTrackScaler);

			r.ringSpacing = stretch;
			r.ringSpan = ringSpan;
			
			if (color.HasValue)
			{
				r.staticModeColor =  (UnityEngine.Color)color;
			}
			
			switch (colorMode)
			{
				case "highwayinverted":
					r.vertexcolormode = Rail_Scripted.COLORMODE.HIGHWAYSCALEDINVERTED;
					break;
				case "static":
					r.vertexcolormode = Rail_Scripted.COLORMODE.STATIC;
					break;
				case "aurora":
					r.vertexcolormode = Rail_Scripted.COLORMODE.AURORA;
					break;
				case "highwayflat":
					r.vertexcolormode = Rail_Scripted.COLORMODE.HIGHWAYFLAT;
					break;
                case "trackposition":
                    r.vertexcolormode = Rail_Scripted.COLORMODE.TRACKPOS;
                    break;
                case "highwayscaledfollowmaxjumpheights":
                    // This color mode is accepted only while loading from the mod folder;
                    // otherwise it falls back to the default scaled highway color.
                    if (isLoadingFromModFolder)
                    {
                        r.vertexcolormode = Rail_Scripted.COLORMODE.HIGHWAYSCALEDFOLLOWMAXJUMPHEIGHTS;
                    }
                    else
                    {
                        r.vertexcolormode = Rail_Scripted.COLORMODE.HIGHWAYSCALED; //Default
                    }
                    break;
                default:
					r.vertexcolormode = Rail_Scripted.COLORMODE.HIGHWAYSCALED;
					break;
			}
			
			switch (uvModeAsStr)
			{
				case "wraparound":
					r.uvmode = Rail_Scripted.UVMODE.WRAPPEDAROUND;
					break;
				case "wraparoundcontinuous":
					r.uvmode = Rail_Scripted.UVMODE.WAPPEDAROUNDCONTINUOUS;
					break;
				case "none":
					r.uvmode = Rail_Scripted.UVMODE.NONE;
					break;
				case "repeataroundreverse":
					r.uvmode = Rail_Scripted.UVMODE.REPEATEDAROUNDREV;
					break;
				case "wraparoundreverse":
					r.uvmode = Rail_Scripted.UVMODE.WRAPPEDAROUNDREV;
					break;
				case "repeataround":
				default:
					r.uvmode = Rail_Scripted.UVMODE.REPEATEDAROUND;
					break;
			}
			
			r.extrusionColorScalers = colorScalers;
			
			table.GetValue("nodeskip").TryGetAs(ref r.ringSkip);
			table.GetValue("alphafromintensity").TryGetAs(ref r.intensityInVertexColorAlpha);
			table.GetValue("texturemirroreddowntrack").TryGetAs(ref r.textureMirroredDownTrack);
			table.GetValue("texturetracklength").TryGetAs(ref r.textureTrackLength);
			table.GetValue("texturetracklength_offset").TryGetAs(ref r.textureTrackLengthOffset);
			r.renderFullTrack = (bool)(table.GetValue("fullfuture").OrDefault(false));
			table.GetValue("futureonly").TryGetAs(ref r.stretchToFinish);


			r.useNormals = table.GetValue("calculatenormals").OrDefault(false) || table.GetValue("calculateNormals").OrDefault(false);

			Vector3[] schNormals= LuaX.TableToVector3s(table["perShapeNodeNormals"]);
			if (schNormals!=null)
			{
				r.extrusionNormals = schNormals;
			}
			
			r.extrusionColorScalersScaleAlpha = (bool)(table.GetValue("perShapeNodeColorScalersScaleAlpha").OrDefault(true));
			
			Color[] schColors = LuaX.TableToColors(table["perShapeNodeColors"]);
			
			if (schColors != null)
			{
				r.extrusionColors = schColors;
			}

			int[] schFFT10_indices = LuaX.TableToInts(table["perShapeNodeFFTInfluenceIndices"]);
			
			if (schFFT10_indices != null)
			{
				r.extrusionFFT10_indices = schFFT10_indices;
			}

			table.GetValue("collider").TryGetAs(ref r.useCollider);

			bool hasPerTrackNodeScales = false;
			
			// "perTrackNodeScales" is read first and "scales" is the fallback.
			Vector3[] perTrackNodeScales = LuaX.TableToVector3s(table["perTrackNodeScales"] ?? table["scales"]);
			
			if (perTrackNodeScales != null)
			{
				r.SetPerTrackNodeScales(perTrackNodeScales, positionOffset);	// the x&y offset are multiplied with the scale and used instead of the x/y offsets
				
				hasPerTrackNodeScales = true;
			}
			
			if (shape != null)
			{
				Vector3[] rsshape = new Vector3[shape.Length];
				
				for (int j = 0; j < shape.Length; j++)
				{
					// Offsets are baked into this shape. The scale is then applied to these already offset vertices.
					// If a scale applies (perTrackNodeScales) it overrides the same-as-rail scale from earlier, but still doesn't change the offset since it's own localScale isn't used.
					rsshape[j].x = shape[j].x + (hasPerTrackNodeScales == false? positionOffset.x : 0);
					rsshape[j].y = shape[j].y + (hasPerTrackNodeScales == false? positionOffset.y : 0);
					rsshape[j].z = 0.0f;
				}
				
				r.extrusionPoints = rsshape;
			}

			object skObj = table["crossSectionShapeList"];
			if(skObj is LuaTable)
			{
				LuaTable skTable = (LuaTable)skObj;

					List<Vector3[]> shapeList = new List<Vector3[]>(skTable.Length);
					
				// Each entry of the shape list is converted to a Vector3 array, in table order.
				shapeList.AddRange(skTable.IPairs.Select(LuaX.OtoVector3s));
				skTable.Dispose();
					
				r.shapeList = shapeList;
			}

			r.useGuardrailHeights = flatten;
			
			r.shouldCloseExtrusionLoop = (bool)(table.GetValue("wrapnodeshape").OrDefault(true));
			
			// Init comes after every option above, because it uses them to build the extrusion.
			r.Init();
			
			object objectValue = table["shadowcaster"];
			
			if (objectValue is bool)
			{
				killSwitch.go.GetComponent<Renderer>().castShadows = (bool)objectValue;
			}
			
			objectValue = table["shadowreceiver"];
			
			if (objectValue is bool)
			{
				killSwitch.go.GetComponent<Renderer>().receiveShadows = (bool)objectValue;
			}
			
			if (supportsFullMaterial == false)
			{
				// Renderer.material makes a per-rail instance, so the color, queue and shader
				// settings below affect only this rail.
				if (color.HasValue)
				{
					killSwitch.go.GetComponent<Renderer>().material.color = color.Value;
				}
				else
				{
					killSwitch.go.GetComponent<Renderer>().material.color = UnityEngine.Color.white;
				}
				
				if (renderQueue > 0)
				{
					killSwitch.go.GetComponent<Renderer>().material.renderQueue = renderQueue;
				}
				
				LuaTable shaderSettingsT = table["shadersettings"] as LuaTable;
				
				if (shaderSettingsT != null)
				{
					Material mat = killSwitch.go.GetComponent<Renderer>().material;
					
					// Only numeric shader settings are applied on this path; vectors are skipped.
					shaderSettingsT.ForEachSV((property, value) =>
					{
						if (value.Type == LuaType.Number)
						{
							mat.SetFloat(property, (float)value);
						}
					});
				}
				
				objectValue = table["shadercolors"];
				
				if (objectValue is LuaTable)
				{
					SetShaderColors((LuaTable)objectValue, killSwitch.go);
				}
				
				if (!string.IsNullOrEmpty(texPath))
				{
					texPath = CodeEditor.absoluteAssetPath(texPath, true);
					Loader.instance.AsyncLoadTextureInto(texPath, this.defaultHotloadHolder, killSwitch.go.GetComponent<Renderer>().material, null, TextureWrapMode.Repeat, true);
				}
			}
			
			Debug.Log("Total time spent in CreateRail:" + (Time.realtimeSinceStartup - st));
		}
		
		public void CreateRepeatedMeshRail(LuaTable table)
		{
			// Built only on the first run, so re-running a script leaves the existing repeater
			// alone.
			if (isFirstRun == false)
			{
				return;
			}
			
			string globalName = UniqueName((string)table["globalName"], "RepeatedMeshRail");
			GameObject balloon = null;
			
			object o = table["prefabName"];
			
			if (o is string)
			{
				string tag = (string)o;
				
				if (this.prototypes.ContainsKey(tag))
				{
					balloon = this.prototypes[tag].go;
				}
			}
			
			// A prototype named by prefabName comes first; a "gameobject" table is built only when
			// no prototype matched.
			if (balloon == null)
			{
				o = table["gameobject"];
				if (o is LuaTable)
				{
					balloon = BuildGameObject((LuaTable)o);
				}
			}
			
			GameObject go = new GameObject();
			Rail_MeshRepeater repeater = go.AddComponent<Rail_MeshRepeater>();
			repeater.proto = balloon;
			
			table.GetValue("ahead_renderdist").TryGetAs(ref repeater.minRingsAheadRendered);
			table.GetValue("behind_renderdist").TryGetAs(ref repeater.minRingsBehindRendered);
			table.GetValue("maxverticesperbatch").TryGetAs(ref repeater.maxVerticesPerBatch);
			table.GetValue("spacing").TryGetAs(ref repeater.spacing);
			
			o = table["offsets"];
			if (o is LuaTable)
            {
				Vector3[] offsets = LuaX.TableToVector3s(o);
                repeater.SetPerTrackNodeOffsets(offsets);
			}

			o = table["scales"];
			if(o is LuaTable)
			{
				Vector3[] scalers = LuaX.TableToVector3s(o);
				repeater.SetPerTrackNodeScalers(scalers);
			}

			o = table["track_tilt_factor"];
			if(o is double)
			{
				repeater.trackTiltFactor = (float)((double)o);
			}
			
			o = table["colorMode"];

			Rail_MeshRepeater.ColorMode repeaterColorMode = Rail_MeshRepeater.ColorMode.none;

			if (o is string)
			{
				string colorMode = (string)o;

				// Only "highway" and "highwayinverted" color the copies; anything else, or no
				// value, leaves them uncolored.
				switch (colorMode)
				{
					case "highway":
						repeaterColorMode = Rail_MeshRepeater.ColorMode.highway;
						break;
					case "highwayinverted":
						repeaterColorMode = Rail_MeshRepeater.ColorMode.highwayinverted;
						break;
					default:
						repeaterColorMode = Rail_MeshRepeater.ColorMode.none;
						break;
                           
				}
			}
			repeater.colorMode = repeaterColorMode;

			table.GetValue("buildlive").TryGetAs(ref repeater.liveUpdateMode);
			
			table.GetValue("maxmeshesperbatch").TryGetAs(ref repeater.maxMeshCopiesPerBatch);
			table.GetValue("calculatenormals").TryGetAs(ref repeater.useNormals);
		}
		#endregion

		public void SetBlockFlashes(LuaTable table)
		{
			// The flash texture arrives asynchronously through the "SetBeatFlashTexture"
			// broadcast.
			Loader.instance.AsyncLoadTextureThenBroadcastTo(table["texture"], "SetBeatFlashTexture", TextureWrapMode.Repeat, true);
			
			LuaValue sizeScaler = table.GetValue("sizescaler");
			if(sizeScaler.Type == LuaType.Number)
			{
				Messenger<float>.Broadcast("SetBeatFlashSizeScaler", (float)sizeScaler, MessengerMode.DONT_REQUIRE_LISTENER);
			}

			sizeScaler = table.GetValue("sizescaler_missed");
			if(sizeScaler.Type == LuaType.Number)
			{
				Messenger<float>.Broadcast("SetBeatFlashSizeScaler_missed", (float)sizeScaler, MessengerMode.DONT_REQUIRE_LISTENER);
			}
			
			Material mat = table["material"] as Material;
			
			if (mat != null)
			{
				Messenger<Material>.Broadcast("SetBeatFlashMaterial", mat, MessengerMode.DONT_REQUIRE_LISTENER); 
			}
		}

		public string GetModeName()
		{
			ModeSelect.Mode mode = ModeSelect.GetCurrentMode();
			// Returns the lowercase name of the current mode's directory.
			return mode.dir.Name.ToLower();
		}

		public void SetPuzzleGraphics(LuaTable table)
		{
			// material
			object matobj = table["puzzlematerial"];
			// Each of the three puzzle materials may be a Material or a table to assemble. Any
			// that is missing is broadcast as null.
			Material puzzlemat = null;
			if(matobj != null)
			{
				puzzlemat = matobj as Material 
					?? 	this.AssembleMaterial((LuaTable)matobj);
			}
			
			// matchmaterial
			matobj = table["puzzlematchmaterial"];
			Material puzzlematchmat = null;
			if(matobj != null)
			{
				puzzlematchmat = matobj as Material 
					?? 	this.AssembleMaterial((LuaTable)matobj);
			}
			
			// flyupmaterial
			matobj = table["puzzleflyupmaterial"];
			Material puzzleflyupmat = null;
			if(matobj != null)
			{
				puzzleflyupmat =  matobj as Material 
					?? 	this.AssembleMaterial((LuaTable)matobj);
			}
			Messenger<Material,Material,Material>.Broadcast("SetPuzzleMaterials", puzzlemat, puzzlematchmat, puzzleflyupmat, MessengerMode.DONT_REQUIRE_LISTENER);
			
			// usesublayerclone
			LuaValue usesublayerclone = table.GetValue("usesublayerclone");
			// Broadcast only when the value is an actual boolean.
			if(usesublayerclone.Type == LuaType.Boolean)	// it's boolean
			{
				Messenger<bool>.Broadcast("SetPuzzleUseClone", (bool)usesublayerclone, MessengerMode.DONT_REQUIRE_LISTENER);
			}
		}
		
		#region BLOCKS
		public void SetBlocks(LuaTable mainTable)
		{
			object objectValue = mainTable["maxvisiblecount"];
			
			if (objectValue is Double)
			{
				// The block count never drops below what a mod requested: a mod asking for 100 and
				// a skin for 60 gives 100.
				trafficManager.numBlocks = Mathf.Max(SkinManager.numVisibleBlocksRequestedByMod, (int)(Double)objectValue);
			}
			
			trafficManager.renderLayer = (int)mainTable.GetValue("layer").OrDefault(11);
			trafficManager.renderLayerClose = trafficManager.renderLayer;
			
			SkinManager.allowModBlockScaling = (bool)(mainTable.GetValue("allow_mod_block_scaling").OrDefault(true));
			
			// chainspans
			objectValue = mainTable["chainspans"];
			
			// Material precedence for chain spans: a Material first, then a table with "shader"
			// assembled fresh. Otherwise the existing shared material gets new colors and a
			// texture.
			if (objectValue is LuaTable)
			{
				LuaTable table = (LuaTable)objectValue;
				
				objectValue = table["hide"];
				if (objectValue is bool)
				{
					chainspans.hide = (bool)objectValue;					
				}
				
				Material mat = table["material"] as Material;
				
				if (mat != null)
				{
					chainspans.GetComponent<Renderer>().sharedMaterial = mat;
				}
				else if (table.ContainsKey("shader"))
				{
					chainspans.GetComponent<Renderer>().sharedMaterial = this.AssembleMaterial(table);
				}
				else // validation for texture and shader
				{
					objectValue = table["shadercolors"];
					
					if (objectValue is LuaTable)
					{
						this.SetShaderColors((LuaTable)objectValue, null, chainspans.GetComponent<Renderer>().sharedMaterial);
					}

					Loader.instance.AsyncLoadTextureInto(
						table["texture"], 
						this.defaultHotloadHolder, 
						chainspans.GetComponent<Renderer>().sharedMaterial, null
						);
				}
				
				table.Dispose();
			}
			
			
			#region BLOCK COLORS
			// ======================================== color blocks
			
			objectValue = mainTable["colorblocks"];
			
			// Color blocks take either a full GameObject prefab or a material plus a mesh read
			// from the same table.
			if (objectValue is LuaTable) // colorblocks
			{
				LuaTable cb = (LuaTable)objectValue;
				
				// scale
				LuaX.TryReadVector3(cb["scale"], ref trafficManager.colorBlockScale);
				
				// Height keeps its current value when missing, and floating on water defaults to
				// on.
				trafficManager.heightOffset = cb.GetValue("height").OrDefault((float)trafficManager.heightOffset);
				trafficManager.allowWaterFloating = cb.GetValue("float_on_water").OrDefault(true);

				cb.GetValue("reflect").TryGetAs(ref trafficManager.reflectBlocks);

				objectValue = cb["gameobject"];
				
				if (objectValue != null)
				{
					GameObject blockGo = this.BuildGameObject((LuaTable)objectValue);
					
					trafficManager.colorBlockPrefabRenderer = (MeshRenderer)blockGo.GetComponent<Renderer>();
					
					trafficManager.colorBlockPrefab = new TrafficManager.TrafficBlockPrefab(blockGo);
				}
				else
				{
					Material mat = cb["material"] as Material;

					if (mat != null)
					{
						trafficManager.material = mat;
					}
					else if(cb.ContainsKey("shader"))
					{
						trafficManager.material = this.AssembleMaterial(cb);
					}
					else // validation
					{
						objectValue = cb["shadercolors"];

						if (objectValue is LuaTable)
						{
							this.SetShaderColors((LuaTable)objectValue, null, trafficManager.material);
						}

						Loader.instance.AsyncLoadTextureInto(
							cb["texture"], 
							this.defaultHotloadHolder, 
							trafficManager.material, null
							);
					}
					
					// The mesh is read synchronously in get mode and replaces the current block
					// mesh only when one is found.
					Loader.MeshPointer blockMesh = this.GetMesh(cb, new MeshSettings(trafficManager.gameObject));
					
					if (blockMesh != null)
					{
						trafficManager.mesh = blockMesh;
					}
				}
			}
			
			objectValue = mainTable["greyblocks"];
			
			// Grey blocks follow the same rules as color blocks but write to the spike fields.
			if (objectValue is LuaTable) // greyblocks
			{
				LuaTable gs = (LuaTable)objectValue;
				
				objectValue = gs["reflect"];
				if (objectValue is bool)
				{
					trafficManager.reflectSpikes = (bool)objectValue;
				}

				objectValue = gs["gameobject"];

				if (objectValue != null)
				{
					trafficManager.spikeBlockPrefab = new TrafficManager.TrafficBlockPrefab(this.BuildGameObject((LuaTable)objectValue));
				}
				else
				{
					Material mat = gs["material"] as Material;

					if (mat != null)
					{
						trafficManager.materialSpike = mat;
					}
					else if(gs.ContainsKey("shader"))
					{
						trafficManager.materialSpike = this.AssembleMaterial(gs);
					}
					else // validation
					{
						objectValue = gs["shadercolors"];

						if (objectValue is LuaTable)
						{
							this.SetShaderColors((LuaTable)objectValue, null, trafficManager.materialSpike);
						}

						Loader.instance.AsyncLoadTextureInto(
							gs["texture"], 
							this.defaultHotloadHolder, 
							trafficManager.materialSpike, null
							);
					}

					Loader.MeshPointer spikeMesh = this.GetMesh(gs, new MeshSettings(trafficManager.gameObject));
					
					if (spikeMesh != null)
					{
						trafficManager.meshSpike = spikeMesh;
					}
				}
			}
			
			objectValue = mainTable["powerups"];
			
			if (objectValue is LuaTable)
			{
				// Each keyed powerup is read like a block. The finished dictionary replaces the
				// traffic manager's powerups in one call.
				Dictionary<string, TrafficManager.Powerup> powerups = new Dictionary<string, TrafficManager.Powerup>();
				((LuaTable)objectValue).ForEachV((key, value) => 
				                                 {
					LuaTable powerup = (LuaTable)value;
					TrafficManager.Powerup p = default(TrafficManager.Powerup);
					
					objectValue = powerup["gameobject"];
					
					if (objectValue != null)
					{
						p.prefab = new TrafficManager.TrafficBlockPrefab(this.BuildGameObject((LuaTable)objectValue));
					}
					else
					{
						Material mat = powerup["material"] as Material;
						
						if (mat != null)
						{
							p.material = mat;
						}
						else if(powerup.ContainsKey("shader"))
						{
							p.material = this.AssembleMaterial(powerup);
						}
						p.mp = this.GetMesh(powerup, new MeshSettings(trafficManager.gameObject));
					}

					p.reflect = powerup.GetValue("reflect").OrDefault(false);
					p.useScale = LuaX.TryReadVector3(powerup["scale"], ref p.scale);
					// The color id is used only when "blockcolorid" can be read.
					p.useColorid = powerup.GetValue("blockcolorid").TryGetAs(ref p.colorid);
					
					powerups[(string)key] = p;
				});
				
				trafficManager.UpdatePowerups(powerups);
			}
			#endregion
		}
		#endregion
		#region SCENE
		public void SetScene(LuaTable table)
		{
			// Track height, camera zone and twist are set only on the first run, since they
			// reshape the highway. Side-scroller mode always uses a straight track, and only
			// dedicated skins may choose a twist.
			if (isFirstRun)
			{
				Highway.maxAllowedTrackHeight = (float)(table.GetValue("maxAllowedTrackHeight").OrDefault(1e10f));
				CharacterManager.Instance.camStaticZone = (float)(table.GetValue("camStaticZone").OrDefault(0.0f));

				if(CharacterManager.Instance.sideScroller)
				{
					Highway.Instance.ApplyTwist("straight");
				}
				else if(RingDesignManager.selectedSkinIsDedicated == true)
				{
					object objectValue = table["twistmode"];
					
					if(objectValue != null)
					{
						if(objectValue is LuaTable)
						{
							LuaTable corkTable = (LuaTable)objectValue;
							
							float curveScaler = (float)corkTable.GetValue("curvescaler").OrDefault(1.0f);
							float steepScaler = (float)corkTable.GetValue("steepscaler").OrDefault(1.0f);

							Highway.Instance.ApplyCorkTwist(curveScaler, steepScaler);
						}
						else if(objectValue is string)
						{
							string twistModeStr = (string)objectValue;
							
							Highway.Instance.ApplyTwist(twistModeStr);
						}
					}
				}
			}

			if (isFirstRun)
			{
				// Water, tow rope and background camera choices are also first-run only; they
				// switch off objects that stay off afterwards.
				bool useWater0 = (bool)table.GetValue("water").OrDefault(true);
				Game.Instance.useWater = useWater0;

				if (useWater0 == false)
				{
					if (waterSurfaceCubes != null)
					{
						waterSurfaceCubes.gameObject.SetActiveRecursively(false);
					}
				}

				int numWaterChunks = (int)table.GetValue("numvisiblewaterchunks").OrDefault(-1);
				CharacterManager.Instance.numRenderedWaterChunks = numWaterChunks;
			
				if((bool)table.GetValue("towropes").OrDefault(true) == false)
				{
					if(towRopes != null)
					{
						towRopes.SetActive(false);
					}
					
					SkinManager.allowTowRopesToRender = false;
					
					if(towBoats != null)
					{
						towBoats.SetActive(false);
					}
					
					
					// Move the vertical pull wires away to avoid them getting loaded until they are activated the first time
					if(this.ropeAnchors != null)
					{
						for(int k=0; k<this.ropeAnchors.Length;k++)
						{
							if(this.ropeAnchors[k] != null)
							{
								this.ropeAnchors[k].transform.position = new Vector3(0,-2,-1);
							}
						}
					}
					
				}
				
				SkinManager.useSkywireCam = (bool)table.GetValue("usebackgroundcamera").OrDefault(true);
				
				if(SkinManager.useSkywireCam == false)
				{
					skyscreenSetter.gameObject.SetActive(false);
				}
				
			}

			
		
			Vector3[] waterObjectPositions = LuaX.TableToVector3s(table["waterclones"]);
			
			// Broadcast every call, even when "waterclones" is missing.
			Messenger<Vector3[]>.Broadcast("SetWaterSurfaceCubeClones",waterObjectPositions,MessengerMode.DONT_REQUIRE_LISTENER);
			
			Color? skywirecolor = LuaX.OasColor(table["skywirecolor"]);
			
			if (skywirecolor.HasValue)
			{
				// sharedMaterials returns a copy of the array, but its entries are the shared
				// materials, so the color change reaches every user of those materials.
				for (int i = 0; i < skyWires.GetComponent<Renderer>().sharedMaterials.Length; i++)
				{
					skyWires.GetComponent<Renderer>().sharedMaterials[i].color = skywirecolor.Value;
				}
			}


			// The minimap color mode defaults to "track".
			Game.Instance.minimap_colormode = (table["minimap_colormode"] as string) ?? "track";


			SkinManager.showIntroFlyin = (bool)table.GetValue("use_intro_swoop_cam").OrDefault(true);
			
			if(table.GetValue("glowpasses").TryGetAs(ref Game.Instance.glowPasses))
			{
				Debug.Log("glowPasses set to: "+Game.Instance.glowPasses);
			}
				
			if(table.GetValue("glowspread").TryGetAs(ref Game.Instance.glowSpread))
			{
				Debug.Log("glowSpread set to: "+Game.Instance.glowSpread);
			}
				
			LuaValue radialBlurLeValue = table.GetValue("radialblur_strength");
			if(radialBlurLeValue.Type == LuaType.Number)
			{
				Messenger<float>.Broadcast("UpdateRadialBlurStrength", (float)radialBlurLeValue, MessengerMode.DONT_REQUIRE_LISTENER);
			}

			if (table.GetValue("hide_default_background_verticals").OrDefault(false)  && yardsticks!=null)
			{
				yardsticks.SetActive(false);
			}

			if(creaseImageEffect != null)
			{
				float crease_strength = (float)(table.GetValue("crease_strength").OrDefault(0.0f));
				
				if(crease_strength != 0.0f)
				{
					creaseImageEffect.enabled = true;
					creaseImageEffect.intensity = crease_strength;
				}
			}

			LuaValue dynFOVValue = table.GetValue("dynamicFOV");
			
			if (dynFOVValue.Type == LuaType.Boolean)
			{
				Messenger<bool>.Broadcast("UpdateDynamicFOV", (bool)(dynFOVValue));
			}
			
			LuaValue closeCamClipValue = table.GetValue("closecam_near");
			
			if (closeCamClipValue.Type == LuaType.Number)
			{
				closeCam.nearClipPlane = (float)closeCamClipValue;
			}
			
			closeCamClipValue = table.GetValue("closecam_far");
			
			if (closeCamClipValue.Type == LuaType.Number)
			{
				closeCam.farClipPlane = (float)closeCamClipValue;
			}

			if (table.ContainsKey("airdebris_count")
			   || table.ContainsKey("airdebris_density")
			   || table.ContainsKey("airdebris_particlesize")
			   || table.ContainsKey("airdebris_fieldsize")
			   || table.ContainsKey("airdebris_layer"))
			{
				AirDebris.AirDebrisParams paramset = 
					new AirDebris.AirDebrisParams()
				{
					spritesPerChunk = (int)(table.GetValue("airdebris_count").OrDefault(500)),
					spritesEachRing = (int)(table.GetValue("airdebris_density").OrDefault(10)),
					particleScaler = (float)(table.GetValue("airdebris_particlesize").OrDefault(1f)),
					cellSize = (float)(table.GetValue("airdebris_fieldsize").OrDefault(300f)),
					layer = (int)(table.GetValue("airdebris_layer").OrDefault(11))
				};
				
				Messenger<AirDebris.AirDebrisParams>.Broadcast("UpdateAirDebris",paramset,MessengerMode.DONT_REQUIRE_LISTENER);
			}

			SkinManager.airDebrisFlashSizeIncreaseScaler = (float)(table.GetValue("airdebris_flashsizescaler").OrDefault(1f));

			Loader.instance.AsyncLoadTextureThenBroadcastTo(
				table["airdebris_texture"], 
				"SetAirDebrisTexture", 
				TextureWrapMode.Clamp, 
				true,
				null,
				false,
				false
				);
			
			{
				Color color = new Color();

				// The tint is broadcast only when it differs from the current one.
				if(LuaX.TryReadColor(table["watertint"],ref color))
				{
					Color? waterColor =  Game.Instance.waterTint;

					if (waterColor==null || !(waterColor==color))
					{
						Game.Instance.waterTint = color;
						Messenger<Color>.Broadcast("WaterTintChanged", color, MessengerMode.DONT_REQUIRE_LISTENER);
					}
				}
				
				LuaValue wideWaterWave = table.GetValue("widewater");
				if(wideWaterWave.Type == LuaType.Boolean)
				{
					Messenger<bool>.Broadcast("WaterWidthChanged", (bool) wideWaterWave, MessengerMode.DONT_REQUIRE_LISTENER);
				}


				table.GetValue("minwaterrandomdarkness").TryGetAs(ref Game.Instance.minWaterDarknessScaler);
				
				WaterSurfaceCubes.waterType = (table.GetValue("watertype").OrDefault(0));
				WaterSurfaceCubes.waterTint_Highway = (table.GetValue("watertint_highway").OrDefault(false));

				object waterTextureValue = table["watertexture"];
				
				if (waterTextureValue != null)
				{
					var szTexture = waterTextureValue as string;
					
					Game.Instance.waterTextureName = szTexture;

					Loader.instance.AsyncLoadTextureThenBroadcastTo(waterTextureValue, "WaterTextureChanged", TextureWrapMode.Repeat, true);
				}
				

				table.GetValue("usecubewater").TryGetAs(ref Game.Instance.useCubeWater);
				
				var usedefaultrailsvalue = table.GetValue("usedefaultrails");
				if(usedefaultrailsvalue.Type == LuaType.Boolean)
				{
					Game.Instance.hideDefaultRails = !(bool)usedefaultrailsvalue;
				}
			}	

			var fogenabledvalue = (table.GetValue("fogenabled"));
			
			// Fog is switched off on every call unless "fogenabled" is an actual boolean, and
			// turning it on always selects linear fog.
			if (fogenabledvalue.Type == LuaType.Boolean)
			{
				RenderSettings.fog = (bool)fogenabledvalue;
				RenderSettings.fogMode = FogMode.Linear;
			}
			else
			{
				RenderSettings.fog = false;
			}
			
			Color fogColor = new Color();
			
			if (LuaX.TryReadColor(table["fogcolor"], ref fogColor))
			{
				RenderSettings.fogColor = fogColor;
			}
			
			var fogDensityValue = table.GetValue("fogdensity");
			
			if (fogDensityValue.Type == LuaType.Number)
			{
				RenderSettings.fogDensity = (float)fogDensityValue;
			}
			
			var fogStartValue = table.GetValue("fogstart");
			
			if (fogStartValue.Type == LuaType.Number)
			{
				RenderSettings.fogStartDistance = (float)fogStartValue;
			}
			
			var fogEndValue = table.GetValue("fogend");
			
			if (fogEndValue.Type == LuaType.Number)
			{
				RenderSettings.fogEndDistance = (float)fogEndValue;
			}

			SkinManager.allowFogColorEffectWhenJumping = (bool)(table.GetValue("fog_allowcolorshiftwhenjupming").OrDefault(true));

			// "ambientlight" option
			object ambientLightValue = table["ambientlight"];
			
			// "highway" and "highwayinverted" switch the ambient light to follow the track; other
			// strings are ignored, and a color sets a fixed ambient light. With no value, only the
			// "GameplayTricky" level gets a fixed dark grey.
			if (ambientLightValue != null)
			{
				string alValue = ambientLightValue as string;
				if(alValue != null)
				{
					switch(alValue)
					{
						case "highway": setAmbientLight.SetNewColorMode(SetAmbientLight.ColorMode.highway); break;
						case "highwayinverted": setAmbientLight.SetNewColorMode(SetAmbientLight.ColorMode.highwayinverted); break;
					}
				}else
				{
					Color absoluteColor = new Color();
					
					if (LuaX.TryReadColor(ambientLightValue, ref absoluteColor)) // Absolute color
					{
						RenderSettings.ambientLight = absoluteColor;
					}
				}
			}
			else // default from SkinManager
			{
				if (Application.loadedLevelName == "GameplayTricky")
				{
					RenderSettings.ambientLight = new Color32(51, 51, 51, 255);
				}
			}
			
			LuaValue useBlackGridValue = table.GetValue("useblackgrid");
			
			if (useBlackGridValue.Type == LuaType.Boolean)
			{
				Messenger<bool>.Broadcast("UpdateGridColorIsBlack", (Boolean)(useBlackGridValue));
			}
			
			object pullerModelValue = table["pullermodel"];
			if ( pullerModelValue!=null )
			{
				// The same model is loaded asynchronously into both pullers.
				LoadMesh(pullerModelValue, new MeshSettings(this.puller_left));
				LoadMesh(pullerModelValue, new MeshSettings(this.puller_right));
			}
			
			
		}
		#endregion
		#region WAKE
		public void SetWake(LuaTable table)
		{
			// Lua interpreter errors are rethrown so script errors still surface; any other
			// failure is only logged.
			try
			{
				var wavelparams = new WakeWaves.LuaParams()
				{
					height = (float)(table.GetValue("height").OrDefault(0.0f)),
					fallRate = (float)(table.GetValue("fallrate").OrDefault(0.0f)),
					renderLayer = (int)(table.GetValue("layer").OrDefault(11)),
					material = (Material)(table["material"]) ?? this.AssembleMaterial(table),
					offsets = LuaX.OtoVector3s(table["offsets"]),
				};
				
				object wavelColorBottomObj = table["bottomcolor"];
				// "highway" and "highwayinverted" pick the inversion. A non-string value is read
				// as a fixed color, and other strings are ignored.
				switch(wavelColorBottomObj as string)
				{
					case "highway":
						wavelparams.invertBottomColor = false;
						break;
					case "highwayinverted":
						wavelparams.invertBottomColor = true;
						break;
					case null:
						wavelparams.bottomColor = LuaX.OasColor(wavelColorBottomObj);
						break;					
				}
				
				object wavelColorTopObj = table["topcolor"];
				switch(wavelColorTopObj as string)
				{
					case "highway":
						wavelparams.invertTopColor = false;
						break;
					case "highwayinverted":
						wavelparams.invertTopColor = true;
						break;
					case null:
						wavelparams.topColor = LuaX.OasColor(wavelColorTopObj);
						break;					
				}
				// Parameters are stored and broadcast only when they differ from the current wake
				// settings.
				if ( Game.Instance.wakeWavelparams.isChanged(wavelparams) )
				{
					Game.Instance.wakeWavelparams = wavelparams;
					wavelparams.renderSpray = table.GetValue("extraspray").OrDefault(false);
					Messenger<WakeWaves.LuaParams>.Broadcast("UpdateWakeLua", wavelparams, MessengerMode.DONT_REQUIRE_LISTENER);
				}
			}
			catch(LuaInternalException)
			{
				throw;
			}
			catch(Exception e)
			{
				Debug.Log ("error in SetWake:" + e.ToString());
			}
		}

		#endregion
		#region RINGS
		public void SetRings(LuaTable table)
		{
			// Ground ring parameters. The air ring parameters below copy percentRinged and
			// hideAirRings from them.
			TunnelSprites.LuaParams wheelparams = new TunnelSprites.LuaParams()
			{
				castShadows = table.GetValue("shadowcaster").OrDefault(false),
				receiveShadows = table.GetValue("shadowreceiver").OrDefault(false),
				renderLayer = (int)table.GetValue("layer").OrDefault(11),
				offset = LuaX.GetVector3(table, "offset", Vector3.zero),
				size = (float)(table.GetValue("size").OrDefault(0.0f)),
				percentRinged = (float)(table.GetValue("percentringed").OrDefault(0f)),
				hideAirRings = !((bool)(table.GetValue("useairrings").OrDefault(true))),
			};
			
			Material material2 = table["material"] as Material;
							
			if (material2 != null)
			{
				wheelparams.mat = material2;
			}
			else
			{
				object textureValue = table["texture"];
				object shaderNameValue = table["shader"];
				string shaderPath = (string)shaderNameValue;
				
				// Texture and shader names must be strings. The texture path is resolved now,
				// while loading is left to the ring system.
				if (!string.IsNullOrEmpty((string)textureValue))
				{
					wheelparams.texPath = CodeEditor.absoluteAssetPath((string)textureValue, false);
				}

				if (!string.IsNullOrEmpty(shaderPath))
				{
					wheelparams.shaderName = shaderPath;
					wheelparams.shader = Shader.Find(shaderPath);
				}
			}

			TunnelSprites.LuaParams airWheelParams = new TunnelSprites.LuaParams()
			{
				size = (float)(table.GetValue("airsize").OrDefault(0.0f)),
				percentRinged = wheelparams.percentRinged,
				hideAirRings = wheelparams.hideAirRings,
			};

			material2 = table["airmaterial"] as Material;
						
			if (material2 != null)
			{
				airWheelParams.mat = material2;
			}
			else
			{
				object textureValue = table["airtexture"];
				object shaderNameValue = table["airshader"];
				string shaderPath = (string)shaderNameValue;
				
				if (!string.IsNullOrEmpty((string)textureValue))
				{
					airWheelParams.texPath = CodeEditor.absoluteAssetPath((string)textureValue, false);
				}

				if (!string.IsNullOrEmpty(shaderPath))
				{

					airWheelParams.shaderName = shaderPath;
					airWheelParams.shader = Shader.Find(shaderPath);
				}
			}

			Game.Instance.tunnelSpritelparams = wheelparams;
			Game.Instance.tunnelSpritelparams_Air = airWheelParams;

			// Only the ground parameters are broadcast; the air parameters are just stored on
			// Game.
			Messenger<TunnelSprites.LuaParams>.Broadcast("UpdateRingsLua", wheelparams);
		}
		#endregion
			
		public void OverrideTrackColorForDynamicBlockColors(object arg)
		{
			Color color = new Color();

			if(LuaX.TryReadColor(arg,ref color))
			{
				trafficManager.SetTrackColorOverride(color);
			}
		}
		
		public void SetBlockColors(LuaTable table)
		{
			// Goes through AssignColorArray, so the setter runs only when the colors actually
			// change.
			AssignColorArray(table, GlobalColors.blockColors, GlobalColors.SetBlockColors);
		}
		
		public void SetOrbColors(LuaTable table)
		{
			GlobalColors.SetOrbColors(LuaX.TableToColors(table));
		}
		
		public void SetSparkColors(LuaTable table)
		{
			GlobalColors.SetSparkColors(LuaX.TableToColors(table));
		}
		
		public void SetShieldColors(LuaTable table)
		{
			GlobalColors.SetShieldColors(LuaX.TableToColors(table));
		}

        public void SetTrackColors(LuaTable table)
        {
			// A change to track colors also updates the built highway.
			AssignColorArray(table, GlobalColors.trackColors, c =>
			{
				GlobalColors.SetTrackColors(c);
	            Highway.Instance.UpdateTrackColors(c);
            });
        }

        public void SetPositionScaleColor(GameObject go, Vector3 pos, Vector3 scale, Vector3 color)
		{
			go.transform.localPosition = pos;
			go.transform.localScale = scale;
			// Renderer.material gives this object its own material instance, so the color does not
			// spread to others.
			go.GetComponent<Renderer>().material.color = new Color(color.x, color.y, color.z, 1.0f);
		}
		
		public void SetPositionScaleColorLong(GameObject go, float posx, float posy, float posz, float scalex, float scaley, float scalez, float colorr, float colorg, float colorb)
		{
			go.transform.localPosition = new Vector3(posx, posy, posz);
			go.transform.localScale = new Vector3(scalex, scaley, scalez);
			go.GetComponent<Renderer>().material.color = new Color(colorr, colorg, colorb, 1.0f);
		}
		
		/// <summary>
		/// Does nothing; it has the same signature as SetPositionScaleColor.
		/// </summary>
		public void SetPositionScaleColorNoAction(GameObject go, Vector3 pos, Vector3 scale, Vector3 color)
		{
		}
		
		public void SetPositionScaleColorLongNoAction(GameObject go, float posx, float posy, float posz, float scalex, float scaley, float scalez, float colorr, float colorg, float colorb)
		{
		}
		
		/// <summary>
		/// Builds a Texture2D or Cubemap from "texture" or "cubemap", using settings from a
		/// TextureSettings object or from individual keys. A "scale" value adds a resize through an
		/// uncompressed copy. Throws when neither source is given, when loading fails, or when a
		/// resize cannot be done.
		/// </summary>
		[LuaGlobal]
		public Texture BuildTexture(LuaTable table)
		{
			var tobj = table["texture"];
			Texture texture;
			object cubeobj;
			
			if(tobj != null)
			{
				cubeobj = null;
				texture = tobj as Texture;
			}
			else
			{
				texture = null;
				cubeobj = table["cubemap"];
				
				if(cubeobj == null)
				{
					throw new ArgumentException("Either texture or cubemap settings must be specified.");
				}
			}
			
			var isTexture = texture != null;
			
			TextureSettings settings = (TextureSettings)table["settings"];
			
			bool settingsObjectExists = settings != null;
			
			if(settingsObjectExists == false)
			{
				settings = new TextureSettings()
				{
					textureFormat = LuaX.OasEnum<TextureFormat>(table["format"], true, true),
					wrapMode = LuaX.OasEnum<TextureWrapMode>(table["wrapMode"], true, true),
					wrapModeU = LuaX.OasEnum<TextureWrapMode>(table["wrapModeU"], true, true),
					wrapModeV = LuaX.OasEnum<TextureWrapMode>(table["wrapModeV"], true, true),
					wrapModeW = LuaX.OasEnum<TextureWrapMode>(table["wrapModeW"], true, true),
					filterMode = LuaX.OasEnum<FilterMode>(table["filterMode"], true, true),
					useMipmaps = (bool?)table.GetValue("useMipmaps"),
					unreadable = (bool?)table.GetValue("unreadable"),
					anisoLevel = (int?)table.GetValue("aniso"),
					mipMapBias = (float?)table.GetValue("mipMapBias")
				};
			}
			
			var scaleob = table["scale"];
			var nondestructive = (bool?)table.GetValue("nondestructive");
			// nondestructive = true keeps the source textures after loading or resizing instead of
			// destroying them.
			var lowerDestroy = nondestructive == true;
			
			if(isTexture)
			{
				// For an existing texture, its real settings are the base and requested values
				// fill the gaps.
				TextureSettings actualSettings = new TextureSettings(texture);
				actualSettings.GetAllKnown(settings); // Any property left unset - default when passing into Texture generating code anyway.
				settings = actualSettings;
			}
			else if(settingsObjectExists)
			{
				settings = new TextureSettings(settings);
			}
			
			var usingConversion = (scaleob != null);
			var defaults = TextureSettings.Default;
			
			TextureSettings desiredSettings;
			
			// Without resizing, the desired settings are the requested ones with global defaults
			// filling the gaps.
			if(usingConversion == false)
			{
				desiredSettings = new TextureSettings(settings);
				desiredSettings.GetDefaults(defaults); // Any field left blank gets the globally defined default.
			}
			else
			{
				// When resizing, "settingsIntermediate" decides how the source is loaded. Without
				// it, mipmaps are turned off and an uncompressed format is used, so the source can
				// be converted.
				desiredSettings = (TextureSettings)table["settingsIntermediate"];
				
				bool desiredObjectExists = desiredSettings != null;
				
				// use the intermediate settings if included, or use the regular one otherwise.
				desiredSettings = new TextureSettings(desiredObjectExists? desiredSettings : settings);
				
				if(!desiredObjectExists)
				{
					if(scaleob == null)
					{
						desiredSettings.unreadable = true;
						desiredSettings.useMipmaps = true;
						desiredSettings.filterMode = FilterMode.Trilinear;
					}
					else
					{
						desiredSettings.useMipmaps = false;
					}
					
					desiredSettings.textureFormat = TextureSettings.UncompressFormat(desiredSettings.textureFormat);
				}
				
				// Any field left blank gets the globally defined default
				
				desiredSettings.GetDefaults(defaults);
			}
			
			Texture2D tex2d;
			Cubemap cubemap;
			
			if(tobj != null)
			{
				if(texture == null)
				{
					texture = Loader.instance.SyncLoadTexture(tobj, null, true, false, !usingConversion || lowerDestroy, desiredSettings.wrapMode ?? TextureWrapMode.Repeat, (bool)desiredSettings.useMipmaps, (bool)desiredSettings.unreadable, (TextureFormat)desiredSettings.textureFormat);
				}
				
				tex2d = texture as Texture2D;
				cubemap = (tex2d != null)? null : texture as Cubemap;
			}
			else
			{
				var cachedStarMipsObj = table.GetValue("cubemapSmoothEdges");
				// cubemapSmoothEdges: true means size 1, false or missing means none, and a number
				// is used as the size.
				int? cubemapMSaaSize =
					(
						(cachedStarMipsObj.Type == LuaType.Boolean || cachedStarMipsObj.Type == LuaType.Nil)?
						(cachedStarMipsObj.If()? (int?)1 : (int?)null) :
						(int?)((int)cachedStarMipsObj)
					);

				// The cubemap is assembled without applying, so edge smoothing runs first and a
				// single Apply follows.
				texture = cubemap = AssembleCubemap(cubeobj, (TextureFormat)desiredSettings.textureFormat, (bool)desiredSettings.useMipmaps, (bool)desiredSettings.unreadable, !lowerDestroy, false);
				tex2d = null;

				if (cubemap!=null && cubemapMSaaSize != null)
				{
					cubemap.SmoothEdges((int)cubemapMSaaSize);
				}

				if(cubemap != null)
				{
					cubemap.Apply((bool)desiredSettings.useMipmaps, (bool)desiredSettings.unreadable);
				}
			}
			
			if(usingConversion)
			{
				desiredSettings.Apply(texture);
			}
			
			Debug.Log(desiredSettings, this);
			
			// The global defaults are overlaid with everything the user set, and the result is
			// used for the resize target.
			defaults.GetAllKnown(settings); // Any field the user overrode is used.
			TextureSettings currentSettings = defaults;
			
			if(texture == null)
			{
				throw new IOException("Texture load failed. The log may have more details.");
			}
			
			TextureFormat? formatBefore = settings.textureFormat;
			
			if(usingConversion && formatBefore == null)
			{
				// With no requested format, the resize keeps whatever format the loaded texture
				// has.
				settings.textureFormat = currentSettings.textureFormat = TextureSettings.GetTextureFormat(texture);
			}
			
			if(scaleob != null)
			{
				if(cubemap == null && tex2d == null)
				{
					throw new NotSupportedException("Only Texture2D and Cubemap can be scaled.");
				}
				
				int targetWidth = -1;
				int targetHeight = -1;
				
				if(cubemap != null)
				{
					// A resized cubemap must be unreadable; a missing value becomes true and an
					// explicit false throws.
					if(settings.unreadable == null)
					{
						settings.unreadable = true;
					}
					else if(settings.unreadable == false)
					{
						throw new NotSupportedException("Readable scaled cubemaps are not supported.");
					}
				}
				
				{
					// A vector scales each axis: 512×256 with (0.5,0.5) gives 256×128. A Lua
					// function receives width and height and returns the new pair, and a single
					// number scales both axes.
					var size = LuaX.OasVector2(scaleob);
					if(size == null)
					{
						var fun = scaleob as LuaFunction;
						if(fun != null)
						{
							var sizeArray = fun.Call(texture.width, texture.height);
							targetWidth = (int)(Double)sizeArray[0];
							targetHeight = (int)(Double)sizeArray[1];
						}
						else
						{
							var scalef = (float)(Double)scaleob;
							size = new Vector2(scalef, scalef);
						}
					}
					
					if(size != null)
					{
						targetWidth = Mathf.RoundToInt(texture.width * size.Value.x);
						targetHeight = Mathf.RoundToInt(texture.height * size.Value.y);
					}
				}
				
				// Cubemap faces must be square.
				if(cubemap != null && targetWidth != targetHeight) throw new ArgumentException("Width and height must be the same for cubemaps.");
				
				TextureFormat currentFormat = (TextureFormat)settings.textureFormat;
				TextureFormat temp = TextureSettings.UncompressFormat(currentFormat);
				
				Texture destinationTexture;
				
				if(cubemap != null)
				{
					// The target is created uncompressed, filled on the GPU by
					// Graphics.ConvertTexture, and compressed again afterwards only for 2D
					// textures whose format was compressed.
					destinationTexture = cubemap = new Cubemap(targetWidth, temp, (bool)currentSettings.useMipmaps);
					
					if((bool)currentSettings.unreadable)
					{
						cubemap.Apply(false, true);
					}
				}
				else
				{
					destinationTexture = tex2d = new Texture2D(targetWidth, targetHeight, temp, (bool)currentSettings.useMipmaps);
					
					if((bool)currentSettings.unreadable)
					{
						tex2d.Apply(false, true);
					}
				}
				
				Graphics.ConvertTexture(texture, destinationTexture);
				
				if(currentFormat != temp && tex2d != null)
				{
					// highQuality is passed to Compress only when it is true.
					tex2d.Compress((bool?)table.GetValue("highQuality") == true);
				}
				
				// The source is destroyed unless nondestructive was set.
				if(lowerDestroy == false)
				{
					DestroyImmediate(texture, true);
				}
				
				texture = destinationTexture;
			}

			TextureFormat? formatAfter = TextureSettings.GetTextureFormat(texture);
			
			// Warns when the final format differs from the requested one, or when it cannot be
			// determined.
			if(formatBefore != null && (formatBefore != formatAfter || formatAfter == null))
			{
				Debug.LogWarning("BuildTexture: Requested texture format was "+formatBefore+" but actual format generated was "+formatAfter+". This might be corrected in future updates.");
			}
			
			settings.Apply(texture);
			
			return texture;
		}

		/// <summary>
		/// Lets scripts ask whether an option exists. Known names return their stored value and
		/// unknown ones return Nil. "x64" is true when pointers are 8 bytes.
		/// </summary>
		[LuaGlobal]
		public LuaValue CheckFeature(string name)
		{
			if(this._features == null)
			{
				this._features = new Dictionary<string, LuaValue>()
				{
					{ "x64", IntPtr.Size == 8 },
					{ "CreateRail.ringSpan", true },
					{ "CreateRail.fix.turbo", 1.0 },
					{ "SetPlayer.trackStartDelay", true },
				};
			}
			
			LuaValue ret;
			
			if(this._features.TryGetValue(name, out ret))
			{
				return ret;
			}
			
			return LuaValue.Nil;
		}
		
		#region misc color handling
		/// <summary>
		/// Calls the setter only on a change: a different count, or any color that differs. Passing
		/// the same four colors again makes no call.
		/// </summary>
		private void AssignColorArray(LuaTable table, Color[] colorsDest, Action<Color[]> setter)
		{
			Color[] colors = LuaX.TableToColors(table);

			bool changed = false;

			if(colors.Length != colorsDest.Length)
			{
				changed = true;
			}

			if(changed == false)
			{
				for(int i = 0; i < colors.Length; i ++)
				{
					if(colors[i] != colorsDest[i])
					{
						changed = true;
						break;
					}
				}
			}

			if(changed == true)
			{
				setter(colors);
			}

		}
		#endregion
}

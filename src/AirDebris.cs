/*
 * Renders a field of debris sprites split across several sprite caches, each filled with random
 * unit-cube points for a run of highway rings. Messages drive it: "GameplayStart" builds the
 * caches, "UpdateAirDebris" changes the counts and either rebuilds or shuts the effect off, the
 * flash messages start a timed color and size flash, and "SetAirDebrisTexture" swaps textures.
 * Each frame, Update feeds every cache material a spinning camera basis, the field center, a scale
 * and a brightness taken from song intensity and the current flash.
 */
using UnityEngine;
using System.Collections.Generic;

public class AirDebris : MonoBehaviour
{
	/// <summary>
	/// Settings carried by "UpdateAirDebris": spritesPerChunk maps to numSprites and
	/// spritesEachRing to spritesPerRing.
	/// </summary>
	public struct AirDebrisParams {
		public int spritesPerChunk;
		public int spritesEachRing;
		public float cellSize;
		public float particleScaler;
		public int layer;
	}


    public SpriteCache[] spriteCaches;
    public int numSprites = 500;
    public int spritesPerRing = 10;
    public Vector3 lowerBound = new Vector3(0, 0, 0);
    public Vector3 upperBound = new Vector3(0, 0, 0);
    public Vector3 spriteScaleMin = new Vector3(0.6f, 0.6f, 0.6f);
    public Vector3 spriteScaleMax = new Vector3(0.9f, 0.9f, 0.9f);
    public int ringsAllowedExistBehindPlayer = 5;
    public float cellSize = 300;
    public float particleScaler = 1.0f;
    public float fieldCenter_DistAhead = 100;
    public float fieldCenter_DistUp;
    public Material airDebrisMaterial = null;
    public Texture2D defaultTexture = null;
    
    int spritesPerCache;
    int ringsPerCache;
   
    Color flashColor = Color.white;
    float flashScaler = 1.0f;
    /// <summary>
    /// Starts far above any flash duration, so no flash is running at first.
    /// </summary>
    float flashTicker = 99.0f;
    
    int currentCache;
    int currentRing;
    bool bDone;
    int[] cacheEndRings;
    Bounds maxBounds;
    
    float[] randomBrightness;
    float globalBrightness;

    bool inited = false;
	/// <summary>
	/// While this static flag is true, "AutoFlashAirDebris" requests are ignored. Init and OnEnable
	/// clear it.
	/// </summary>
	public static bool hasFlashedDirectlyFromLua = false;
	/// <summary>
	/// Length of the running flash, compared against flashTicker.
	/// </summary>
	private float flashDuration; // how long until we finish.
    private int layer;

    float[] pulse = new float[8];
	private float pulseSmoothing = 0; // smoothed pulse with some resistance to pull it to zero
	private bool validDataTrigger = false; // used to make sure there is data in the playhead before we render;
	
	private float[] randomSpeeds;
	
	private List<Material> cacheMaterials;

    /// <summary>
    /// Builds per-run state: eight random brightness factors in [0.65, 1], and the split of sprites
    /// into caches and rings. Integer division drops remainders: 500 sprites over 3 caches gives
    /// 166 each, and with 10 sprites per ring that is 16 rings per cache.
    /// </summary>
    void Init() {
        randomBrightness = new float[8];
        for (int j = 0; j < 8; j++) {
            randomBrightness[j] = Random.Range(0.65f, 1.0f);
        }
		
		cacheEndRings = new int[spriteCaches.Length];
		spritesPerCache = numSprites / spriteCaches.Length;
		for (int i=0; i < spriteCaches.Length; i++) {
			spriteCaches[i].Init(spritesPerCache);
			// The default texture is applied only on the first Init, so a texture set later by
			// message survives rebuilds.
			if (!inited) {
				spriteCaches[i].gameObject.GetComponent<Renderer>().sharedMaterial.mainTexture = defaultTexture;
                airDebrisMaterial.mainTexture = defaultTexture;
                
            }
		}
        ringsPerCache = (spritesPerRing > 0) ? spritesPerCache / spritesPerRing : 0;
        
        // Bounds of maximal size keep the meshes from being culled by their stored bounds.
        maxBounds = new Bounds(Vector3.zero, Vector3.one * float.MaxValue);        
        inited = true;
		hasFlashedDirectlyFromLua = false;
    }

    void OnEnable() {
        Messenger.AddListener("GameplayStart", OnGameplayStart);
        Messenger<AirDebrisParams>.AddListener("UpdateAirDebris", OnUpdateAirDebris);
        Messenger<int, float, float>.AddListener("FlashAirDebris", OnFlashAirDebris);
        Messenger<Color, float, float>.AddListener("FlashAirDebrisColor", OnFlashAirDebrisColor);

        Messenger<int, float, float>.AddListener("AutoFlashAirDebris", OnAutoFlashAirDebris);
        Messenger<Texture>.AddListener("SetAirDebrisTexture", OnSetAirDebrisTexture);
		hasFlashedDirectlyFromLua = false;
    }

    void OnDisable() {
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
        Messenger<AirDebrisParams>.RemoveListener("UpdateAirDebris", OnUpdateAirDebris);
        Messenger<int, float, float>.RemoveListener("FlashAirDebris", OnFlashAirDebris);
        Messenger<Color, float, float>.RemoveListener("FlashAirDebrisColor", OnFlashAirDebrisColor);
        Messenger<int, float, float>.RemoveListener("AutoFlashAirDebris", OnAutoFlashAirDebris);
        Messenger<Texture>.RemoveListener("SetAirDebrisTexture", OnSetAirDebrisTexture);
        CancelInvoke();
    }
    /// <summary>
    /// Lets explicit flashes take priority over automatic ones.
    /// </summary>
    void OnAutoFlashAirDebris(int colorID, float scaler, float duration) {
		if (!hasFlashedDirectlyFromLua) {
			OnFlashAirDebris(colorID, scaler, duration);
		}
    }

    void OnFlashAirDebris(int colorID, float scaler, float duration) {
        Color color = GlobalColors.GetBlockColorFromColorID(colorID);
        OnFlashAirDebrisColor(color, scaler, duration);
    }

    void OnFlashAirDebrisColor(Color color, float scaler, float duration) {
		// Accepts a new flash only if it lasts longer than what remains of the current one. With a
		// 2 s flash 0.5 s in, 1.5 s remains, so a 1 s request is dropped and a 2 s request
		// replaces it. When no flash is running the remainder is zero or negative, so any positive
		// duration is taken.
		if (flashDuration-flashTicker <duration) {
			flashDuration = duration;
        	flashColor = color;
       		if (scaler > 1) {
	            // Only the growth above 1 is multiplied by the skin factor, so a factor of 2 turns
	            // 1.5 into 2. Scalers of 1 or less are kept as given.
	            float diff = scaler-1;
	            flashScaler = 1+diff*SkinManager.airDebrisFlashSizeIncreaseScaler;

	        }   else {
	            flashScaler = scaler;
	        }
	        flashTicker = 0.0f;
		}
    }

    void OnUpdateAirDebris(AirDebrisParams adp) {
        layer = adp.layer;
        cellSize = adp.cellSize;
        particleScaler = adp.particleScaler;
        // Layer, cell size and scale always apply, but the caches are rebuilt only when either
        // count changes.
        if (adp.spritesPerChunk == numSprites && adp.spritesEachRing == spritesPerRing) return;

        numSprites = adp.spritesPerChunk;
        spritesPerRing = adp.spritesEachRing;
        if (spritesPerRing > 0 && numSprites > 0) {
            for (int i = 0; i < spriteCaches.Length; i++) {
                spriteCaches[i].gameObject.SetActive(true);
                spriteCaches[i].gameObject.layer = layer;
            }
            Reset();
        } else {
            for (int i = 0; i < spriteCaches.Length; i++) {
                spriteCaches[i].gameObject.SetActive(false);
            }
            // Deactivating this object also runs OnDisable, which removes every listener, so later
            // messages no longer reach it.
            gameObject.SetActive(false);
        }
    }
    
    void OnSetAirDebrisTexture(Texture tex) {
		// Before the first Reset there are no cache materials, so only the shared material is
		// updated.
		if (cacheMaterials != null) {
			for (int i = 0; i < cacheMaterials.Count; i++) {
				cacheMaterials[i].mainTexture = tex;
			}
		}
		airDebrisMaterial.mainTexture = tex;
    }

    void OnGameplayStart() {
        if (gameObject.activeSelf) {
            // Init runs even when the counts are zero. Reset then calls Init again before building
            // the caches.
            Init();
            if (spritesPerRing != 0 && numSprites != 0) {
                Reset();
            }
        }
    }

    /// <summary>
    /// Adds spritesPerRing sprites for each ring in [startRing, boundRing), each at a random point
    /// in the unit cube, then bakes the cache once. For example, rings 16 to 32 with 10 sprites per
    /// ring add 160 sprites.
    /// </summary>
    void PopulateCache(SpriteCache cache, int startRing, int boundRing) {
        int s = 0;

        for (int i = startRing; i < boundRing; i++) {
            for (int j = 0; j < spritesPerRing; j++) {
                float randomDecide = Random.Range(0f, 1f);
			    SpriteCache.TextureQuadrants type = SpriteCache.TextureQuadrants.BL;
				s++;
                cache.AddOne(
				    new Vector3(Random.Range(0f, 1f), Random.Range(0f, 1f),
                               Random.Range(0f, 1f)),
                    Quaternion.identity,
				    new Vector3(0, 0, 0),
                        Color.white,
				        type);
            }
        }
        cache.Bake();
    }

	
    /// <summary>
    /// Right-multiplies m by a rotation of angle radians about axis 0, 1 or 2, rewriting the two
    /// affected columns row by row. A temporary holds the old value so both formulas use it. Any
    /// other axis value leaves m unchanged.
    /// </summary>
    void postRotate(ref Matrix4x4 m, int axis, float angle) {
        float c = (float)System.Math.Cos(angle);
        float s = (float)System.Math.Sin(angle);
        switch (axis) {
            case 0:
				{
	                float mm01 = c*m.m01 - s*m.m02;
	                m.m02 = s*m.m01 + c*m.m02;
	                m.m01 = mm01;
	
	                mm01 = c*m.m11 - s*m.m12;
	                m.m12 = s*m.m11 + c*m.m12;
	                m.m11 = mm01;
	
	                mm01 = c*m.m21 - s*m.m22;
	                m.m22 = s*m.m21 + c*m.m22;
	                m.m21 = mm01;
	
	                mm01 = c*m.m31 - s*m.m32;
	                m.m32 = s*m.m31 + c*m.m32;
	                m.m31 = mm01;
				}
                break;
            case 1:
				{
	                float mm00 = c*m.m00 + s*m.m02;
	                m.m02 = -s*m.m00 + c*m.m02;
	                m.m00 = mm00;
	
	                mm00 = c*m.m10 + s*m.m12;
	                m.m12 = -s*m.m10 + c*m.m12;
	                m.m10 = mm00;
	
	                mm00 = c*m.m20 + s*m.m22;
	                m.m22 = -s*m.m20 + c*m.m22;
	                m.m20 = mm00;
	
	                mm00 = c*m.m30 + s*m.m32;
	                m.m32 = -s*m.m30 + c*m.m32;
	                m.m30 = mm00;
				}
                break;
            case 2:
				{
	                float mm00 = c*m.m00 - s*m.m01;
	                m.m01 = s*m.m00 + c*m.m01;
	                m.m00 = mm00;
	
	                mm00 = c*m.m10 - s*m.m11;
	                m.m11 = s*m.m10 + c*m.m11;
	                m.m10 = mm00;
	
	                mm00 = c*m.m20 - s*m.m21;
	                m.m21 = s*m.m20 + c*m.m21;
	                m.m20 = mm00;
	
	                mm00 = c*m.m30 - s*m.m31;
	                m.m31 = s*m.m30 + c*m.m31;
	                m.m30 = mm00;
				}
                break;

        }   }
    void Update() {
        // Runs only after gameplay starts and while both counts are nonzero.
        if (Game.Instance.gameplayStarted && numSprites != 0 && spritesPerRing != 0) {
            int offset = 0;

            // Eight fixed spin speeds, one per cache, created once.
            if (randomSpeeds == null) {
				randomSpeeds = new float[] {0.05f, (-0.08f), 0.12f, (-0.03f), 0.23f, (-0.22f), 0.09f, (-0.13f) };
			}

			float pulseScaler = Highway.Instance.rings[SongSync.Playhead.iCurrentRing].intensity;

			// Intensity is treated as zero until it first drops below 0.1, and after that the
			// latch stays set.
			if (pulseScaler < 0.1f) {
				validDataTrigger = true;
			}
			
			if (validDataTrigger == false) {
				pulseScaler = 0;
			}

			// Moves halfway toward the new value each frame: starting from 0 with intensity 0.8,
			// it goes to 0.4, then 0.6.
			pulseSmoothing = (pulseSmoothing* 0.5f) + (pulseScaler*0.5f); 

            pulse[Time.frameCount & 7] = pulseSmoothing;
            
			// Brightness uses the raw ring intensity, not the smoothed value.
			float globalPulse = Highway.Instance.rings[SongSync.Playhead.iCurrentRing].intensity;

            if (SongSync.Playhead.songPos > 0) {
                // Rises by 0.01 per frame while the song plays, so going from 0 to full takes 100
                // frames. It starts at 0, so the debris stays dark until then.
                globalBrightness = Mathf.Min(1.0f, globalBrightness + 0.01f);
            }

            float pScale;
            Color color;
            float psc;
            
            // During a flash, all three values ease back linearly. With a 0.5 s flash 0.25 s in,
            // interp is 0.5 and psc is 1.5. A rumble with last argument 0.4 is sent on every flash
            // frame, and one with 0 on every other frame.
            if (flashTicker < flashDuration) {
                float interp = flashTicker / flashDuration;
                color = Color.Lerp(flashColor, Color.white, interp);
                pScale = Mathf.Lerp(flashScaler, 1.0f, interp);
                psc = Mathf.Lerp(2f, 1f, interp);
                flashTicker += Time.deltaTime;
                Messenger<bool, float, float>.Broadcast("Rumble", false, 0, 0.4f, MessengerMode.DONT_REQUIRE_LISTENER);
            } else {
                color = Color.white;
                pScale = 1f;
                psc = 1f;
                Messenger<bool, float, float>.Broadcast("Rumble", false, 0, 0, MessengerMode.DONT_REQUIRE_LISTENER);
            }
            
            
            
            {  // this is to force things into a {block} since I have too many indents
				// Only caches that Reset gave a material are updated.
				int clength = Mathf.Min(spriteCaches.Length, cacheMaterials.Count);
          		for (int i = 0; i < clength; i++) {
                    	SpriteCache sCache = spriteCaches[i];
                    	Matrix4x4 m = Camera.main.cameraToWorldMatrix;
                    // Each cache spins its camera basis about the camera's z axis at its own
                    // speed, so the layers turn against each other.
                    postRotate(ref m, 2, Time.timeSinceLevelLoad * randomSpeeds[offset] * 40);
                    
                    // The first two matrix columns, with w cleared and then normalized, are passed
                    // as the sprite up and left directions.
                    Vector4 v = m.GetColumn(0);
                    v.w = 0;
                    v = v.normalized;
                    Vector4 j = m.GetColumn(1);
                    j.w = 0;
                    j = j.normalized;

                    cacheMaterials[i].SetVector("cameraUp", v);
                    cacheMaterials[i].SetVector("cameraLeft", -j);
                    cacheMaterials[i].SetFloat("particleScale", pScale*particleScaler);
                    cacheMaterials[i].SetFloat("particleColor", psc*randomBrightness[offset]*globalBrightness*globalPulse);
                    
                    cacheMaterials[i].color = color;
                    
                        // center
                    Transform ct = Camera.main.transform;
                    // The field centers on a point ahead of and above the camera, passed in cell
                    // units.
                    Vector3 cameraCenter = ct.position + ct.forward*fieldCenter_DistAhead + ct.up*fieldCenter_DistUp;
                    cacheMaterials[i].SetVector("cameraCenter", cameraCenter / cellSize);
                    
                    sCache.mesh.bounds = maxBounds;
                    cacheMaterials[i].SetFloat("cellSize", cellSize);

                offset++;
            	}
			}
        }
    }

    /// <summary>
    /// Rebuilds every cache from the current counts, with cache i covering rings from
    /// i*ringsPerCache up to the next multiple. With 16 rings per cache and 3 caches on a 100-ring
    /// highway, the ranges are 0-16, 16-32 and 32-48, and currentRing becomes 48. The first cache
    /// whose range reaches the highway's ring count stops the loop with bDone set, leaving it and
    /// all later caches without a material.
    /// </summary>
    void Reset() {
        Init();
        bDone = false;
        
        cacheMaterials = new List<Material>();
        for (int i = 0; i < spriteCaches.Length; i++) {
            int startRing = i * ringsPerCache;
            int boundRing = startRing + ringsPerCache;
	    cacheEndRings[i] = boundRing;
            if (boundRing < Highway.Instance.rings.Length) {
                PopulateCache(spriteCaches[i], startRing, boundRing);
                cacheMaterials.Add(spriteCaches[i].gameObject.GetComponent<Renderer>().sharedMaterial);
            }   else {
                bDone = true;
                break;
            }
        }
        currentRing = ringsPerCache * spriteCaches.Length;
        currentCache = 0;
    }
		
}

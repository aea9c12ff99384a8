/*
 * Places ring sprites along the highway at rings whose intensity meets a threshold, by filling a
 * SpriteCache with AddOne and then calling Bake. The threshold is the intensity of the ring found
 * at a fraction of Highway's ringIndicesByIntensity list. Rebuilds run on a repeating timer
 * started by GameplayStart, on jumps, and when new Lua parameters change that fraction. In air
 * mode, sprites are placed only during a jump, at the jump's heights. Message listeners are added
 * in OnEnable; OnDisable removes them and stops the timer.
 */
using UnityEngine;
using static SongSync;


public class TunnelSprites : MonoBehaviour
{
    /// <summary>
    /// Picks the ringIndicesByIntensity entry whose ring intensity becomes the threshold; e.g. 0.2
    /// with 500 entries picks index 100.
    /// </summary>
    public float percentRingsHaveTunnel = 0.2f;
    /// <summary>
    /// Sizes renderRings and the sprite cache in Start, and caps both passes of ReBuild.
    /// </summary>
    public int maxCount = 50;
    
    public float updateCheckInterval_Seconds = 5f;
   

    public SpriteCache spriteCache;
    public Surfer surfer;
    /// <summary>
    /// When true, the Air parameter set is used and sprites are placed only on rings crossed
    /// mid-jump, at jump height.
    /// </summary>
    public bool airMode = false;
    public Vector3 offset = new Vector3(0,0,0);
    
    public Vector3 spriteScale = new Vector3(1,1,1);
    public Vector3 spriteScaleAirborne = new Vector3(1,1,1);

    /// <summary>
    /// Reset to zero on each jump and used as the sideways offset of airborne sprites.
    /// </summary>
    float airStrafe = 0;
    public float tiltScaler = 0.5f;
    public float tiltScalerVisualizer = 1f;

    public bool useWhiteForVertexColors;
    public bool useSelectedRingDesign;


    /// <summary>
    /// Rings with intensity at or above this are candidates in ReBuild.
    /// </summary>
    float intensityThreshold;
    TrackServer.Node[] rings;
    
    public struct LuaParams {
        public string texPath;
        public string shaderName;
        public Shader shader;
        public float size;
        public float percentRinged;
        public bool hideAirRings;

        public string lastLoadedTexturePath;
        public bool castShadows;
        public bool receiveShadows;
        public int renderLayer;
        public Vector3 offset;
        public Material mat;
        
        /// <summary>
        /// Shader, shadows, layer, offset and lastLoadedTexturePath are not compared; materials are
        /// compared by instance ID, and one null with one set counts as a change.
        /// </summary>
        public bool isChanged(LuaParams other) {
            if (other.texPath != texPath) {
                return true;
            }
            if (other.shaderName != shaderName) {
                return true;
            }
            if (other.size != size) {
                return true;
            }
            if (other.percentRinged != percentRinged) {
                return true;
            }
            if (other.hideAirRings != hideAirRings) {
                return true;
            }
            
            if ((other.mat!=null && mat==null) || (other.mat==null && mat!=null)) {
                return true;
            }
            
            if (other.mat!=null && mat!=null && mat.GetInstanceID() != other.mat.GetInstanceID()) {
                return true;
            }
            
            return false;
        }
        
        
        
    }
    /// <summary>
    /// A candidate ring is taken only if it is more than ringSkip rings past the last one taken, so
    /// 6 allows at most every seventh ring.
    /// </summary>
    int ringSkip;
    int[] renderRings;
    
    bool hasStarted;
    void Start () {
       	// Reading material gives this renderer its own copy; making it the shared material means
       	// later shader and texture changes touch only this object.
       	Material material = GetComponent<Renderer>().material;
		GetComponent<Renderer>().sharedMaterial = material;
		
        switch (QualitySettings.GetQualityLevel ())
        {
             
            case 0:
                ringSkip = 6;
             break;   
            case 1:
                ringSkip = 2;
            break;   
            default:
                ringSkip = 0;
            break;   
                
        }
        
        
        // Sized once here, so maxCount changes after Start are not reflected.
        renderRings = new int[maxCount];
        
        spriteCache.Init(maxCount);

        if (useSelectedRingDesign && Game.Instance.selectedRingDesign!=null) {
            UpdateToLuaParams(Game.Instance.tunnelSpritelparams);
        }
        hasStarted = true;
    }
    
    void OnUpdateRingsLua(LuaParams lparams) {
        
        
        
        // Messages arriving before Start are ignored, since renderRings and the cache do not exist
        // yet.
        if (hasStarted && useSelectedRingDesign) {
            UpdateToLuaParams(lparams);
        }
    }


    void LoadTexture(LuaParams lparams) {
         // Loads only when no material is supplied, the path is set, and it differs from the last
         // loaded path; the texture goes into this renderer's own material.
         if (lparams.mat==null && !string.IsNullOrEmpty(lparams.texPath) && lparams.texPath != lparams.lastLoadedTexturePath) {
            Loader.instance.AsyncLoadTextureInto(lparams.texPath, gameObject, GetComponent<Renderer>().sharedMaterial);
            lparams.lastLoadedTexturePath = lparams.texPath;
        }
    }
    void UpdateToLuaParams(LuaParams lparams) {
        // The incoming parameters are replaced by the game's air set in air mode.
        if (airMode) {
            lparams = Game.Instance.tunnelSpritelparams_Air;
        }
        
        // Size zero deactivates the object, which runs OnDisable, so listeners are removed and the
        // timer stops until it is re-enabled.
        if (lparams.size == 0) {
             gameObject.SetActive(false);
            spriteCache.Clear();
            return;
        }
        
		// Without a supplied material, the renderer keeps its own copy and only its texture and
		// shader change; a supplied material replaces it outright.
		if (lparams.mat==null) {
	        if (!string.IsNullOrEmpty(lparams.texPath)) {
	            LoadTexture(lparams);
			}
			if (lparams.shader != null) { 
				GetComponent<Renderer>().sharedMaterial.shader = lparams.shader;
			}
		}
		else {
			 GetComponent<Renderer>().sharedMaterial = lparams.mat;
			SetMaterialRenderQueue s = gameObject.GetComponent<SetMaterialRenderQueue>();
			if (s!=null) {
				s.enabled = false;
			}
		}
        
        // A negative size passes the zero check but leaves the scale unchanged.
        if (lparams.size > 0) {
            spriteScale.x = lparams.size;
            spriteScale.y = lparams.size;
        }
        // The threshold is recomputed only when the fraction changes; zero or less keeps the
        // current fraction.
        if (lparams.percentRinged > 0 && lparams.percentRinged != percentRingsHaveTunnel) {
            percentRingsHaveTunnel = lparams.percentRinged;
            rings = Highway.Instance.rings;
			// Min clamps the index, so a fraction of 1 or more picks the last entry; e.g. 0.25 of
			// 400 entries picks index 100.
			int ringIndex = Highway.Instance.ringIndicesByIntensity[Mathf.Min((int)(Highway.Instance.ringIndicesByIntensity.Length * percentRingsHaveTunnel), Highway.Instance.ringIndicesByIntensity.Length - 1)];
            intensityThreshold = rings[ringIndex].intensity;
            
            ReBuild(Playhead.iCurrentRing);
            
        }
		GetComponent<Renderer>().castShadows = lparams.castShadows;
		GetComponent<Renderer>().receiveShadows = lparams.receiveShadows;
		
        offset = lparams.offset;
        gameObject.layer = lparams.renderLayer;
    }

    void OnEnable() {
        Messenger<TrackServer.Node[]>.AddListener("HighwayBuilt_LateOne", OnHighwayBuilt_LateOne);
        Messenger.AddListener("GameplayStart", OnGameplayStart);
        
        Messenger<float>.AddListener("PlayerJumped", OnPlayerJumped);
        Messenger<LuaParams>.AddListener("UpdateRingsLua", OnUpdateRingsLua);
        

    }

    void OnDisable() {
        Messenger<TrackServer.Node[]>.RemoveListener("HighwayBuilt_LateOne", OnHighwayBuilt_LateOne);
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
        Messenger<float>.RemoveListener("PlayerJumped", OnPlayerJumped);
        Messenger<LuaParams>.RemoveListener("UpdateRingsLua", OnUpdateRingsLua);
        CancelInvoke();
    }
	
    /// <summary>
    /// Recomputes the threshold for the new ring array with the current fraction; it does not
    /// rebuild sprites.
    /// </summary>
    void OnHighwayBuilt_LateOne(TrackServer.Node[] rings) {
        this.rings = rings;
		int ringIndex = Highway.Instance.ringIndicesByIntensity[Mathf.Min((int)(Highway.Instance.ringIndicesByIntensity.Length * percentRingsHaveTunnel), Highway.Instance.ringIndicesByIntensity.Length - 1)];
        intensityThreshold = rings[ringIndex].intensity;
    }

   
    void OnGameplayStart() {
		if (Game.Instance.mode == Game.Modes.Visualizer) {
        	tiltScaler = tiltScalerVisualizer;
		}
		
		// CancelInvoke prevents a second repeating timer if GameplayStart arrives again; the first
		// TimedUpdate runs with no delay.
		LuaParams p = !airMode ? Game.Instance.tunnelSpritelparams : Game.Instance.tunnelSpritelparams_Air;
		LoadTexture(p);
        CancelInvoke();
        InvokeRepeating("TimedUpdate", 0, updateCheckInterval_Seconds);
    }
	
    void TimedUpdate() {
        // In air mode with air rings shown, rebuilds happen only while jumping; with air rings
        // hidden, the else branch calls ReBuild, which returns at once.
        if (airMode && !Game.Instance.tunnelSpritelparams.hideAirRings) {
            if (surfer.isJumping) {
                ReBuild(Playhead.iCurrentRing);
            }
        }
        else {
            ReBuild(Playhead.iCurrentRing);
            
        }
    }
    void OnPlayerJumped(float airSeconds) {
        if (airMode && !Game.Instance.tunnelSpritelparams.hideAirRings) {
            airStrafe = 0;
            ReBuild(Playhead.iCurrentRing);
        }
    }

    void ReBuild(int startRing) {
        // Starts 15 rings behind the current one, clamped at 0, so sprites stay just behind the
        // player.
        startRing = Mathf.Max(0, startRing - 15);

        bool lastRingWasRendered = false;
        int landingRing = -1;
        float[] jumpHeights = null;
        int firstRingOfJumpHeights = -1;
        // Jump heights are indexed from the jump's first ring, so the scan starts no earlier than
        // that ring; landingRing stays -1 when not jumping, so no airborne sprites are placed.
        if (airMode) {
            if (surfer.isJumping && !Game.Instance.tunnelSpritelparams.hideAirRings) {
                jumpHeights = surfer.GetJumpHeights();
                firstRingOfJumpHeights = surfer.GetJumpFirstRing();
                if (startRing < firstRingOfJumpHeights) {
                    startRing = firstRingOfJumpHeights;
                }
                landingRing = surfer.landingRing;
            }
        }

        if (airMode && Game.Instance.tunnelSpritelparams.hideAirRings) {
            return;
        }
        
        Vector3 renderPos = new Vector3(0, 0, 0);
        Vector3 offsetDueToSinusoidalMovement = new Vector3(0, 0, 0);
        
        
        // First pass collects up to maxCount qualifying ring indices going forward; e.g. with
        // ringSkip 2 and candidates 10 to 14, only 10 and 13 are taken.
        int renderCount = 0;
        int lastUsedIndex = -999;
        int useIndex=0;
        for (int i = startRing; i < rings.Length; i++) {
            
            if (rings[i].intensity >= intensityThreshold) {
                if ( i > lastUsedIndex + ringSkip) {
                    lastUsedIndex = i;
                    renderRings[useIndex] = i;
                    useIndex++;
                    renderCount++;
                    
                    if (renderCount >= maxCount) {
                        break;
                    }
                }
            }                           
        }
        // The second pass walks the collected rings from farthest to nearest and counts placed
        // sprites again.
        renderCount = 0;
        
        for (int i = useIndex-1; i >= 0; i--) {
            int ringIndex = renderRings[i];

			// Yaw by the ring's rotVector.x, used to turn the sideways strafe offset into the
			// ring's heading.
			Quaternion tiltToUp = Quaternion.AngleAxis(rings[ringIndex].rotVector.x, Vector3.up);
			Quaternion ringTilt = rings[ringIndex].rot;
            
            renderPos.x = rings[ringIndex].pos.x;
            renderPos.y = rings[ringIndex].pos.y;
            renderPos.z = rings[ringIndex].pos.z;
            lastRingWasRendered = false;
            // The offset is rotated by the ring's rotation, so it follows the track's tilt.
            renderPos += ringTilt * offset;
            
				// An airborne ring gets its height from the jump table; only rings before the
				// landing ring with a valid height index are marked, and unmarked rings are
				// skipped in air mode.
				if (airMode && ringIndex < landingRing) {
					int jumpHeightIndex = ringIndex - firstRingOfJumpHeights;
					if (jumpHeightIndex >= 0 && jumpHeightIndex < jumpHeights.Length) {
                		renderPos.y = jumpHeights[jumpHeightIndex];

						offsetDueToSinusoidalMovement.x = airStrafe;		// intentional usage of raw airstrafe - it fakes the screen swerve 
						offsetDueToSinusoidalMovement.y = 0;
						offsetDueToSinusoidalMovement.z = 0;
						
						offsetDueToSinusoidalMovement = (tiltToUp) * offsetDueToSinusoidalMovement;		
						
						
                        renderPos += offsetDueToSinusoidalMovement;
						
						lastRingWasRendered = true;
					}
				}

            if (!airMode || (airMode && lastRingWasRendered)) {
                // Airborne sprites use spriteScaleAirborne; the colour is white or the ring's own
                // colour.
                spriteCache.AddOne(renderPos, ringTilt,  !lastRingWasRendered ? spriteScale : spriteScaleAirborne, !useWhiteForVertexColors ? rings[ringIndex].color : Color.white);

				renderCount++;
				if (renderCount >= maxCount) {
					break;
				}
            }
            
            if (ringIndex < startRing-50) {
                break;
            }
        }
        
        // Bake is skipped when nothing was added.
        if (renderCount > 0) {
            spriteCache.Bake(false);        
        }
    }
}

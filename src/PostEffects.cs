/*
 * Adds post-processing components to its own object on request and runs a chain of effect
 * materials over each rendered frame. AddEffect appends a material and, on first use, points
 * sourceCam at a screen-sized render texture so OnRenderImage can read that camera's picture.
 * OnRenderImage passes the frame through when no materials exist, blits once for a single
 * material, and otherwise ping-pongs through two temporary textures. The EndCleanup message sets a
 * flag that stops all rendering work.
 */
using UnityEngine;
using System.Collections;
using UnityStandardAssets.ImageEffects;
using System.Collections.Generic;

public class PostEffects : MonoBehaviour
{	
      public List<Material> effects;
	  public RenderTexture rt;
	  public Camera sourceCam;
	  
	  /// <summary>
	  /// Runs for the life of the component. After each frame while the game runs, it sets the fog
	  /// height to the camera's height plus globalFogHeight, so the fog follows the camera
	  /// vertically.
	  /// </summary>
	  IEnumerator UpdateFogHeightEveryFrameCO (GlobalFogU5 gf)
	  {
		while( true )
		{
			if( Game.Instance.gameIsRunning )
			{
				gf.height = Camera.main.transform.position.y + globalFogHeight; //Note: This number has to be a special number to match the height of the blur texture.  Fog height is 130.
			}
			yield return new WaitForEndOfFrame ();
		}
	  }
	  
	public float globalFogHeight = 130.0f; //need this with special number
	
	/// <summary>
	/// height becomes both the starting fog height and the offset that the coroutine adds to the
	/// camera height every frame.
	/// </summary>
	public void AddGlobalFog(Color c, float height, float heightScale)
	{
		GlobalFogU5 gf = gameObject.AddComponent<GlobalFogU5>();
		gf.fogShader = Shader.Find("Hidden/GlobalFogU5");
		gf.heightDensity = 0.0075f;
		gf.heightFog = true;
		gf.height = height;
		
		globalFogHeight = height; //Global fog height is a mystery we cannot control that changes the overall height of the globalFog by this value knomatter what.
		
		StartCoroutine( UpdateFogHeightEveryFrameCO( gf ) ); //I don't know how to make a mobile global fog, it seems silly for us to adjust it every frame into the mobile global fog, because that's all our fog is, but for now we'll do this.
	}
	
	public void AddSSAOPro()
	{
		gameObject.AddComponent<SSAOPro>();
	}
	
	public void AddSENaturalBloomAndDirtyLens( float bloomIntensity, Texture2D dirt, float dirtIntensity)
	{
		SENaturalBloomAndDirtyLens bloom = gameObject.AddComponent<SENaturalBloomAndDirtyLens>();		
		bloom.bloomIntensity = bloomIntensity;
		bloom.lensDirtTexture = dirt;
		bloom.lensDirtIntensity = dirtIntensity;		
	}
	
	public void AddHeathenSelectiveGlow()
	{
		// Looks the composite shader up by its name with a trailing space first, and falls back to
		// the name without it.
		Shader compositeShader = Shader.Find("Hidden/Composite Selective Glow ");
		if (compositeShader == null) {
			compositeShader = Shader.Find("Hidden/Composite Selective Glow");
		}
		
		SelectiveGlow sg = gameObject.AddComponent<SelectiveGlow>();
		sg.compositeShader = compositeShader;
		sg.renderGlowShader = Shader.Find("Hidden/Render Selective Glow");
		sg.blurShader = Shader.Find("Hidden/HeathenBlurConeTap");
		sg.fastBlurShader = Shader.Find("Hidden/_HeathenFastBlur");
		// Quality level 0 uses the fast blur shader; any higher level uses the cone-tap blur.
		if (QualitySettings.GetQualityLevel() > 0) {
			sg.UseFastBlur = false;
		} else {
			sg.UseFastBlur = true;
		}
		sg.Init(); // initialize the shaders and materials to prevent any issues prior to game start.
	}

	public void AddAmplifyColorEffect(Texture2D LUT, float blendAmount, Texture2D blend, Texture2D mask){
		AmplifyColorEffect amp = gameObject.AddComponent<AmplifyColorEffect>();
		amp.LutTexture = LUT;
		amp.BlendAmount = blendAmount;
		amp.LutBlendTexture = blend;
		amp.MaskTexture = mask;
		amp.QualityLevel = AmplifyColor.Quality.Standard;
	}
	
	public void AddSSR()
	{	
		// Adds no component. It only activates the ssr object of an SSREnabler already on this
		// object, and does nothing if there is none.
		SSREnabler ssrObj = gameObject.GetComponent<SSREnabler>();
		if( ssrObj != null && ssrObj.ssr != null ) {
			ssrObj.ssr.SetActive(true);
		}
	}
	
	public void AddEffect( Material mat ) //can add to it over and over happily.
    {
		// The texture is created only while sourceCam has no target, so repeated calls keep the
		// first one and only grow the material list.
		if( sourceCam != null && ! Game.Instance.renderGameCamerasToTexture && sourceCam.targetTexture == null ) //can't do the following after the game has started because it will crash, so we don't do if rendering to texture is enabled.
		{
			rt = new RenderTexture (Screen.width, Screen.height, 24, RenderTextureFormat.Default, RenderTextureReadWrite.sRGB);
			sourceCam.targetTexture = rt;
			sourceCam.clearFlags = CameraClearFlags.SolidColor; //must be set to clear the cam buffer or framebuffer will explode
			sourceCam.backgroundColor = new Color( 0,0,0,0);	//such that in unity, our effects are displayed behind the post fx preview
		}
		if( effects == null )
			effects = new List<Material>();
		effects.Add( mat );
    }
	
	void OnEnable() {
		Messenger.AddListener("EndCleanup", OnEndCleanup );
	}
	
	void OnDisable() {
		Messenger.RemoveListener("EndCleanup", OnEndCleanup );
	}
	
	bool gameplayEnded = false;	
	
	//so we don't glitch when camera gets deactivated
	void OnEndCleanup() {
		gameplayEnded = true;
	}
	
	//So if gfx cameras are turned off, don't write to the render texture, which doesn't exist anymore!
	void OnRenderImage(RenderTexture source, RenderTexture destination)
	{
		// After EndCleanup nothing is written, not even a pass-through blit.
		if( gameplayEnded )
			return;
		
		// With no effects, the frame passes through unchanged.
		if( effects == null || effects.Count == 0 )
		{
			Graphics.Blit( source, destination );
			return;
		}
		
		if( effects.Count == 1) //if just one, don't do all the extra render texture stuff we do for multiple effects (its probaby fast because RenderTexture is temporary, but this should still speed things up)
		{
			//normal
			if( sourceCam == null )
			{  //don't do Blit if we're rendering game cameras to screen because it weirdly blits an empty render texture.				
				Graphics.Blit( source, destination, effects[0] ); //if source cam is in text mode we don't blit because blitting is set up to render input cam to output camera.
			}
			else if( ! Game.Instance.renderGameCamerasToTexture ) //don't to this if rendering cameras to textures - this is because our game is using the targ cam off the bat.
			{
				//alternate
				Graphics.Blit( sourceCam.targetTexture, destination, effects[0] ); //use this one only when sourceCam is in text mode and sourceCam.targCam.texture == rt.
			}
			return;
		}
		
		RenderTexture t = RenderTexture.GetTemporary (Screen.width, Screen.height, 24, RenderTextureFormat.Default);
		RenderTexture t2 = RenderTexture.GetTemporary (Screen.width, Screen.height, 24, RenderTextureFormat.Default);
		
		// Effects read from sourceCam's texture when it is set, or else from source. They
		// ping-pong between t and t2, and the last one writes to destination. Example with three
		// effects: source to t, t to t2, t2 to destination.
		RenderTexture iN = (sourceCam == null)? source: sourceCam.targetTexture;
		RenderTexture oUT = t;
		for( int i = 0; i < effects.Count; i++ )
		{
			if( effects[i] != null)
			{
				if( i == effects.Count - 1)
				{
					oUT = destination;
				}
				Graphics.Blit( iN, oUT, effects[i] );
				// Without swapping in t2 here, the swap below would make source the next output,
				// and the second effect would write into it.
				if( i == 0 ) //if first effect, this allows proper update of effect layers
				{
					iN = t2;
				}
				RenderTexture temp = iN;
				iN = oUT;
				oUT = temp;
				
				/*               Example:
				
				src  -> t
				t    -> t2
				t2	 -> t
				t    -> out
				
				1    t  = t
				2    t  = t2
				3	 t2 = t
				4    t  = out
				
				CAM( SRC->t ) 
				CAM( t->t2 )
				CAM( t2->t )
				CAM( t-> out )

				*/
			}
		}
		
		// Both temporaries are taken and released within every multi-effect frame.
		RenderTexture.ReleaseTemporary( t );
		RenderTexture.ReleaseTemporary( t2 );
		
	}
}

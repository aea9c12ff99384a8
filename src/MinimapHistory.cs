/*
 * Makes a texture as wide as the minimap and twice its height, attaches it to this object's
 * renderer material or GUITexture, and clears it to transparent whenever HighwayBuilt_LateOne
 * delivers the track nodes.
 */
using UnityEngine;

public class MinimapHistory : MonoBehaviour {
	public MinimapTexture minimap;	
	
	Texture2D texture;	
	int width; 
	int height; 
	int pixelsFromTop = 0; 
	int pixelsFromSide = 0; 
	
	void OnEnable(){
		Messenger<TrackServer.Node[]>.AddListener("HighwayBuilt_LateOne", OnHighwayBuilt_LateOne);
	}
	void OnDisable(){
		Messenger<TrackServer.Node[]>.RemoveListener("HighwayBuilt_LateOne", OnHighwayBuilt_LateOne);
	}
	
	// Use this for initialization
	void Start (){
		width = minimap.width; 
		height = minimap.height * 2; 		
		
		if (GetComponent<Renderer>())
		{
			// The texture stays null when the object has neither a Renderer nor a GUITexture, so
			// Build and SetPixel then need one of them.
			texture = new Texture2D (width, height, TextureFormat.ARGB32, false);									
			GetComponent<Renderer>().material.mainTexture = texture;
		}
		else if (GetComponent(typeof(GUITexture)))
		{
			GUITexture gt = GetComponent(typeof(GUITexture)) as GUITexture; 
			// The bottom edge sits half the texture height plus pixelsFromTop below the screen
			// top.
			gt.pixelInset = new Rect(pixelsFromSide,Screen.height-height/2-pixelsFromTop,width,height); 
			texture = new Texture2D (width, height, TextureFormat.ARGB32, false);
			gt.texture = texture;
		}			
	}
	
	void OnHighwayBuilt_LateOne(TrackServer.Node[] rings)
	{
		Build(rings);
	}	
		
	public void SetPixel(int x, int y, Color color)
	{
		texture.SetPixel(x,y,color);
		// Apply uploads the whole texture, so this costs one upload per pixel.
		texture.Apply();
	}
	
	void Build(TrackServer.Node[] rings)
	{
		
		// Build fills all width times height pixels with Color.clear in one SetPixels call.
		Color[] fillColor = new Color[width*height]; 
		for (int i = 0; i < fillColor.Length; i++)
			fillColor[i] = Color.clear; 		
		
		texture.SetPixels(fillColor);
		texture.Apply();
	}
}

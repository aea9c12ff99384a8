using UnityEngine;

public class UIFrameCoach : MonoBehaviour
{
	public GameObject insiderChild;
	public float top_ExtraThickness;
	/// <summary>
	/// Relative thickness of the frame.
	/// </summary>
	public float frameThicknesss = 1f;
	
	/// <summary>
	/// Stretch the background image as a banner at the top of the frame. This can be used for multi-panels that have a name label at the top.
	/// </summary>
	public GameObject topBanner;
    /// <summary>
    /// Stretch the background image as banners at the left, one beside the other. We can use this for multi-panels that have handbook images at the left.
    /// </summary>
    public GameObject[] leftBanners;
	
	/// <summary>
	/// Square ratio, meaning height over width, for the topBanner object, which is the part of the parent FrameCoach object that should get stretched using this script.
	/// </summary>
	public float topBannerSquareRatio = 1f;
    /// <summary>
    /// Array of square ratios, meaning width over height, for images that we stretch into banners.
    /// </summary>
    public float[] leftBannerSquareRatios;

    // Last scale of the UIFrameCoach object that we observed.
    Vector3 prevScale;
	float prevFrameThickness;
	float prevtop_ExtraThickness;
	float prevTopBannerSquareRatio;
	
	void Awake()
	{
		prevScale = transform.localScale;
		prevFrameThickness = frameThicknesss;
		prevtop_ExtraThickness = top_ExtraThickness;
		
		prevTopBannerSquareRatio = topBannerSquareRatio;
	}
	
	
	void Start()
	{
		if( insiderChild == null)
		{
			insiderChild = transform.GetChild(0).gameObject;
		}
		ScaleInsiderChild();
	}
	
	public void RescaleImages()
	{
		ScaleInsiderChild();
	}
	
	void ScaleInsiderChild()
	{
		Vector3 s = transform.localScale;
		float xThickness = 0.01f / (s.x/37.5f) * frameThicknesss;
		float yThickness = 0.01f / (s.y/37.5f) * frameThicknesss;
		float ytoppadding = (0.01f / (s.y/37.5f)) * top_ExtraThickness;
		yThickness += ytoppadding;
		
		insiderChild.transform.localScale = new Vector3(1f-xThickness, 1f - yThickness, 1f);
		insiderChild.transform.localPosition = new Vector3(0f, ytoppadding/-2f, -0.1f);
		
		
		if( topBanner != null)
		{
			float localCoachXScale = s.x * insiderChild.transform.localScale.x;
			float localCoachYScale = s.y * insiderChild.transform.localScale.y;
			float temp = localCoachXScale * topBannerSquareRatio;
			
			topBanner.transform.localScale = new Vector3(1, temp / localCoachYScale, 1);
			float t = (1f - topBanner.transform.localScale.y) / 2f;
			
			topBanner.transform.localPosition = new Vector3(0, t, -0.01f);
		}

        // The banners at the left are placed side by side from left to right, each one stretched vertically.
		if( leftBanners != null)
		{
            float sumOfPrevRatios = 0f;
            // Loop, each new loop for another banner object.
            for (int p = 0; p < leftBanners.Length; p++)
            {
                // The x scale will be y times the ratio.
                float localCoachXScale = s.y * insiderChild.transform.localScale.y * leftBannerSquareRatios[p];
                float localCoachYScale = s.x * insiderChild.transform.localScale.x;
                float temp = localCoachXScale;

                // Set the scale of the banner
                leftBanners[p].transform.localScale = new Vector3( temp / localCoachYScale, 1f, 1f);

                

                // Calculate the position. It moves the edge of the banner to -0.5, which is the left edge of the frame. With the addition of half the banner's width so the center is in the right place.
                float t = -0.5f + leftBanners[p].transform.localScale.x / 2f;
                
                // Set the position of the banner.
                leftBanners[p].transform.localPosition = new Vector3(t + sumOfPrevRatios, 0, -0.01f);

                sumOfPrevRatios += leftBanners[p].transform.localScale.x;
            }
		}
		
		prevScale = s;
		prevFrameThickness = frameThicknesss;
		prevtop_ExtraThickness = top_ExtraThickness;
	}

    public void ChangeTopBannerSquareRatio(float newRatio)
    {
        topBannerSquareRatio = newRatio;
        ScaleInsiderChild();
    }
}

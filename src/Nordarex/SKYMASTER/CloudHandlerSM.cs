/*
 * Drives a set of cloud layer objects and their materials from a SkyMasterManager, both in the
 * editor and in play mode. Start resolves the materials, snaps each one to its target values and
 * copies the scene's current layer scales and heights into the inspector fields. Each Update
 * writes those fields back to the layers and calls UpdateCloudParams once per material, which
 * eases wind, density, colours, coverage and scattering properties toward time-of-day or gradient
 * targets. Update then sets the rainbow alpha and, in play mode only, fires two reusable lightning
 * bolts, turns layers to face the main camera and moves them to follow the Hero. Coverage, Horizon
 * and EnableLightning are fields that the per-material calls share and rewrite.
 */
using UnityEngine;


 
namespace Nordarex.SKYMASTER {
    /// <summary>
    /// ExecuteInEditMode makes Start and Update run in the editor as well, which is why many steps
    /// branch on Application.isPlaying: the editor gets instant blends and previews, and lightning,
    /// rotation and following only run in play mode.
    /// </summary>
    [ExecuteInEditMode]
    public class CloudHandlerSM : MonoBehaviour {
        /// <summary>
        /// When set, Update moves every cloud layer and the SideSPlane, SideCSPlane and
        /// RotCloudsSPlane transforms to the Hero's x and z each frame, keeping their heights.
        /// </summary>
        public bool followPlayer = false;
        /// <summary>
        /// Turns RotClouds and SideClouds to the main camera's yaw each frame; it has no effect in
        /// the editor because Update returns before the rotation step there.
        /// </summary>
        public bool rotateWithCamera = false;
        /// <summary>
        /// Adds SideCClouds to the camera-facing rotation; it is only read inside the
        /// rotateWithCamera branch.
        /// </summary>
        public bool rotateMultiQuadC = false;
        /// <summary>
        /// These offsets are added to the curve or SkyManager values before they are written to
        /// _ColorDiff, the _SunColor alpha and _FogFactor.
        /// </summary>
        public float IntensityDiffOffset = 0;
        public float IntensitySunOffset = 0;
        public float IntensityFogOffset = 0;

        /// <summary>
        /// When set, RotClouds takes a pitch from the camera height instead of plain yaw-following,
        /// and SideClouds and SideCClouds stop following the camera's yaw.
        /// </summary>
        [HideInInspector]
        public bool EnableInsideClouds = false;
        /// <summary>
        /// Read only on the gradient path: picks SkyManager.gradSkyColor instead of
        /// gradCloudFogColor as the _FogColor target.
        /// </summary>
        public bool FogFromSkyGrad = false;
        /// <summary>
        /// Eases each yaw toward the camera with a factor of deltaTime times 20 (about 0.33 at 60
        /// fps) instead of copying it outright.
        /// </summary>
        [HideInInspector]
        public bool LerpRot = false;
        /// <summary>
        /// When set, intensities come from SkyManager's VcloudLightDiff, VcloudFog and
        /// VcloudSunIntensity instead of this component's three curves.
        /// </summary>
        public bool CurvesFromSkyMaster = false;

        /// <summary>
        /// DomeClouds enables FlatBedClouds. DomeScale becomes its localScale, DomeHeights.x its
        /// world height and DomeHeights.y the _CutHeight of cloudFlatMat. Start writes z as 0.
        /// </summary>
        public bool DomeClouds = true;
        public Vector3 DomeScale;
        public Vector3 DomeHeights;

        /// <summary>
        /// Same pattern as the dome for SideClouds and cloudSidesMat: a toggle, a scale, then a
        /// height and cut height in x and y.
        /// </summary>
        public bool MultiQuadClouds = false;
        public Vector3 MultiQuadScale;
        public Vector3 MultiQuadHeights;

        /// <summary>
        /// The A, B and C groups repeat the pattern for SideAClouds, SideBClouds and SideCClouds
        /// with their own materials.
        /// </summary>
        public bool MultiQuadAClouds = false;
        public Vector3 MultiQuadAScale;
        public Vector3 MultiQuadAHeights;

        public bool MultiQuadBClouds = false;
        public Vector3 MultiQuadBScale;
        public Vector3 MultiQuadBHeights;

        public bool MultiQuadCClouds = false;
        public Vector3 MultiQuadCScale;
        public Vector3 MultiQuadCHeights;

        /// <summary>
        /// The OneQuad group applies the same pattern to RotClouds and cloudRotMat.
        /// </summary>
        public bool OneQuadClouds = false;
        public Vector3 OneQuadScale;
        public Vector3 OneQuadHeights;

        /// <summary>
        /// In play mode Update detaches some of these from their parent and toggles them together
        /// with the matching cloud layer; followPlayer moves them with the Hero.
        /// </summary>
        public Transform FlatBedSPlane;
        public Transform SideSPlane;
        public Transform SideASPlane;
        public Transform SideBSPlane;
        public Transform SideCSPlane;
        public Transform RotCloudsSPlane;


        /// <summary>
        /// When set, the weather drives Coverage, Horizon and EnableLightning and overwrites
        /// whatever the inspector holds. Start and UpdateCloudParams then read
        /// SkyManager.currentWeatherName, so SkyManager must be assigned.
        /// </summary>
        public bool WeatherDensity = false;
        /// <summary>
        /// Sets the material's _FogUnity to 1 when on and 0 when off.
        /// </summary>
        public bool UseUnityFog = false;

        /// <summary>
        /// Coverage target while the weather is HeavyStorm and WeatherDensity is on.
        /// </summary>
        public float StormCoverage = 0;
        public SkyMasterManager SkyManager;

        /// <summary>
        /// When set, the rainbow alpha follows the weather instead of staying at
        /// rainboxMaxIntensity.
        /// </summary>
        public bool autoRainbow = false;
        /// <summary>
        /// Latch that is set while it rains. was_rain_end_time is refreshed every rainy frame, so
        /// after the rain stops it holds the last rainy frame's fixedTime.
        /// </summary>
        private bool was_rain = false;
        private float was_rain_end_time = 0;
        /// <summary>
        /// Read only in the editor preview, as the rainbow alpha for Cloudy weather.
        /// </summary>
        public float rainboxMinIntensity = 0;

        /// <summary>
        /// Only ClearDay gets the colour, coverage and transparency blends on the non-gradient
        /// path; Custom leaves those properties as the material has them.
        /// </summary>
        public enum CloudPreset
        {
            Custom,
            ClearDay,
        };

        public CloudPreset cloudType = CloudPreset.ClearDay;
        /// <summary>
        /// Live values that UpdateCloudParams lerps the materials toward. With WeatherDensity on
        /// they are lerped toward the storm or clear-day targets again on every call.
        /// </summary>
        public float Coverage = -0.12f;
        public float Transp = 0.51f;
        public float Intensity = 0.1f;
        public float Horizon = 0.1f;

        /// <summary>
        /// rainbowApperSpeed scales the per-frame alpha lerp, rainbowTime is how many seconds after
        /// rain the rainbow stays at full strength, and rainboxMaxIntensity caps the alpha.
        /// </summary>
        public float rainbowApperSpeed = 1;
        public float rainbowTime = 60;
        public float rainboxMaxIntensity = 0.7f;

        /// <summary>
        /// Start sets the rainbow alpha to 0 in play mode so that Update's slow lerp fades it in
        /// from nothing.
        /// </summary>
        public Material rainbowMat;
        /// <summary>
        /// Any of these left empty is filled in Start, in play mode, from the first MeshRenderer
        /// under the matching cloud transform, inactive ones included.
        /// </summary>
        public Material cloudFlatMat;
        public Material cloudSidesMat;
        public Material cloudSidesAMat;
        public Material cloudSidesBMat;
        public Material cloudSidesCMat;
        public Material cloudRotMat;

        /// <summary>
        /// Update reads each of these every frame to toggle its layer, so all six are expected to
        /// be assigned.
        /// </summary>
        public Transform FlatBedClouds;
        public Transform SideClouds;
        public Transform SideAClouds;
        public Transform SideBClouds;
        public Transform SideCClouds;
        public Transform RotClouds;

        /// <summary>
        /// Instantiated lazily, twice, the first time lightning is enabled in play mode; the two
        /// copies are reused for every strike.
        /// </summary>
        public GameObject LightningPrefab;
        /// <summary>
        /// Overwritten every UpdateCloudParams call while WeatherDensity is on: true in HeavyStorm,
        /// false otherwise.
        /// </summary>
        public bool EnableLightning = false;

        private int prev_preset = 0;

        /// <summary>
        /// Without this flag, UpdateCloudParams stops after the wind step and leaves colour,
        /// density, coverage and scattering untouched.
        /// </summary>
        public bool HasScatterShader = false;
        /// <summary>
        /// Each call then copies SkyManager's m_fRayleighScaleDepth, m_Kr and m_Km into fog_depth,
        /// reileigh and mieCoefficient, replacing the inspector values.
        /// </summary>
        public bool UpdateScatterShader = false;

        /// <summary>
        /// These three constants are read only by totalRayleigh, where they build the numerator and
        /// denominator that are shared by all three channels.
        /// </summary>
        private const float n = 1.0003f;
        private const float N = 2.545E25f;
        private const float pn = 0.035f;

        /// <summary>
        /// Evaluated at SkyManager.calcColorTime. Both end keys are 0.4, and the non-gradient path
        /// adds 0.3 to the result, so at time 0 _ColorDiff becomes 0.7 plus IntensityDiffOffset.
        /// </summary>
        public AnimationCurve IntensityDiff = new AnimationCurve(new Keyframe(0, 0.4f),
                                                                   new Keyframe(0.374f, 0.2920f),
                                                                   new Keyframe(0.600f, 0.2766f),
                                                                   new Keyframe(0.757f, 0.2780f),
                                                                   new Keyframe(0.798f, 0.2710f),
                                                                   new Keyframe(0.849f, 0.2750f),
                                                                   new Keyframe(0.887f, 0.2480f),
                                                                   new Keyframe(0.944f, 0.2800f),
                                                                   new Keyframe(1.000f, 0.4f)
            );

        /// <summary>
        /// Its value, plus IntensityFogOffset, is written directly to _FogFactor; the keys rise
        /// from 5 to a peak of 11 at 0.88 and return to 5 at 1.
        /// </summary>
        public AnimationCurve IntensityFog = new AnimationCurve(new Keyframe(0, 5),
                                                                   new Keyframe(.75f, 10),
                                                                   new Keyframe(.88f, 11),
                                                                   new Keyframe(.89f, 10.58f),
                                                                   new Keyframe(1f, 5)
          );

        /// <summary>
        /// Used only on the gradient path, where it becomes the alpha of the _SunColor target; it
        /// peaks at 0.303 at 0.839.
        /// </summary>
        public AnimationCurve IntensitySun = new AnimationCurve(new Keyframe(0, 0.078f),
                                                                   new Keyframe(0.1864f, 0.1480f),
                                                                   new Keyframe(0.71f, 0.1290f),
                                                                   new Keyframe(0.839f, 0.3030f),
                                                                   new Keyframe(0.9f, 0.1300f),
                                                                   new Keyframe(1.000f, 0.0780f)
            );

        /// <summary>
        /// Day targets for ClearDay on the non-gradient path. The night branch also uses the Day
        /// shadow, tint and fog colours, and the dusk-to-night branch uses 30% of DayCloudColor and
        /// 4 times DayCloudShadowCol.
        /// </summary>
        public Color DayCloudColor = new Color(0.9019608f, 0.9019608f, 0.9019608f, 0.07843138f);
        public Color DayCloudShadowCol = new Color(0.2392157f, 0.2392157f, 0.3176471f, 0.2745098f);
        public Color DayCloudTintCol = new Color(0.04313726f, 0.04313726f, 0.04313726f, 1f);
        public Color DayCloudFogCol = new Color(0.7686275f, 0.8588235f, 0.9176471f, 1f);
        public float DayFogFactor = 1f;
        public float DayIntensity = 0.1f;

        /// <summary>
        /// Dawn targets, used only when Dawn is true and Dusk is false.
        /// </summary>
        public Color DawnCloudColor = new Color(0.9058824f, 0.7450981f, 0.9411765f, 0.4313726f);
        public Color DawnCloudShadowCol = new Color(0.2745098f, 0.01176471f, 0.01176471f, 0.4078432f);
        public Color DawnCloudTintCol = new Color(0.04313726f, 0.03921569f, 0.03921569f, 1);
        public Color DawnCloudFogCol = new Color(0.9647059f, 0.07450981f, 0.05490196f, 0.8823529f);
        public float DawnFogFactor = 1.94f;
        public float DawnIntensity = -3.79f;

        //for dusk and dawn
        public Color DuskCloudColor = new Color(0.12156863f, 0.11372549f, 0.11372549f, 0.14509805f);
        /// <summary>
        /// These Dusk targets, together with DuskCloudColor above, apply while both Sun and Dusk
        /// are true and Night is not yet true.
        /// </summary>
        public Color DuskCloudShadowCol = new Color(0.6313726f, 0.3215686f, 0.1529412f, 0.2470588f);
        public Color DuskCloudTintCol = new Color(0.04313726f, 0.03921569f, 0.03921569f, 1);
        public Color DuskCloudFogCol = new Color(0.9647059f, 0.07450981f, 0.05490196f, 0.8823529f);
        public float DuskFogFactor = 1.94f;
        public float DuskIntensity = -1.25f;

        /// <summary>
        /// The only night-specific target; all other night properties reuse the Day colours.
        /// </summary>
        public Color NightCloudColor = new Color(0.8627451f, 0.8823529f, 0.8235294f, 0.02745098f);

        /// <summary>
        /// fog_depth is the T argument of totalMie and is also written as is. reileigh scales betaR
        /// and mieCoefficient scales betaM; the other two are passed straight to the shader.
        /// </summary>
        public float fog_depth = 0.29f;
        public float reileigh = 1.3f;
        public float mieCoefficient = 1;
        public float mieDirectionalG = 0.1f;
        public float ExposureBias = 0.11f;
        /// <summary>
        /// Per-channel values fed to both scattering functions: betaR scales with 1/lambda^4 and
        /// betaM with 1/lambda^2, so the z channel scatters most.
        /// </summary>
        public Vector3 lambda = new Vector3(680e-9f,
                                            550e-9f, 450e-9f);
        /// <summary>
        /// Per-channel multiplier applied in totalMie.
        /// </summary>
        public Vector3 K = new Vector3(0.9f, 0.5f, 0.5f);

        /// <summary>
        /// WindStrength scales the wind vector and WindParallaxFactor scales both the target and
        /// the rate of _Velocity2. CloudDensity is the _Density target.
        /// </summary>
        public float WindStrength = 1;
        public float WindParallaxFactor = 1.2f;
        public float CloudDensity = 0.0001f;


        /// <summary>
        /// Written directly into _Velocity2.w with no lerp. The ClearDay and Storm values below are
        /// the WeatherDensity targets; StormSunColor gives only its rgb, and its alpha is replaced
        /// by the sun intensity.
        /// </summary>
        public float CloudEvolution = 0.07f;
        public float ClearDayCoverage = -0.12f;
        public float ClearDayHorizon = 0.1f;
        public float StormHorizon = 0.01f;
        public Color StormSunColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);

        /// <summary>
        /// A strike fires when more than lightning_every plus or minus lightning_rate_offset
        /// seconds have passed, and the bolts are hidden once max_lightning_time seconds have
        /// passed since the last strike.
        /// </summary>
        public float lightning_every = 15;
        public float max_lightning_time = 2f;
        public float lightning_rate_offset = 5;

        /// <summary>
        /// Starts at 0, so the first strike comes as soon as Time.fixedTime passes the first rolled
        /// interval.
        /// </summary>
        private float last_lightning_time = 0;
        private Transform LightningOne;
        private Transform LightningTwo;

        // Use this for initialization
        void Start() {
            // Material lookup, the snap pass and the weather setup run only in play mode; the
            // scale and height snapshot at the end runs in both modes.
            if (Application.isPlaying)
            {
                // Zeroing the alpha here makes Update's slow lerp fade the rainbow in from
                // nothing.
                if (rainbowMat != null) {
                    Color c1 = rainbowMat.GetColor("_Color");
                    rainbowMat.SetColor("_Color", new Color(c1.r, c1.g, c1.b, 0));
                }

                // Reading .material from the renderer gives that renderer its own material
                // instance, so the later SetFloat and SetColor calls do not alter the shared
                // asset. This lookup indexes [0] and so needs at least one MeshRenderer under the
                // transform.
                if (cloudFlatMat == null) {
                    cloudFlatMat = FlatBedClouds.gameObject.GetComponentsInChildren<MeshRenderer>(true)[0].material;
                }
                if (cloudSidesMat == null) {
                    cloudSidesMat = SideClouds.gameObject.GetComponentsInChildren<MeshRenderer>(true)[0].material;
                }

                if (cloudSidesAMat == null) {
                    cloudSidesAMat = SideAClouds.gameObject.GetComponentsInChildren<MeshRenderer>(true)[0].material;
                }

                if (cloudSidesBMat == null) {
                    cloudSidesBMat = SideBClouds.gameObject.GetComponentsInChildren<MeshRenderer>(true)[0].material;
                }

                if (cloudSidesCMat == null) {
                    cloudSidesCMat = SideCClouds.gameObject.GetComponentsInChildren<MeshRenderer>(true)[0].material;
                }

                if (cloudRotMat == null) {
                    cloudRotMat = RotClouds.gameObject.GetComponentsInChildren<MeshRenderer>(true)[0].material;
                }


                // Passing Init as true makes aTime 10000, so every clamped lerp factor reaches 1
                // and each material jumps straight to its targets instead of easing in over many
                // frames.
                if (SkyManager != null)
                {
                    if (cloudFlatMat != null)
                    {
                        UpdateCloudParams(true, cloudFlatMat);
                    }

                    if (cloudSidesMat != null)
                    {
                        UpdateCloudParams(true, cloudSidesMat);
                    }

                    if (cloudSidesAMat != null)
                    {
                        UpdateCloudParams(true, cloudSidesAMat);
                    }

                    if (cloudSidesBMat != null)
                    {
                        UpdateCloudParams(true, cloudSidesBMat);
                    }

                    if (cloudSidesCMat != null)
                    {
                        UpdateCloudParams(true, cloudSidesCMat);
                    }

                    if (cloudRotMat != null)
                    {
                        UpdateCloudParams(true, cloudRotMat);
                    }
                }

                // Unlike the per-frame path, this sets the storm or clear values outright, so play
                // starts at the right coverage and lightning state without blending.
                if (WeatherDensity)
                {
                    if (SkyManager.currentWeatherName == SkyMasterManager.Volume_Weather_types.HeavyStorm)
                    {
                        Coverage = StormCoverage;
                        Horizon = StormHorizon;
                        EnableLightning = true;
                    }
                    else
                    {
                        Coverage = ClearDayCoverage;
                        Horizon = ClearDayHorizon;
                        EnableLightning = false;
                    }
                }
            }

            // Copying the current layout into the fields matters because Update writes those
            // fields back every frame; if a field were left at its default zero vector, the layer
            // would be scaled to nothing.
            if (FlatBedClouds != null)
            {
                if (cloudFlatMat != null) {
                    DomeScale = FlatBedClouds.localScale;
                    DomeHeights = new Vector3(FlatBedClouds.position.y, cloudFlatMat.GetFloat("_CutHeight"), 0);
                }
            }

            if (SideClouds != null) {
                if (cloudSidesMat != null) {
                    MultiQuadScale = SideClouds.localScale;
                    MultiQuadHeights = new Vector3(SideClouds.position.y, cloudSidesMat.GetFloat("_CutHeight"), 0);
                }
            }

            if (SideAClouds != null) {
                if (cloudSidesAMat != null)
                {
                    MultiQuadAScale = SideAClouds.localScale;
                    MultiQuadAHeights = new Vector3(SideAClouds.position.y, cloudSidesAMat.GetFloat("_CutHeight"), 0);
                }
            }

            if (SideBClouds != null) {
                if (cloudSidesBMat != null)
                {
                    MultiQuadBScale = SideBClouds.localScale;
                    MultiQuadBHeights = new Vector3(SideBClouds.position.y, cloudSidesBMat.GetFloat("_CutHeight"), 0);
                }
            }

            if (SideCClouds != null) {
                if (cloudSidesCMat != null)
                {
                    MultiQuadCScale = SideCClouds.localScale;
                    MultiQuadCHeights = new Vector3(SideCClouds.position.y, cloudSidesCMat.GetFloat("_CutHeight"), 0);
                }
            }

            if (RotClouds != null) {
                if (cloudRotMat != null)
                {
                    OneQuadScale = RotClouds.localScale;
                    OneQuadHeights = new Vector3(RotClouds.position.y, cloudRotMat.GetFloat("_CutHeight"), 0);
                }
            }
        }

        /// <summary>
        /// Applies the same scalar expression to each channel, divided by that channel's lambda^4.
        /// With the default lambda, z/x = (680/450)^4 ≈ 5.21, so the third channel gets about 5.2
        /// times the first. Multiplying N by lambda^4 keeps the denominator near 3, well within
        /// float range.
        /// </summary>
        static Vector3 totalRayleigh(Vector3 lambda)
        {
            return new Vector3(
                (8.0f * Mathf.Pow((float)System.Math.PI, 3.0f) * Mathf.Pow(Mathf.Pow(n, 2.0f) - 1.0f, 2.0f) * (6.0f + 3.0f * pn)) / (3.0f * N * Mathf.Pow(lambda.x, 4.0f) * (6.0f - 7.0f * pn)),
                (8.0f * Mathf.Pow((float)System.Math.PI, 3.0f) * Mathf.Pow(Mathf.Pow(n, 2.0f) - 1.0f, 2.0f) * (6.0f + 3.0f * pn)) / (3.0f * N * Mathf.Pow(lambda.y, 4.0f) * (6.0f - 7.0f * pn)),
                (8.0f * Mathf.Pow((float)System.Math.PI, 3.0f) * Mathf.Pow(Mathf.Pow(n, 2.0f) - 1.0f, 2.0f) * (6.0f + 3.0f * pn)) / (3.0f * N * Mathf.Pow(lambda.z, 4.0f) * (6.0f - 7.0f * pn))
                );
        }

        /// <summary>
        /// Strikes are placed inside an axis-aligned box centred on this transform's position, with
        /// half-extents of localScale/2; its rotation is not used. Lightning only fires while it is
        /// assigned.
        /// </summary>
        public Transform LightningBox;

        /// <summary>
        /// Multiplies a constant by (2π/lambda)^2 and by K for each channel. With the defaults T =
        /// 0.29, c ≈ 5.8e-18, and for x, (2π/680e-9)^2 ≈ 8.54e13, which gives about 6.1e-4 after
        /// 0.434, π and K.x = 0.9.
        /// </summary>
        static Vector3 totalMie(Vector3  lambda, Vector3  K, float T)
        {
            float c = (0.2f * T) * 1E-16f;
            return new Vector3(
                0.434f * c * (float)System.Math.PI * Mathf.Pow((2.0f * (float)System.Math.PI) / lambda.x, 2.0f) * K.x,
                0.434f * c * (float)System.Math.PI * Mathf.Pow((2.0f * (float)System.Math.PI) / lambda.y, 2.0f) * K.y,
                0.434f * c * (float)System.Math.PI * Mathf.Pow((2.0f * (float)System.Math.PI) / lambda.z, 2.0f) * K.z
                );
        }

        /// <summary>
        /// Called once per material from Start (Init true) and from Update (Init false), so up to
        /// six times per frame. Each call reads the material's current values and writes lerped
        /// ones back; the field writes at the end carry over into the next call.
        /// </summary>
        private void UpdateCloudParams(bool Init, Material oceanMat)
        {
            // The flags overlap rather than exclude each other. In auto mode Rot_Sun_X = 5 makes
            // Sun and Dawn true, 70 makes Sun and Dusk true, and 90 makes Sun, Dusk and Night all
            // true. In manual mode, hours are compared against 9, 10, 17 and 22, each plus
            // Shift_dawn.
            bool Sun = ((SkyManager.AutoSunPosition && SkyManager.Rot_Sun_X > 0) || (!SkyManager.AutoSunPosition && SkyManager.Current_Time > 9 + SkyManager.Shift_dawn && SkyManager.Current_Time <= SkyManager.NightTimeMax + SkyManager.Shift_dawn));
            bool Dusk = ((SkyManager.AutoSunPosition && SkyManager.Rot_Sun_X > 65) || (!SkyManager.AutoSunPosition && SkyManager.Current_Time > 17 + SkyManager.Shift_dawn));
            bool Night = ((SkyManager.AutoSunPosition && SkyManager.Rot_Sun_X > 85) || (!SkyManager.AutoSunPosition && SkyManager.Current_Time > 22 + SkyManager.Shift_dawn));
            bool Dawn = ((SkyManager.AutoSunPosition && SkyManager.Rot_Sun_X < 10) || (!SkyManager.AutoSunPosition && SkyManager.Current_Time < 10 + SkyManager.Shift_dawn));

            float aTime = Time.deltaTime; // wind and sun angle change

            // Unity's Lerp functions clamp t to the 0..1 range, so 10000 turns every blend factor
            // below into 1, an instant snap.
            if (Init)
            {
                aTime = 10000;
            }

            // Without a wind zone the velocities keep whatever the material already holds.
            if (SkyManager.windZone != null)
            {
                var wVelocity = oceanMat.GetVector("_Velocity1");
                var wVelocity2 = oceanMat.GetVector("_Velocity2");
                float wIntensity = SkyManager.windZone.windMain;

                // The vector is the wind zone's forward direction on the ground plane, scaled by
                // -windMain and WindStrength. For example, forward (1,0,0) with windMain 2 gives
                // (-2, 0, 0, 0.014).
                Vector4 wDirAmp = new Vector4(
                (SkyManager.windZone.transform.forward.x)
                , (SkyManager.windZone.transform.forward.z)
                , 0
                , -0.007f
                ) * (-wIntensity) * WindStrength * 1f;

                // Very slow on purpose: at 60 fps t is about 0.0021 × 0.0167 ≈ 3.5e-5 per frame,
                // but during the Init pass it is clamped to 1.
                oceanMat.SetVector("_Velocity1", Vector4.Lerp(wVelocity, wDirAmp, 0.0001f * aTime * 21));
                // The second layer drifts toward the wind vector scaled by WindParallaxFactor, at
                // a rate that also scales with that factor. Its z is forced to 0 and its w carries
                // CloudEvolution.
                oceanMat.SetVector("_Velocity2", new Vector4(
                    Mathf.Lerp(wVelocity2.x, wDirAmp.x * WindParallaxFactor * 1f, 0.0001f * aTime * 11 * WindParallaxFactor * 1f),
                    Mathf.Lerp(wVelocity2.y, wDirAmp.y * WindParallaxFactor * 1f, 0.0001f * aTime * 11 * WindParallaxFactor),
                    0,
                    CloudEvolution));
            }

            // Only the wind step above runs without the scatter shader.
            if (!HasScatterShader)
                return;

            // These copies persist in the fields, so the inspector values for these three are
            // replaced until the flag is turned off.
            if (UpdateScatterShader)
            {
                fog_depth = SkyManager.m_fRayleighScaleDepth;
                reileigh = SkyManager.m_Kr;
                mieCoefficient = SkyManager.m_Km;
            }

            // Only the steps after the wind snap in the editor; the wind still eases by deltaTime
            // there unless Init is set.
            if (!Application.isPlaying)
                aTime = 10000;

            Color domeSunColor = oceanMat.GetColor("_SunColor");
            Color domeShadowColor = oceanMat.GetColor("_ShadowColor");
            // The +0.05 floor moves density at least 5% of the remaining gap per call; at 60 fps t
            // ≈ 0.27 × 0.0167 + 0.05 ≈ 0.055.
            float dayDensity = oceanMat.GetFloat("_Density");
            oceanMat.SetFloat("_Density", Mathf.Lerp(dayDensity, CloudDensity, 0.27f * aTime + 0.05f));
            float domeCoverage = oceanMat.GetFloat("_Coverage");
            float domeTransp = oceanMat.GetFloat("_Transparency");
            float domeHFactor = oceanMat.GetFloat("_HorizonFactor");

            Color domeTintColor = oceanMat.GetColor("_Color");
            Color domeFogColor = oceanMat.GetColor("_FogColor");

            if (UseUnityFog) {
                oceanMat.SetFloat("_FogUnity", 1); //use unity fog
            } else {
                oceanMat.SetFloat("_FogUnity", 0); //use custom fog
            }

            // For example, SPEED 1 gives 0.33, which is about 0.0055 per frame at 60 fps once
            // multiplied by aTime.
            float LerpSpeed = 0.3f * (SkyManager.SPEED + 0.1f);

            // The ×1000 in the editor, combined with aTime 10000, saturates every blend so the
            // preview shows the target at once.
            if (!Application.isPlaying) {
                LerpSpeed = 1000 * LerpSpeed;
            }

            // Non-gradient path: the colours come from this component's Day, Dawn, Dusk and Night
            // fields.
            if (!SkyManager.VolCloudGradients)
            { //use normal values
                float fogIntensity = 0;
                float diffIntensity = 0;
                if (!CurvesFromSkyMaster)
                {
                    // The extra 0.3 is added only on this path; the gradient path below uses the
                    // raw value plus its offset.
                    diffIntensity = IntensityDiff.Evaluate(SkyManager.calcColorTime) + IntensityDiffOffset + 0.3f; //diff
                    fogIntensity = IntensityFog.Evaluate(SkyManager.calcColorTime) + IntensityFogOffset;//fog
                }
                else
                {
                    diffIntensity = SkyManager.VcloudLightDiff + IntensityDiffOffset + 0.3f;
                    fogIntensity = SkyManager.VcloudFog + IntensityFogOffset;
                }

                if (Sun)
                {
                    // The negated forward of the sun object points back toward the light, which is
                    // the direction the shader receives.
                    oceanMat.SetVector("sunPosition", (-SkyManager.SunObj.transform.forward.normalized));

                    if (Dusk)
                    {
                        if (!Night) //to blend between the two
                        {
                            // At dusk the sun colour blends three times faster than the other
                            // properties.
                            if (cloudType == CloudPreset.ClearDay)
                            {
                                oceanMat.SetColor("_SunColor", Color.Lerp(domeSunColor, DuskCloudColor, LerpSpeed * 3 * aTime));
                                oceanMat.SetColor("_ShadowColor", Color.Lerp(domeShadowColor, DuskCloudShadowCol, LerpSpeed * aTime));

                                oceanMat.SetFloat("_Coverage", Mathf.Lerp(domeCoverage, Coverage, LerpSpeed * aTime));
                                oceanMat.SetFloat("_Transparency", Mathf.Lerp(domeTransp, Transp, LerpSpeed * aTime));
                                oceanMat.SetColor("_Color", Color.Lerp(domeTintColor, DuskCloudTintCol, LerpSpeed * aTime));

                                oceanMat.SetColor("_FogColor", Color.Lerp(domeFogColor, DuskCloudFogCol, LerpSpeed * aTime));
                            }
                        }
                        else
                        {
                            // Sun, Dusk and Night are all true, the late stage: the sun colour
                            // eases toward 30% of DayCloudColor at a fifth of the rate. Shadow
                            // goes toward 4 times DayCloudShadowCol, alpha included (0.2745
                            // becomes about 1.1), and fog moves four times faster.
                            if (cloudType == CloudPreset.ClearDay)
                            {
                                oceanMat.SetColor("_SunColor", Color.Lerp(domeSunColor, DayCloudColor*0.3f, 0.2f * LerpSpeed * aTime));
                                oceanMat.SetColor("_ShadowColor", Color.Lerp(domeShadowColor, 4*DayCloudShadowCol, LerpSpeed * aTime));

                                oceanMat.SetFloat("_Coverage", Mathf.Lerp(domeCoverage, Coverage, LerpSpeed * aTime));
                                oceanMat.SetFloat("_Transparency", Mathf.Lerp(domeTransp, Transp, LerpSpeed * aTime));
                                oceanMat.SetColor("_Color", Color.Lerp(domeTintColor, DayCloudTintCol, LerpSpeed * aTime));

                                oceanMat.SetColor("_FogColor", Color.Lerp(domeFogColor, DayCloudFogCol, 4*LerpSpeed * aTime));
                            }
                        }
                    }
                    else
                    {
                        // Dawn is only checked when Dusk is false, so Dusk wins whenever both
                        // flags hold.
                        if (Dawn)
                        {
                            if (cloudType == CloudPreset.ClearDay)
                            {
                                oceanMat.SetColor("_SunColor", Color.Lerp(domeSunColor, DawnCloudColor, 1 * LerpSpeed * aTime));
                                oceanMat.SetColor("_ShadowColor", Color.Lerp(domeShadowColor, DawnCloudShadowCol, LerpSpeed * aTime));

                                oceanMat.SetFloat("_Coverage", Mathf.Lerp(domeCoverage, Coverage, LerpSpeed * aTime));
                                oceanMat.SetFloat("_Transparency", Mathf.Lerp(domeTransp, Transp, LerpSpeed * aTime));
                                oceanMat.SetColor("_Color", Color.Lerp(domeTintColor, DawnCloudTintCol, LerpSpeed * aTime));

                                oceanMat.SetColor("_FogColor", Color.Lerp(domeFogColor, DawnCloudFogCol, LerpSpeed * aTime));
                            }
                        }
                        else
                        {
                            // Plain daytime: neither Dusk nor Dawn holds.
                            if (cloudType == CloudPreset.ClearDay)
                            {
                                oceanMat.SetColor("_SunColor", Color.Lerp(domeSunColor, DayCloudColor, 0.3f * LerpSpeed * aTime));
                                oceanMat.SetColor("_ShadowColor", Color.Lerp(domeShadowColor, DayCloudShadowCol, LerpSpeed * aTime));

                                oceanMat.SetFloat("_Coverage", Mathf.Lerp(domeCoverage, Coverage, LerpSpeed * aTime));
                                oceanMat.SetFloat("_Transparency", Mathf.Lerp(domeTransp, Transp, LerpSpeed * aTime));
                                oceanMat.SetColor("_Color", Color.Lerp(domeTintColor, DayCloudTintCol, LerpSpeed * aTime));

                                oceanMat.SetColor("_FogColor", Color.Lerp(domeFogColor, DayCloudFogCol, LerpSpeed * aTime));
                            }
                        }
                    }
                }
                else //night time
                {
                    // At night the moon's direction replaces the sun's, and every target other
                    // than NightCloudColor is a Day colour.
                    oceanMat.SetVector("sunPosition", (-SkyManager.MoonObj.transform.forward.normalized));

                    if (cloudType == CloudPreset.ClearDay)
                    {
                        oceanMat.SetColor("_SunColor", Color.Lerp(domeSunColor, NightCloudColor, LerpSpeed * 0.8f * aTime));
                        oceanMat.SetColor("_ShadowColor", Color.Lerp(domeShadowColor, 1 * DayCloudShadowCol, LerpSpeed * aTime));

                        oceanMat.SetFloat("_Coverage", Mathf.Lerp(domeCoverage, Coverage, LerpSpeed * aTime));
                        oceanMat.SetFloat("_Transparency", Mathf.Lerp(domeTransp, Transp, LerpSpeed * aTime));
                        oceanMat.SetColor("_Color", Color.Lerp(domeTintColor, DayCloudTintCol, LerpSpeed * aTime));

                        oceanMat.SetColor("_FogColor", Color.Lerp(domeFogColor, DayCloudFogCol, 4*LerpSpeed * aTime));
                    }
                }

                // Written for every preset, so Custom still gets the diffuse, horizon and fog
                // intensity updates.
                oceanMat.SetFloat("_ColorDiff", diffIntensity);
                // The same +0.05 floor as density, so the horizon keeps converging even with a
                // very small deltaTime.
                oceanMat.SetFloat("_HorizonFactor", Mathf.Lerp(domeHFactor, Horizon, LerpSpeed*aTime+0.05f));
                    oceanMat.SetFloat("_FogFactor", fogIntensity); //Fog intensity
            }

            // The scattering terms are recomputed from the current fields on every call, whichever
            // path ran above.
            oceanMat.SetVector("betaR", totalRayleigh(lambda) * reileigh);
            oceanMat.SetVector("betaM", totalMie(lambda, K, fog_depth) * mieCoefficient);
            oceanMat.SetFloat("fog_depth", fog_depth);
            oceanMat.SetFloat("mieCoefficient", mieCoefficient);
            oceanMat.SetFloat("mieDirectionalG", mieDirectionalG);
            oceanMat.SetFloat("ExposureBias", ExposureBias);

            // minLerp is a per-call floor on the gradient blends; the editor uses a larger one for
            // a fast preview.
            float minLerp = 0.002f;
            if (!Application.isPlaying)
                minLerp = 0.1f;

            // The gradient path takes its colours from SkyManager's gradients and applies them for
            // every preset, not just ClearDay.
            if (SkyManager.VolCloudGradients)
            { //use gradients
                if (Sun)
                {
                    oceanMat.SetVector("sunPosition", (-SkyManager.SunObj.transform.forward.normalized));
                }
                else
                {
                    oceanMat.SetVector("sunPosition", (-SkyManager.MoonObj.transform.forward.normalized));
                }

                oceanMat.SetFloat("_Transparency", Mathf.Lerp(domeTransp, Transp, LerpSpeed * aTime));
                oceanMat.SetFloat("_HorizonFactor", Mathf.Lerp(domeHFactor, Horizon, LerpSpeed*aTime + 0.05f));

                float sunIntensity = 0;
                float diffIntensity = 0;
                float fogIntensity = 0;

                if (!CurvesFromSkyMaster)
                {
                    // No 0.3 is added to diffIntensity here, unlike the non-gradient path.
                    sunIntensity = IntensitySun.Evaluate(SkyManager.calcColorTime) + IntensitySunOffset; //sun
                    diffIntensity = IntensityDiff.Evaluate(SkyManager.calcColorTime) + IntensityDiffOffset; //diff
                    fogIntensity = IntensityFog.Evaluate(SkyManager.calcColorTime) + IntensityFogOffset;//fog
                }
                else
                {
                    sunIntensity = SkyManager.VcloudSunIntensity + IntensitySunOffset;
                    diffIntensity = SkyManager.VcloudLightDiff + IntensityDiffOffset;
                    fogIntensity = SkyManager.VcloudFog + IntensityFogOffset;
                }


                // StormSunColor is used only in play mode; the editor always previews
                // gradCloudLitColor.
                if (WeatherDensity && Application.isPlaying)
                {
                    if (SkyManager.currentWeatherName == SkyMasterManager.Volume_Weather_types.HeavyStorm)
                    {
                        oceanMat.SetColor("_SunColor", Color.Lerp(domeSunColor, new Color(StormSunColor.r, StormSunColor.g, StormSunColor.b, sunIntensity), LerpSpeed * 0.8f * aTime + minLerp));
                    }
                    else
                    {

                        oceanMat.SetColor("_SunColor", Color.Lerp(domeSunColor, new Color(SkyManager.gradCloudLitColor.r, SkyManager.gradCloudLitColor.g,
                                                                                        SkyManager.gradCloudLitColor.b, sunIntensity), LerpSpeed * 0.8f * aTime + minLerp));
                    }
                }
                else
                {
                    oceanMat.SetColor("_SunColor", Color.Lerp(domeSunColor, new Color(SkyManager.gradCloudLitColor.r, SkyManager.gradCloudLitColor.g,
                                                                                    SkyManager.gradCloudLitColor.b, sunIntensity), LerpSpeed * 0.8f * aTime + minLerp));
                }

                // The shadow alpha comes from SkyManager.VolCloudTransp rather than from a colour
                // field.
                oceanMat.SetColor("_ShadowColor", Color.Lerp(domeShadowColor, new Color(SkyManager.gradCloudShadeColor.r, SkyManager.gradCloudShadeColor.g,
                                                                                        SkyManager.gradCloudShadeColor.b, SkyManager.VolCloudTransp), LerpSpeed*0.8f*aTime + minLerp));

                oceanMat.SetFloat("_ColorDiff", diffIntensity);

                if (FogFromSkyGrad) {
                    oceanMat.SetColor("_FogColor", Color.Lerp(domeFogColor, SkyManager.gradSkyColor, 4*LerpSpeed * aTime + minLerp));
                } else {
                    oceanMat.SetColor("_FogColor", Color.Lerp(domeFogColor, SkyManager.gradCloudFogColor, 4*LerpSpeed * aTime + minLerp));
                }

                oceanMat.SetFloat("_FogFactor", fogIntensity); //Fog intensity
                // Coverage is eased here for every preset, using the same floor.
                oceanMat.SetFloat("_Coverage", Mathf.Lerp(domeCoverage, Coverage, LerpSpeed * aTime + minLerp));
            }


            // These writes change the shared fields, so with several materials in a frame Coverage
            // and Horizon take one lerp step per call. In storm, t = aTime + 0.05 ≈ 0.067 per call
            // at 60 fps; during Init every target is reached at once.
            if (WeatherDensity)
            {
                if (SkyManager.currentWeatherName == SkyMasterManager.Volume_Weather_types.HeavyStorm)
                {
                    Coverage = Mathf.Lerp(Coverage, StormCoverage, aTime + 0.05f);
                    Horizon = Mathf.Lerp(Horizon, StormHorizon, aTime + 0.05f);
                    EnableLightning = true;
                }
                else
                {
                    // Clearing coverage uses the slower LerpSpeed-based rate, while Horizon uses
                    // the same fast rate as the storm case.
                    Coverage = Mathf.Lerp(Coverage, ClearDayCoverage, LerpSpeed * 0.8f * aTime + minLerp);
                    Horizon = Mathf.Lerp(Horizon, ClearDayHorizon, aTime + 0.05f);
                    EnableLightning = false;
                }
            }

        }

        // Update is called once per frame
        void Update() {
            // Each layer block activates or deactivates the layer's GameObject from its toggle.
            // While the layer is on, it writes the scale, world height and material cut height
            // from the fields, keeping the layer's x and z.
            if (MultiQuadClouds)
            {
                if (!SideClouds.gameObject.activeInHierarchy)
                {
                    SideClouds.gameObject.SetActive(true);
                }

                if (SideClouds != null)
                {
                    if (cloudSidesMat) {
                        // The fields are now the source of truth: any edit to the transform is
                        // overwritten on the next frame.
                        SideClouds.localScale = MultiQuadScale;
                        SideClouds.position = new Vector3(SideClouds.position.x, MultiQuadHeights.x, SideClouds.position.z);
                        cloudSidesMat.SetFloat("_CutHeight", MultiQuadHeights.y);
                    }
                }
            }
            else
            {
                if (SideClouds.gameObject.activeInHierarchy)
                {
                    SideClouds.gameObject.SetActive(false);
                }
            }


            // Same handling for the A layer.
            if (MultiQuadAClouds)
            {
                if (!SideAClouds.gameObject.activeInHierarchy)
                {
                    SideAClouds.gameObject.SetActive(true);
                }

                if (SideAClouds != null)
                {
                    if (cloudSidesAMat) {
                        SideAClouds.localScale = MultiQuadAScale;
                        SideAClouds.position = new Vector3(SideAClouds.position.x, MultiQuadAHeights.x, SideAClouds.position.z);
                        cloudSidesAMat.SetFloat("_CutHeight", MultiQuadAHeights.y);
                    }
                }
            }
            else
            {
                if (SideAClouds.gameObject.activeInHierarchy)
                {
                    SideAClouds.gameObject.SetActive(false);
                }
            }


            // Same handling for the B layer.
            if (MultiQuadBClouds)
            {
                if (!SideBClouds.gameObject.activeInHierarchy)
                {
                    SideBClouds.gameObject.SetActive(true);
                }

                if (SideBClouds != null)
                {
                    if (cloudSidesBMat) {
                        SideBClouds.localScale = MultiQuadBScale;
                        SideBClouds.position = new Vector3(SideBClouds.position.x, MultiQuadBHeights.x, SideBClouds.position.z);
                        cloudSidesBMat.SetFloat("_CutHeight", MultiQuadBHeights.y);
                    }
                }
            }
            else
            {
                if (SideBClouds.gameObject.activeInHierarchy)
                {
                    SideBClouds.gameObject.SetActive(false);
                }
            }


            // Same handling for the C layer.
            if (MultiQuadCClouds)
            {
                if (!SideCClouds.gameObject.activeInHierarchy)
                {
                    SideCClouds.gameObject.SetActive(true);
                }

                if (SideCClouds != null)
                {
                    if (cloudSidesCMat) {
                        SideCClouds.localScale = MultiQuadCScale;
                        SideCClouds.position = new Vector3(SideCClouds.position.x, MultiQuadCHeights.x, SideCClouds.position.z);
                        cloudSidesCMat.SetFloat("_CutHeight", MultiQuadCHeights.y);
                    }
                }
            }
            else
            {
                if (SideCClouds.gameObject.activeInHierarchy)
                {
                    SideCClouds.gameObject.SetActive(false);
                }
            }


            // Same handling for RotClouds, driven by OneQuadClouds.
            if (OneQuadClouds)
            {
                if (!RotClouds.gameObject.activeInHierarchy)
                {
                    RotClouds.gameObject.SetActive(true);
                }

                if (RotClouds != null)
                {
                    if (cloudRotMat) {
                        RotClouds.localScale = OneQuadScale;
                        RotClouds.position = new Vector3(RotClouds.position.x, OneQuadHeights.x, RotClouds.position.z);
                        cloudRotMat.SetFloat("_CutHeight", OneQuadHeights.y);
                    }
                }
            }
            else
            {
                if (RotClouds.gameObject.activeInHierarchy)
                {
                    RotClouds.gameObject.SetActive(false);
                }
            }

            // Same handling for the dome, FlatBedClouds.
            if (DomeClouds)
            {
                if (!FlatBedClouds.gameObject.activeInHierarchy)
                {
                    FlatBedClouds.gameObject.SetActive(true);
                }

                if (FlatBedClouds != null)
                {
                    if (cloudFlatMat) {
                        FlatBedClouds.localScale = DomeScale;
                        FlatBedClouds.position = new Vector3(FlatBedClouds.position.x, DomeHeights.x, FlatBedClouds.position.z);
                        cloudFlatMat.SetFloat("_CutHeight", DomeHeights.y);
                    }
                }
            }
            else
            {
                if (FlatBedClouds.gameObject.activeInHierarchy)
                {
                    FlatBedClouds.gameObject.SetActive(false);
                }
            }

            // The flat and rotating materials are updated only while their toggle is on, but the
            // four side materials are checked only for their transform being assigned, so they
            // keep updating while their layer is switched off.
            if (SkyManager != null)
            {
                if (cloudFlatMat != null)
                {
                    if (DomeClouds)
                        UpdateCloudParams(false, cloudFlatMat);
                }


                if (cloudSidesMat != null)
                {
                    if (SideClouds)
                        UpdateCloudParams(false, cloudSidesMat);
                }


                if (cloudSidesAMat != null)
                {
                    if (SideAClouds)
                        UpdateCloudParams(false, cloudSidesAMat);
                }

                if (cloudSidesBMat != null)
                {
                    if (SideBClouds)
                        UpdateCloudParams(false, cloudSidesBMat);
                }

                if (cloudSidesCMat != null)
                {
                    if (SideCClouds)
                        UpdateCloudParams(false, cloudSidesCMat);
                }

                if (cloudRotMat != null)
                {
                    if (OneQuadClouds)
                    {
                        UpdateCloudParams(false, cloudRotMat);
                    }
                }
            }

            if (rainbowMat != null)
            {
                Color c1 = rainbowMat.GetColor("_Color");
                // In the editor the alpha is set outright with no fade, so the inspector shows the
                // final strength at once.
                if (!Application.isPlaying) {

                    float rainboxModIntensity = rainboxMaxIntensity;

                    if (autoRainbow)
                    {
                        if (SkyManager.currentWeatherName == SkyMasterManager.Volume_Weather_types.Rain ||
                            SkyManager.currentWeatherName == SkyMasterManager.Volume_Weather_types.HeavyStorm ||
                            SkyManager.currentWeatherName == SkyMasterManager.Volume_Weather_types.HeavyStormDark) {
                            // Rain gives the full maximum and the storms give a third; for
                            // example, 0.7 becomes about 0.233.
                            rainboxModIntensity = (SkyManager.currentWeatherName == SkyMasterManager.Volume_Weather_types.Rain ? rainboxMaxIntensity / 1 : rainboxMaxIntensity / 3);
                        }

                        if (SkyManager.currentWeatherName == SkyMasterManager.Volume_Weather_types.Cloudy)
                        {
                            rainboxModIntensity = (rainboxMinIntensity);
                        }
                    }

                    rainbowMat.SetColor("_Color", new Color(c1.r, c1.g, c1.b, rainboxModIntensity));
                }
                else
                {
                    // In play mode, any weather that is not Cloudy leaves the target at
                    // rainboxMaxIntensity.
                    float rainboxModIntensity = rainboxMaxIntensity;

                    if (autoRainbow)
                    {
                        // A dark storm starts the latch only if it is not already set. Rain and
                        // HeavyStorm refresh the end time on every frame.
                        if (SkyManager.currentWeatherName == SkyMasterManager.Volume_Weather_types.Rain ||
                            SkyManager.currentWeatherName == SkyMasterManager.Volume_Weather_types.HeavyStorm ||
                            (SkyManager.currentWeatherName == SkyMasterManager.Volume_Weather_types.HeavyStormDark && !was_rain))
                        {
                            was_rain = true;
                            was_rain_end_time = Time.fixedTime;

                            rainboxModIntensity = (SkyManager.currentWeatherName == SkyMasterManager.Volume_Weather_types.Rain ? rainboxMaxIntensity / 1 : rainboxMaxIntensity / 3);
                        }

                        if (SkyManager.currentWeatherName == SkyMasterManager.Volume_Weather_types.Cloudy)
                        {
                            if (was_rain)
                            {
                                // Seconds since the last rainy frame.
                                float rainboxTime = Time.fixedTime - was_rain_end_time;

                                if (rainboxTime > rainbowTime)
                                {
                                    // For example, with max 0.7 and rainbowTime 60, at 61 seconds
                                    // this gives about 0.0115, which is under 0.05, so the latch
                                    // clears and the next Cloudy frame targets 0.
                                    rainboxModIntensity = rainboxMaxIntensity / (rainboxTime);
                                    if (rainboxModIntensity < 0.05f ||rainboxTime <= 0)
                                        was_rain = false;
                                }
                                else
                                {
                                    // While the elapsed time is at most rainbowTime this ratio is
                                    // 1 or more times the maximum, and it is clamped to the
                                    // maximum below. At 0 seconds a positive numerator divides to
                                    // infinity, which the clamp also turns into the maximum.
                                    rainboxModIntensity = rainbowTime * rainboxMaxIntensity / rainboxTime;
                                }
                                
                            }
                            else
                            {
                                rainboxModIntensity = (0);
                            }

                            if (rainboxModIntensity > rainboxMaxIntensity)
                                rainboxModIntensity = rainboxMaxIntensity;
                        }
                    }

                    // A factor of about 0.002 per frame moves the alpha roughly 0.2% of the gap
                    // each frame, so the rainbow fades in and out over many seconds.
                    rainbowMat.SetColor("_Color", Color.Lerp(c1, new Color(c1.r, c1.g, c1.b, rainboxModIntensity), Time.deltaTime * 0.001f * rainbowApperSpeed + 0.002f));
                }
            }

            // Everything below runs only in play mode.
            if (!Application.isPlaying)
                return;

            if (EnableLightning)
            {
                // The bolts are created once, hidden, and then reused; each strike only moves and
                // re-shows them.
                if (LightningOne == null)
                {
                    LightningOne = Instantiate(LightningPrefab).transform;
                    LightningOne.gameObject.SetActive(false);
                }

                if (LightningTwo == null)
                {
                    LightningTwo = Instantiate(LightningPrefab).transform;
                    LightningTwo.gameObject.SetActive(false);
                }

                if (LightningBox != null)
                {
                    // The interval is re-rolled every frame: with the defaults it is 15 minus a
                    // value between -5 and 5, so between 10 and 20 seconds.
                    if (Time.fixedTime - last_lightning_time > lightning_every - Random.Range(-lightning_rate_offset, lightning_rate_offset))
                    {
                        // Each vector holds the minimum and maximum of one axis. For example, x =
                        // 0 with localScale.x = 100 gives (-50, 50).
                        Vector2 vx = LightningBox.position.x * Vector2.one + (LightningBox.localScale.x / 2) * new Vector2(-1, 1);
                        Vector2 vy = LightningBox.position.y * Vector2.one + (LightningBox.localScale.y / 2) * new Vector2(-1, 1);
                        Vector2 vz = LightningBox.position.z * Vector2.one + (LightningBox.localScale.z / 2) * new Vector2(-1, 1);

                        LightningOne.position = new Vector3(Random.Range(vx.x, vx.y),
                                                            Random.Range(vy.x, vy.y),
                                                            Random.Range(vz.x, vz.y));

                        // The bolt is shown unless the roll over 0 to WeatherSeverity + 1 lands
                        // exactly on 1.
                        if (Random.Range(0f, SkyManager.WeatherSeverity + 1f) != 1f)
                        {
                            LightningOne.gameObject.SetActive(true);
                        }


                        LightningTwo.position = new Vector3(Random.Range(vx.x, vx.y),
                                                        Random.Range(vy.x, vy.y),
                                                        Random.Range(vz.x, vz.y));

                        if (Random.Range(0f, SkyManager.WeatherSeverity + 1f) != 1f)
                        {
                            LightningTwo.gameObject.SetActive(true);
                        }

                        last_lightning_time = Time.fixedTime;
                    }
                    else if (Time.fixedTime - last_lightning_time > max_lightning_time)
                    {
                        // Once max_lightning_time has passed since the last strike, both bolts are
                        // hidden until the next interval elapses.
                        if (LightningOne != null)
                        {
                            if (LightningOne.gameObject.activeInHierarchy)
                                LightningOne.gameObject.SetActive(false);
                        }

                        if (LightningTwo != null)
                        {
                            if (LightningTwo.gameObject.activeInHierarchy)
                                LightningTwo.gameObject.SetActive(false);
                        }
                    }
                }
            }
            else
            {
                // With lightning off, any bolt already created is hidden but kept for reuse.
                if (LightningOne != null)
                {
                    if (LightningOne.gameObject.activeInHierarchy)
                        LightningOne.gameObject.SetActive(false);
                }

                if (LightningTwo != null)
                {
                    if (LightningTwo.gameObject.activeInHierarchy)
                        LightningTwo.gameObject.SetActive(false);
                }
            }

            // Each layer follows the camera only while it is active. When the layer is inactive,
            // its paired transform is hidden.
            if (rotateWithCamera)
            {
                if (Camera.main != null)
                {
                    if (RotClouds != null && RotClouds.gameObject.activeInHierarchy)
                    {
                        if (!EnableInsideClouds)
                        {
                            if (RotCloudsSPlane != null)
                            {
                                if (Application.isPlaying)
                                {
                                    // Detaching it lets it stay in place while its cloud layer
                                    // rotates.
                                    RotCloudsSPlane.parent = null;
                                    if (!RotCloudsSPlane.gameObject.activeInHierarchy)
                                    {
                                        RotCloudsSPlane.gameObject.SetActive(true);
                                    }
                                }
                            }


                            if (LerpRot)
                            {
                                RotClouds.eulerAngles = new Vector3(RotClouds.eulerAngles.x,
                                    Mathf.Lerp(RotClouds.eulerAngles.y, Camera.main.transform.eulerAngles.y,
                                Time.deltaTime * 20), RotClouds.eulerAngles.z);
                            }
                            else
                            {
                                RotClouds.eulerAngles = new Vector3(RotClouds.eulerAngles.x,
                                                                Camera.main.transform.eulerAngles.y, RotClouds.eulerAngles.z);
                            }
                        }
                        else
                        {
                            // The pitch is zero until the camera rises above 100. For example, a
                            // height of 300 and a camera pitch of 10 give 200/10 - 10 = 10
                            // degrees.
                            float xAngle = 0f;
                            Transform transCamera = Camera.main.transform;

                            float locHeight = transCamera.position.y - 100f;

                            if (locHeight > 0f)
                            {
                                xAngle = locHeight / 10f - transCamera.eulerAngles.x;

                                // Logs the pitch every frame while the camera is above 100.
                                Debug.Log(xAngle);
                            }


                            RotClouds.eulerAngles = new Vector3(xAngle,
                               transCamera.eulerAngles.y, RotClouds.eulerAngles.z);
                        }
                    }
                    else
                    {
                        if (RotCloudsSPlane != null)
                        {
                            if (RotCloudsSPlane.gameObject.activeInHierarchy)
                            {
                                RotCloudsSPlane.gameObject.SetActive(false);
                            }
                        }
                    }

                    // SideClouds follows the same rules as RotClouds, except that there is no
                    // pitch branch; with EnableInsideClouds set it is left alone.
                    if (SideClouds != null && SideClouds.gameObject.activeInHierarchy)
                    {
                        if (!EnableInsideClouds)
                        {
                            if (SideSPlane != null)
                            {
                                if (Application.isPlaying)
                                {
                                    SideSPlane.parent = null;
                                    if (!SideSPlane.gameObject.activeInHierarchy)
                                    {
                                        SideSPlane.gameObject.SetActive(true);
                                    }
                                }
                            }

                            if (LerpRot)
                            {
                                SideClouds.eulerAngles = new Vector3(SideClouds.eulerAngles.x,
                                    Mathf.Lerp(SideClouds.eulerAngles.y, Camera.main.transform.eulerAngles.y,
                                Time.deltaTime * 20), SideClouds.eulerAngles.z);
                            }
                            else
                            {
                                SideClouds.eulerAngles = new Vector3(SideClouds.eulerAngles.x,
                                                                Camera.main.transform.eulerAngles.y, SideClouds.eulerAngles.z);
                            }
                        }
                    }
                    else
                    {
                        if (SideSPlane != null)
                        {
                            if (SideSPlane.gameObject.activeInHierarchy)
                            {
                                SideSPlane.gameObject.SetActive(false);
                            }
                        }
                    }

                    // SideCClouds rotates only when rotateMultiQuadC is also set; SideAClouds and
                    // SideBClouds are never rotated here.
                    if (rotateMultiQuadC && SideCClouds != null && SideCClouds.gameObject.activeInHierarchy)
                    {
                        if (!EnableInsideClouds)
                        {
                            if (SideCSPlane != null)
                            {
                                if (Application.isPlaying)
                                {
                                    SideCSPlane.parent = null;
                                    if (!SideCSPlane.gameObject.activeInHierarchy)
                                    {
                                        SideCSPlane.gameObject.SetActive(true);
                                    }
                                }
                            }

                            if (LerpRot)
                            {
                                SideCClouds.eulerAngles = new Vector3(SideCClouds.eulerAngles.x,
                                    Mathf.Lerp(SideCClouds.eulerAngles.y, Camera.main.transform.eulerAngles.y,
                                Time.deltaTime * 20), SideCClouds.eulerAngles.z);
                            }
                            else
                            {
                                SideCClouds.eulerAngles = new Vector3(SideCClouds.eulerAngles.x,
                                                                Camera.main.transform.eulerAngles.y, SideCClouds.eulerAngles.z);
                            }
                        }
                    }
                    else
                    {
                        if (SideCSPlane != null)
                        {
                            if (SideCSPlane.gameObject.activeInHierarchy)
                            {
                                SideCSPlane.gameObject.SetActive(false);
                            }
                        }
                    }
                }
            }    

            if (followPlayer)
            { //this should be for an FPS camera or a character controller
                // Only x and z follow the Hero; heights stay as set by the layer toggles above.
                // All six cloud transforms are moved without a null check, so they must be
                // assigned.
                if (SkyManager.Hero != null)
                {
                    SideClouds.position = new Vector3(SkyManager.Hero.position.x, SideClouds.position.y, SkyManager.Hero.position.z);
                    SideAClouds.position = new Vector3(SkyManager.Hero.position.x, SideAClouds.position.y, SkyManager.Hero.position.z);
                    SideBClouds.position = new Vector3(SkyManager.Hero.position.x, SideBClouds.position.y, SkyManager.Hero.position.z);
                    SideCClouds.position = new Vector3(SkyManager.Hero.position.x, SideCClouds.position.y, SkyManager.Hero.position.z);
                    FlatBedClouds.position = new Vector3(SkyManager.Hero.position.x, FlatBedClouds.position.y, SkyManager.Hero.position.z);
                    RotClouds.position = new Vector3(SkyManager.Hero.position.x, RotClouds.position.y, SkyManager.Hero.position.z);


                    // Only these three paired transforms follow the Hero, each only when assigned.
                    if (SideSPlane != null)
                    {
                        SideSPlane.position = new Vector3(SkyManager.Hero.position.x, SideSPlane.position.y, SkyManager.Hero.position.z);
                    }

                    if (SideCSPlane != null)
                    {
                        SideCSPlane.position = new Vector3(SkyManager.Hero.position.x, SideCSPlane.position.y, SkyManager.Hero.position.z);
                    }

                    if (RotCloudsSPlane != null)
                    {
                        RotCloudsSPlane.position = new Vector3(SkyManager.Hero.position.x, RotCloudsSPlane.position.y, SkyManager.Hero.position.z);
                    }
                }
            }

        }

    }

}

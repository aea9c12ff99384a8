/*
 * Declares the fields of a MonoBehaviour whose callbacks also run in edit mode. Most public fields
 * are serialized and shown in the Inspector: scene objects, materials, gradients, weather assets
 * and tuning numbers. Public fields marked HideInInspector are still serialized and reachable from
 * other scripts, but they are hidden in the Inspector. Private fields are not serialized, so each
 * new or reloaded instance starts them from their initializers or type defaults. The Range
 * attributes only limit the Inspector sliders, so code can still assign any value.
 */
using UnityEngine;

using System;


#pragma warning disable 0108
#pragma warning disable 0414
#pragma warning disable 0219

namespace Nordarex.SKYMASTER {
[ExecuteInEditMode]
public partial class SkyMasterManager : MonoBehaviour {

    public Transform VolShaderClouds;
    public CloudHandlerSM VolShaderCloudsH;
    public bool SunFollowHero;

    public AtmosphericScatteringSkyMaster  VolLightingH;

        public AtmosphericScatteringDeferredSkyMaster  VolLightingDefH;

    /// <summary>
    /// The Inspector slider limits this to -12 through +12 with a default of 0. A script can still
    /// assign something like 13 without being clamped.
    /// </summary>
    [Range(-12, +12)]
    public float Time_zone = 0f;
    /// <summary>
    /// HideInInspector only hides the field, so a value saved in the scene replaces the 90
    /// initializer when the scene loads.
    /// </summary>
    [HideInInspector]
    public float MaxSunElevation = 90f;

        //-sky color calc
        [HideInInspector]
        public Color gradSkyColor; 
        /// <summary>
        /// Serialized but hidden, so this changes only through code or a saved scene value, and the
        /// slider never shows it.
        /// </summary>
        [HideInInspector]
        public float calcColorTime;

        public bool UseGradients;
        public Gradient SkyColorGrad;
        public Gradient SkyTintGrad;

        public bool VolCloudGradients;
        public Gradient VolCloudLitGrad;
        public Gradient VolCloudShadGrad;
        public Gradient VolCloudFogGrad;

        /// <summary>
        /// Like the other hidden Color fields, this starts as default(Color), which is transparent
        /// black (0, 0, 0, 0), until something assigns it.
        /// </summary>
        [HideInInspector]
        public Color gradCloudLitColor; 
            [HideInInspector]
            public Color gradCloudShadeColor; 
            [HideInInspector]
            public Color gradCloudFogColor; 

        [HideInInspector]
        public float VcloudSunIntensity;
        [HideInInspector]
        public float VcloudLightDiff;
        [HideInInspector]
        public float VcloudFog;

    public bool Lerp_sky_rot = true;
    public bool LatLonMoonPos = true;
    public bool AutoMoonLighting = true;

    public Transform MoonCenterObj;
    public bool StarsFollowMoon = true;
    public bool AutoMoonFade = true;
    public Material StarsMaterial;
    public float MoonPlaneRot = 0;

    public bool onEclipse = false;
    public bool AutoSunPosition = false;
    public float NightAngleMax = 90;
    public float SkyColorationOffset = 0;
    /// <summary>
    /// Private and unserialized, so it is null on every new or reloaded instance until code assigns
    /// a Transform.
    /// </summary>
    private Transform Cam_tranform;

    public bool MoonPhases;
    public Material MoonPhasesMat;

    public bool ScreenRainDrops;
    public Transform RainDropsPlane;
    public Material ScreenRainDropsMat;

    public bool ScreenFreezeFX;
    public bool FreezeInwards;

    public Transform water;


    public GameObject SunSystem;

    [SerializeField]
        public WeatherSM currentWeather = null;
        public WeatherSM prevWeather = null;


    /// <summary>
    /// The public name is serialized and defaults to Weather_Day. The private field below is not
    /// serialized and starts as Weather_DayClear.
    /// </summary>
    public Volume_Weather_types currentWeatherName = Volume_Weather_types.Weather_Day;
    /// <summary>
    /// Because it starts different from currentWeatherName, a comparison between the two finds a
    /// mismatch until one of them is reassigned.
    /// </summary>
    Volume_Weather_types prevWeatherName = Volume_Weather_types.Weather_DayClear;
    
    public WindZone windZone;
    public Transform VCloudCenter;
    public bool VCloudCustomSize = true;
    public bool DefinePlanetScale = false;
    public Transform MapCenter;

    //------------ ADVANCED WEATHER CONTROL ---------------


    public Transform SkyDomeSystem;
    public GameObject CloudDomeL1;
    public GameObject CloudDomeL2;
    public GameObject StarDome;
    public Material CloudDomeL1Mat;
    public Material CloudDomeL2Mat;
    public float L1CloudCoverOffset = 0;
    public float L1CloudDensOffset = 0;
    public Material SnowMat; //particles and space
    public Material SnowMatTerrain;
    public float SnowCoverage;
    public float SnowCoverageTerrain;

    public GameObject HeavyStormVolumeClouds;
    /// <summary>
    /// Unlike the GameObject field above, fields typed as UnityEngine.Object accept any Unity asset
    /// reference in the Inspector, not only GameObjects.
    /// </summary>
    public UnityEngine.Object DustyStormVolumeClouds;
    public UnityEngine.Object DayClearVolumeClouds;
    public UnityEngine.Object SnowStormVolumeClouds;
    public UnityEngine.Object SnowVolumeClouds;
    public UnityEngine.Object RainStormVolumeClouds;
    public UnityEngine.Object RainVolumeClouds;
    public UnityEngine.Object PinkVolumeClouds;
    public UnityEngine.Object LightningVolumeClouds;

    public bool Ortho_cam = false;



    /// <summary>
    /// The Inspector limits this slider to -1.5 through 0, with 0 as the default.
    /// </summary>
    [Range(-1.5f, 0)]
    public float Shift_dawn = 0f;
    public float Rot_Sun_X = 90f;
    /// <summary>
    /// Private and unserialized, so this starts at 0 each time, like the matching Y and Z fields
    /// below, and never keeps a value between sessions.
    /// </summary>
    private float Previous_Rot_Y = 0.0f;

    private float Previous_Rot_Z = 0.0f;

    private float Previous_Rot_X = 0.0f;

    public bool Unity5;

    public bool Mobile;


    public GameObject SunObj;
    public GameObject SunObj2;
    /// <summary>
    /// Hidden but serialized, and false unless a saved scene value or code sets it.
    /// </summary>
    [HideInInspector]
    public bool alter_sun = false;
    public GameObject MoonObj;

    public Transform Hero;
    public bool Tag_based_player = false;

    public Weather_types Weather; //Storm etc.
		/// <summary>
		/// Private and unserialized, so it starts as the enum value 0 on every instance, whatever
		/// Weather holds.
		/// </summary>
		private Weather_types previous_weather;
    public bool On_demand;

    public Material skyMat;
    public Material skyboxMat;

    public Material cloud_upMaterial;
    public Material cloud_downMaterial;

    public Material flat_cloud_upMaterial;
    public Material flat_cloud_downMaterial;

    public Material cloud_dome_downMaterial;
    public Material star_dome_Material;

    public Material real_cloud_upMaterial;
    public Material real_cloud_downMaterial;



    //-------------------- -----VOLUME CLOUD RENDERING----------------------
    public Material Surround_Clouds_Mat;

    //---------------------------------------

    public GameObject Sun_Ray_Cloud;

    public GameObject Upper_Dynamic_Cloud;
    public GameObject Lower_Dynamic_Cloud;

    public GameObject Upper_Cloud_Bed;
    public GameObject Lower_Cloud_Bed;

    public GameObject Upper_Cloud_Real;
    public GameObject Lower_Cloud_Real;

    public GameObject Upper_Static_Cloud;
    public GameObject Lower_Static_Cloud;

    public GameObject Cloud_Dome;

    public GameObject Surround_Clouds;
    public GameObject Surround_Clouds_Heavy;

    public GameObject SnowStorm_OBJ;
    public bool SnowStorm;


    public GameObject[] FallingLeaves_OBJ;

    public GameObject Butterfly_OBJ;
    public GameObject[] Tornado_OBJs;
    public GameObject[] Butterfly3D_OBJ;
    public GameObject Ice_Spread_OBJ;
    public GameObject Ice_System_OBJ;
    public GameObject Lightning_System_OBJ;
    public GameObject Lightning_OBJ;
    public GameObject Star_particles_OBJ;


    public GameObject[] Volcano_OBJ;

    public GameObject VolumeFog_OBJ;

    public GameObject Rain_Heavy;
    public GameObject Rain_Mild;
    public bool Use_fog;

    public GameObject VolumeRain_Heavy;
    public GameObject VolumeRain_Mild;

    public GameObject RefractRain_Heavy;
    public GameObject RefractRain_Mild;

    public bool Fog_local;
    public bool Snow_local;
    public bool Mild_rain_local;
    public bool Heavy_rain_local;
    public bool Butterflies_local;


    public bool AltScale;
    public float OuterRadiusScaleOverInner = 1.025f;
    /// <summary>
    /// The inner radius is private, so the 10 comes from the initializer on each instance, not from
    /// scene data. The outer radius field below starts at 0.
    /// </summary>
    private float m_fInnerRadius = 10;
    private float m_fOuterRadius;
    public float m_fSamples;

    public bool USE_ORK = false;//default false
    public bool USE_SKYCUBE = false;//default false
    public bool USE_SKYBOX = false;//default false

    public SeasonalTerrainSKYMASTER Terrain_controller;
    public SeasonalTerrainSKYMASTER Mesh_Terrain_controller;
    public Transform Mesh_terrain;
    public Transform Unity_terrain;

    public bool LegacySeasonalFX = false;
    public bool Seasonal_change_auto;
    /// <summary>
    /// Season_prev is private and starts at 0. Season is public and serialized, so after a scene
    /// loads the two can differ.
    /// </summary>
    private int Season_prev;
    public int Season;

    public float Seasonal;
    public float Seasonal_prev;



    public float  Horizontal_factor;
    public float Horizontal_factor_prev;



    public float Sun_ring_factor;
    public float Sun_halo_factor;
    public float Sun_eclipse_factor;

    private float mSunSize;
    private Vector4 mSunTint;
    private float mSkyExponent;
    private Vector4 mSkyTopColor;
    private Vector4 mSkyMidColor;
    private Vector4 mSkyEquatorColor;
    private Vector4 mGroundColor;

    private float Seasonal_factor1_add;
    private float Seasonal_factor2_add;
    private float Seasonal_factor3_add;
    private float Seasonal_factor4_add;

    private float Seasonal_factor5_add;


    private float Seasonal_factor6_add;
    private float Seasonal_factor7_add;


    /// <summary>
    /// Both flags are private and start false on every new or reloaded instance.
    /// </summary>
    private bool InitSeason = false;
    private bool init_presets;
    /// <summary>
    /// This field and the ParticleSystem arrays below are private and unserialized, so each starts
    /// null until code fills it.
    /// </summary>
    private ParticleSystem Star_particles_OBJ_P;
    private ParticleSystem[] Butterflies2D_P;
    private ParticleSystem[] Butterflies3D_P;
    private ParticleSystem[] Dynamic_Clouds_Up_P;
    private ParticleSystem[] Dynamic_Clouds_Dn_P;

    private ParticleSystem[] Real_Clouds_Up_P;
    private ParticleSystem[] Real_Clouds_Dn_P;


    private ParticleSystem[] Cloud_bed_Up_P;
    private ParticleSystem[] Cloud_bed_Dn_P;
    private ParticleSystem[] Cloud_Static_Up_P;
    private ParticleSystem[] Cloud_Static_Dn_P;
    private ParticleSystem[] Tornados_P;
    private ParticleSystem[] Freezer_P;
    private ParticleSystem[] SnowStorm_P;
    private ParticleSystem[] FallingLeaves_P;
    private ParticleSystem[] Volcanos_P;
    private ParticleSystem[] VolumeFog_P;
    private ParticleSystem[] Surround_Clouds_P;
    private ParticleSystem[] Surround_Clouds_Heavy_P;
    private ParticleSystem[] Heavy_Rain_P;
    private ParticleSystem[] Mild_Rain_P;
    private ParticleSystem[] VolumeHeavy_Rain_P;
    private ParticleSystem[] VolumeMild_Rain_P;
    private ParticleSystem[] RefractHeavy_Rain_P;
    private ParticleSystem[] RefractMild_Rain_P;
    private ParticleSystem[] Sun_Ray_Cloud_P;
    private ParticleSystem[] Lightning_System_P;



    private Vector3 InitCam;
    public float Cam_follow_factor = 1;
    public GameObject SunTarget;

    /// <summary>
    /// The Inspector slider covers 0 to 24 and defaults to 21. Code can still set values outside
    /// that span.
    /// </summary>
    [UnityEngine.Range(0f, 24f)]
    public float Current_Time = 21;
    public float Current_Day = 1;
    public int Current_Month = 1;
    /// <summary>
    /// Private and starts at 0, so the count is not kept when the instance is reloaded.
    /// </summary>
    private float days_since_last_month_inc =0;
    private float Keep_previous_time;
    private float Keep_previous_dawn_shift;
    public bool Auto_Cycle_Sky;// to play with the day/night cycle if you want to do things fast.

    public GameObject SUN_LIGHT; //The light object which momentarily becomes the sun
    public GameObject SUPPORT_LIGHT; // The light object which is deactivated during the night
    public GameObject MOON_LIGHT;
    private Vector3 Keep_prev_sun_pos;

    public  int Preset =0;


    /// <summary>
    /// Private and unserialized, so it is null until code assigns a Light.
    /// </summary>
    private Light MAIN;


    private GameObject SkyCamOBJ;
    public GameObject Test_Cubemap;


    /// <summary>
    /// The camera, its transform and the cubemap on the next lines are private and start null on
    /// each instance.
    /// </summary>
    private Camera SkyCam;
    private Transform SkyCam_transform;
    private Cubemap CubeTexture;

    public Material CUBE_Mat;

    /// <summary>
    /// A LayerMask is a bit field where bit n selects layer n, shown in the Inspector as a
    /// multi-select list. For example, picking layers 0 and 4 stores 1 + 16 = 17.
    /// </summary>
    public LayerMask SkyboxLayer;

    //------SPEED OPTIM------
    private float lastReflectTime = 0;

    /// <summary>
    /// Serialized and defaults to false. The private timestamp on the next line is not serialized
    /// and starts at 0.
    /// </summary>
    public bool updateSkyAmbient = false;
        float lastAmbientUpdateTime = 0;

        private float last_mat_update = 0;

        /// <summary>
        /// Private and unserialized, like the scene flag and camera position on the following
        /// lines, so it starts at its default on each instance.
        /// </summary>
        bool cut_off_main_cam = false;

        Vector3 prev_scene_cam_pos;

        bool init_scene = false;

    /// <summary>
    /// This line declares two fields. LimitSunUpdateRate is public and serialized with a default of
    /// true. last_sun_update is private, unserialized and starts at 0.
    /// </summary>
    public bool LimitSunUpdateRate = true; float last_sun_update=0;

    }

}

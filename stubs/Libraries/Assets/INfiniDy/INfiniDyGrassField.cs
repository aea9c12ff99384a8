// Stand-in for the INfiniDy grass asset's field component: holds the growth settings and registries that src/Nordarex/INfiniDy/INfiniDyGrass.cs reads and fills.
using System.Collections.Generic;
using UnityEngine;

namespace Nordarex.INfiniDy
{
	public partial class INfiniDyGrassField : MonoBehaviour
	{
		public bool AddChopHandler;
		public float Health;
		public float lower_length_by, lower_radi_by, Height_reduce, Height_separation, Level1Decline, Growth_start_div, max_ray_dist,
			MinAvoidDist, MinScaleAvoidDist, Growth_angle_div, Length_scale, Leaf_dist_factor;
		public int Height_levels, Leaves_per_branch;
		public bool Use_height, Decouple_from_bark, GridOnNormal, is_grass, Spread_Z_separate, Spread_Y_separate, Reduce_angle_with_height, Grow_angles;
		public Vector2 Min_Max_Radi, Min_Max_Branching, Leaf_level_min_max, Leaf_height_min_max, PosSpread, Min_max_spread, Min_max_spread_Z, Min_max_spread_Y;
		public Vector3 Height_offset, Intial_Up_Vector;
		public List<float> Max_branches_per_level = new List<float>();
		public List<Vector3> Registered_Leaves = new List<Vector3>(), Start_Scales = new List<Vector3>(), scaleVectors = new List<Vector3>();
		public List<Quaternion> Registered_Leaves_Rot = new List<Quaternion>();
		public List<int> Leaf_belongs_to_branch = new List<int>(), Branch_levels = new List<int>(), BranchID_per_level = new List<int>(), Branch_grew = new List<int>();
		public List<Transform> Registered_Brances = new List<Transform>();
		public List<string> BranchPrefabs = new List<string>();
		public List<GameObject> BranchPrefabsOBJ = new List<GameObject>();
		public GameObject root_tree, PaintedOnOBJ, Leaf_pool, BarkPrefabOBJ;
		public string BarkPrefab;
	}
}

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Nordarex.INfiniDy
{
    /// <summary>
    /// One node of a recursively generated tree or grass clump. generateTree places the node and
    /// spawns its mesh, then makeBranches creates child nodes that call generateTree in turn, so
    /// the whole structure is built depth-first from a single call. Settings and the shared
    /// registry lists live in the INfiniDyGrassField held by INfiniDyForestC.
    /// </summary>
    [System.Serializable]
    public class INfiniDyGrass
    {

        /// <summary>
        /// Depth in the recursion: 0 for the starting node, and each child gets its parent's value
        /// plus one.
        /// </summary>
        public int Level = 0;
        /// <summary>
        /// Per-node pivot created in generateTree; it parents Instances and, through makeBranches,
        /// the "Node" objects that carry the children.
        /// </summary>
        private GameObject TreeHolder = null;
        /// <summary>
        /// When set, children take their INfiniDyGrassField from this object instead of inheriting
        /// the parent's component.
        /// </summary>
        public GameObject INfiniDyForestOBJ = null;
        /// <summary>
        /// The spawned bark or branch prefab; its local scale is the (radius, length, radius) size
        /// that makeBranches reads to size the children.
        /// </summary>
        private GameObject Instances = null;
        public INfiniDyGrassField INfiniDyForestC = null;
        public bool is_root = false;
        /// <summary>
        /// generateTree appends this node itself at its end.
        /// </summary>
        public List<INfiniDyGrass> Leaves = new List<INfiniDyGrass>();
        public float interval = 0.5f;

        /// <summary>
        /// Recreated on every height-level pass of makeBranches, so after the loop it holds only
        /// the children of the last "Node" object created.
        /// </summary>
        private List<INfiniDyGrass> Branch_List = null;
        /// <summary>
        /// Set to Time.fixedTime once this node and its whole subtree have been generated.
        /// </summary>
        public float current_time = 0;

        /// <summary>
        /// Height band of this node, inherited from the parent; it scales thresholds, sizes, tilt
        /// and leaf eligibility.
        /// </summary>
        public int Height_Level = 0;
        /// <summary>
        /// Must run after Instances has been scaled and shifted to its tip, because it reads both
        /// to size and place the children.
        /// </summary>
        void makeBranches()
        {
            // Child sizes come from this node's current scale, read before the division near the
            // end. Example: lower_length_by 0.7 and a scale y of 2 give children of length 1.4.
            float lower_length_by = INfiniDyForestC.lower_length_by * Instances.transform.localScale.y;
            float lower_radi_by = INfiniDyForestC.lower_radi_by * Instances.transform.localScale.x;

            // Only the starting node stacks several height levels; every deeper node runs the loop
            // once with h = 0.
            int Height_levels_var = 1;
            if (Level == 0)
                Height_levels_var = INfiniDyForestC.Height_levels;
            Transform nextParent = TreeHolder.transform;
            for (int h = 0; h < Height_levels_var; h++)
            {

                // Without Use_height every node resets Height_Level to h, so all non-root nodes
                // end up at 0. With it, only a multi-level root assigns h, and deeper nodes keep
                // the value copied from their parent.
                if (!INfiniDyForestC.Use_height)
                {
                    Height_Level = h;
                }
                else
                { 
                    if (Level == 0 && INfiniDyForestC.Height_levels > 1)
                        Height_Level = h;

                }
                 
                // The branch minimum radius is the recursion stop: once the child radius drops
                // below it, no node and no children are made. Example: Min_Max_Radi.x 0.05,
                // Height_reduce 0.1 and Height_Level 2 give a factor of 0.79 and a threshold of
                // 0.0395.
                float test_in = INfiniDyForestC.Min_Max_Radi.x;
                if (Height_Level > 0)
                {
                   test_in *= (0.99f - Height_Level * INfiniDyForestC.Height_reduce);
                } 


                if (!(lower_radi_by < test_in))
                {
                    // The shrink factor multiplies values already shrunk on earlier passes, so it
                    // compounds. With Height_reduce 0.1, pass 1 multiplies by 0.89 and pass 2 by
                    // 0.79, leaving 0.7031 of the starting size.
                    if (Height_Level > 0)
                    {
                        lower_length_by *= (0.99f - Height_Level * INfiniDyForestC.Height_reduce);
                        lower_radi_by *= (0.99f - Height_Level * INfiniDyForestC.Height_reduce);
                    }
                   

                    Branch_List = new List<INfiniDyGrass>();
                    GameObject name_obj = new GameObject();

                    // With Decouple_from_bark every node hangs directly off TreeHolder. Otherwise
                    // nextParent advances, so each height level's node is parented to the previous
                    // one and the levels stack as a chain.
                    if (INfiniDyForestC.Decouple_from_bark)
                    {
                        name_obj.transform.parent = nextParent;
                    }
                    else
                    if (Height_Level == 0)
                    {
                        name_obj.transform.parent = nextParent;
                        nextParent = name_obj.transform;
                    }
                    else
                    {
                        name_obj.transform.parent = nextParent;
                        nextParent = name_obj.transform;
                    } 

                    // The node is reset to its parent's origin before being moved, so it does not
                    // keep the world position Unity preserves when the parent is assigned.
                    name_obj.transform.localPosition = Vector3.zero;
                    name_obj.transform.localEulerAngles = Vector3.zero;
                    name_obj.name = "Node";
                    
                    // Instances was shifted up by half its length before this call, so doubling
                    // its local y puts the node at the branch tip. Example: Length_scale 1 and len
                    // 4 give a shift of 2 and a node at 4.
                    name_obj.transform.Translate(0, Instances.transform.localPosition.y*2, 0);

                    if (h > 0 && Level < 1)
                    {
                        // Extra root levels are lifted in world space by the fixed Height_offset
                        // plus h times Height_separation.
                        name_obj.transform.position += INfiniDyForestC.Height_offset * 1 + new Vector3(0, h * INfiniDyForestC.Height_separation, 0);
                    }

                    if (Height_Level > 0 && Level < 1)
                    {
                        // Higher root levels tilt more. Example: Level1Decline 5 and Height_Level
                        // 2 tilt the node 15 degrees on both x and z.
                        name_obj.transform.Rotate(INfiniDyForestC.Level1Decline * (Height_Level + 1), 0, INfiniDyForestC.Level1Decline * (Height_Level + 1));
                    }

                    // The float range is truncated to an int. Min_Max_Branching (2,5) yields 2 to
                    // 4 children, and 5 only when the exact maximum is drawn.
                    int branching_num = (int)UnityEngine.Random.Range(INfiniDyForestC.Min_Max_Branching.x, INfiniDyForestC.Min_Max_Branching.y) / 1;
                    // Below the root, the upper bound comes from Max_branches_per_level[Level-1]
                    // when that list has enough entries. Example: [4,3] at Level 2 caps the draw
                    // at 3.
                    if (Level > 0 && INfiniDyForestC.Max_branches_per_level.Count >= Level)
                    {
                        branching_num = (int)UnityEngine.Random.Range(INfiniDyForestC.Min_Max_Branching.x, INfiniDyForestC.Max_branches_per_level[Level-1]) / 1;
                    }

                    // Each child is added to Branch_List before its generateTree runs. A child
                    // whose placement test returns early stays in the list without a TreeHolder.
                    for (int i = 0; i < branching_num; ++i)
                    {
                        INfiniDyGrass obj = null;
                        obj = new INfiniDyGrass();
                        obj.INfiniDyForestC = this.INfiniDyForestC;
                        Branch_List.Add(obj);
                        if (INfiniDyForestOBJ != null)
                        {
                            obj.INfiniDyForestC = INfiniDyForestOBJ.GetComponent(typeof(INfiniDyGrassField)) as INfiniDyGrassField;
                        }


                        obj.Level = Level + 1;
                        obj.Height_Level = Height_Level;
                        // Depth-first recursion: each child generates its entire subtree before
                        // the next sibling starts. Children are placed at the node's origin raised
                        // by h times Height_separation.
                        obj.generateTree(lower_radi_by, lower_length_by, Color.blue, Vector3.zero + new Vector3(0, h * INfiniDyForestC.Height_separation, 0), name_obj);
                    }

                    //Leaf branches

                    if (Level > INfiniDyForestC.Leaf_level_min_max.x && Level < INfiniDyForestC.Leaf_level_min_max.y && (!INfiniDyForestC.Use_height || INfiniDyForestC.Use_height && Height_Level > INfiniDyForestC.Leaf_height_min_max.x && Height_Level < INfiniDyForestC.Leaf_height_min_max.y))
                    {
                        // Leaves are registered only for levels strictly between
                        // Leaf_level_min_max.x and .y. With Use_height, Height_Level must also lie
                        // strictly inside Leaf_height_min_max. Each leaf sits Leaf_dist_factor *
                        // (i+1) along the node's up axis.
                        for (int i = 0; i < INfiniDyForestC.Leaves_per_branch; ++i)
                        {
                            INfiniDyForestC.Registered_Leaves.Add(name_obj.transform.position + name_obj.transform.up.normalized * INfiniDyForestC.Leaf_dist_factor * (i + 1) * name_obj.transform.localScale.y);
                            // The leaf rotation is halfway between the node's rotation and a
                            // random angle-axis rotation. The axis is the node's right vector plus
                            // a vector whose int components run from -270 to 269, so the random
                            // part dominates.
                            INfiniDyForestC.Registered_Leaves_Rot.Add(Quaternion.Slerp(name_obj.transform.rotation, Quaternion.AngleAxis(UnityEngine.Random.Range(-270, 270), name_obj.transform.right.normalized + new Vector3(Random.Range(-270, 270), Random.Range(-270, 270), Random.Range(-270, 270))), 0.5f));
                            // The three leaf lists grow together and must stay index-aligned. This
                            // stores the index of whichever branch was registered last; the child
                            // loop above registers first, so it is this node's own Instances only
                            // when no child was created.
                            INfiniDyForestC.Leaf_belongs_to_branch.Add(INfiniDyForestC.Registered_Brances.Count - 1);
                        }
                    }

                    // For non-root nodes the live scale is divided after the children were sized,
                    // while Start_Scales keeps the larger value recorded in generateTree. Example:
                    // Growth_start_div 10 turns (0.2,2,0.2) into (0.02,0.2,0.02).
                    if (Level > 0)
                    {
                        //Scale down next branch
                        Instances.transform.localScale = Instances.transform.localScale / (INfiniDyForestC.Growth_start_div);
                    }                    
                }
            }
        }

        /// <summary>
        /// Turns every node of level 2 or deeper about its local z axis. Called on level 0 or 1 it
        /// does nothing at all, not even recurse. Deeper down it reaches only the children kept in
        /// Branch_List.
        /// </summary>
        public void RotTree(float angle)
        {
            if (Level > 1)
            {
                TreeHolder.transform.Rotate(0, 0, angle);
            }

            if (Branch_List!=null && Level > 1)
            {
                for (int i = 0; i < Branch_List.Count; ++i)
                {
                    Branch_List[i].RotTree(angle);
                }
            }
        }



        /// <summary>
        /// Tests a spot, builds TreeHolder and Instances, positions, tilts and scales them,
        /// registers the branch and recurses through makeBranches. It can return early and build
        /// nothing.
        /// </summary>
        public void generateTree(float radi, float len, Color Branch_Color, Vector3 Position, GameObject INfiniDyGrassParent)
        { 

            float randomRadPos = 0.0f;
            float randomRadPos2 = 0.0f;
            float growing_scale_factor = 1;

            // Placement tests run only once root_tree exists; a call made while it is still null
            // skips them. For non-grass nodes the random offset is used only by these tests, so
            // they can still cancel a node whose final position comes from Position.
            if (INfiniDyForestC != null && INfiniDyForestC.root_tree!=null)
            {
                // The lower bound is -PosSpread.x and the upper bound is jittered by up to half of
                // it. Example: PosSpread.x 2 draws from -2 to somewhere between 1 and 3.
                randomRadPos = UnityEngine.Random.Range(-INfiniDyForestC.PosSpread.x, INfiniDyForestC.PosSpread.x
                    +  UnityEngine.Random.Range(-INfiniDyForestC.PosSpread.x/2, INfiniDyForestC.PosSpread.x/2)); 
                randomRadPos2 = UnityEngine.Random.Range(-INfiniDyForestC.PosSpread.y, INfiniDyForestC.PosSpread.y
                    + UnityEngine.Random.Range(-INfiniDyForestC.PosSpread.y / 2, INfiniDyForestC.PosSpread.y / 2));


                // A downward-pointing up vector flips the vertical casts, so they start below the
                // root and point up.
                int sign = 1;
                if (INfiniDyForestC.Intial_Up_Vector.y < 0)
                    sign = -1;

                // GridOnNormal mode rotates the flat offset into the plane across Intial_Up_Vector
                // and casts back along it from max_ray_dist above the root. The other mode uses
                // world-axis vertical rays.
                Vector3 ray_dir = new Vector3(randomRadPos, 0, randomRadPos2);
                Ray ray = new Ray(INfiniDyForestC.root_tree.transform.position + Quaternion.FromToRotation(Vector3.up, -INfiniDyForestC.Intial_Up_Vector) * ray_dir
                    + INfiniDyForestC.max_ray_dist * INfiniDyForestC.Intial_Up_Vector,
                    -INfiniDyForestC.Intial_Up_Vector);
                if (!INfiniDyForestC.GridOnNormal)
                {
                    ray_dir = new Vector3(
                        INfiniDyForestC.root_tree.transform.position.x + randomRadPos, INfiniDyForestC.root_tree.transform.position.y + sign * INfiniDyForestC.max_ray_dist, INfiniDyForestC.root_tree.transform.position.z + randomRadPos2);
                    ray = new Ray(ray_dir, sign * (-1) * (Vector3.up));
                }
                RaycastHit hitInfo_tree = new RaycastHit();

                // This first centre cast is limited to max_ray_dist, which from its raised start
                // reaches only the root's own level. Later casts use twice that range.
                if (Physics.Raycast(ray, out hitInfo_tree, INfiniDyForestC.max_ray_dist))
                {
                    if (INfiniDyForestC.PaintedOnOBJ != null && hitInfo_tree.collider.gameObject != INfiniDyForestC.PaintedOnOBJ.gameObject)
                        return;
                }

                //Point cast on the four corners of the tree base plane (if they are distance apart that is)
                float pointingDist = INfiniDyForestC.MinAvoidDist;
                // Four corner casts at plus and minus MinAvoidDist on both axes cancel the node
                // when any of them hits an object other than PaintedOnOBJ. They cancel nothing
                // while PaintedOnOBJ is null.
                ray_dir = new Vector3(randomRadPos, 0, randomRadPos2) + new Vector3(pointingDist, 0, pointingDist);
                ray = new Ray(INfiniDyForestC.root_tree.transform.position + Quaternion.FromToRotation(Vector3.up, -INfiniDyForestC.Intial_Up_Vector) * ray_dir
                    + INfiniDyForestC.max_ray_dist * INfiniDyForestC.Intial_Up_Vector,
                    -INfiniDyForestC.Intial_Up_Vector);

                if (!INfiniDyForestC.GridOnNormal)
                    ray = new Ray(INfiniDyForestC.root_tree.transform.position + ray_dir + new Vector3(0, sign * INfiniDyForestC.max_ray_dist, 0), sign * (-1) * (Vector3.up));

                if (Physics.Raycast(ray, out hitInfo_tree, INfiniDyForestC.max_ray_dist * 2.0f))
                {
                    if (INfiniDyForestC.PaintedOnOBJ != null && hitInfo_tree.collider.gameObject != INfiniDyForestC.PaintedOnOBJ.gameObject)
                        return;
                }


                ray_dir = new Vector3(randomRadPos, 0, randomRadPos2) + new Vector3(-pointingDist, 0, -pointingDist);
                ray = new Ray(INfiniDyForestC.root_tree.transform.position + Quaternion.FromToRotation(Vector3.up, -INfiniDyForestC.Intial_Up_Vector) * ray_dir
                    + INfiniDyForestC.max_ray_dist * INfiniDyForestC.Intial_Up_Vector,
                    -INfiniDyForestC.Intial_Up_Vector);
                if (!INfiniDyForestC.GridOnNormal)
                    ray = new Ray(INfiniDyForestC.root_tree.transform.position + ray_dir + new Vector3(0, sign * INfiniDyForestC.max_ray_dist, 0), sign * (-1) * (Vector3.up));

                if (Physics.Raycast(ray, out hitInfo_tree, INfiniDyForestC.max_ray_dist * 2.0f))
                {
                    if (INfiniDyForestC.PaintedOnOBJ != null && hitInfo_tree.collider.gameObject != INfiniDyForestC.PaintedOnOBJ.gameObject)
                        return;
                }


                ray_dir = new Vector3(randomRadPos, 0, randomRadPos2) + new Vector3(pointingDist, 0, -pointingDist);
                ray = new Ray(INfiniDyForestC.root_tree.transform.position + Quaternion.FromToRotation(Vector3.up, -INfiniDyForestC.Intial_Up_Vector) * ray_dir
                    + INfiniDyForestC.max_ray_dist * INfiniDyForestC.Intial_Up_Vector,
                    -INfiniDyForestC.Intial_Up_Vector);
                if (!INfiniDyForestC.GridOnNormal)
                    ray = new Ray(INfiniDyForestC.root_tree.transform.position + ray_dir + new Vector3(0, sign * INfiniDyForestC.max_ray_dist, 0), sign * (-1) * (Vector3.up));
                if (Physics.Raycast(ray, out hitInfo_tree, INfiniDyForestC.max_ray_dist * 2.0f))
                {
                    if (INfiniDyForestC.PaintedOnOBJ != null && hitInfo_tree.collider.gameObject != INfiniDyForestC.PaintedOnOBJ.gameObject)
                        return;
                }


                ray_dir = new Vector3(randomRadPos, 0, randomRadPos2) + new Vector3(-pointingDist, 0, pointingDist);
                ray = new Ray(INfiniDyForestC.root_tree.transform.position + Quaternion.FromToRotation(Vector3.up, -INfiniDyForestC.Intial_Up_Vector) * ray_dir
                    + INfiniDyForestC.max_ray_dist * INfiniDyForestC.Intial_Up_Vector,
                    -INfiniDyForestC.Intial_Up_Vector);
                if (!INfiniDyForestC.GridOnNormal)
                    ray = new Ray(INfiniDyForestC.root_tree.transform.position + ray_dir + new Vector3(0, sign * INfiniDyForestC.max_ray_dist, 0), sign * (-1) * (Vector3.up));
                if (Physics.Raycast(ray, out hitInfo_tree, INfiniDyForestC.max_ray_dist * 2.0f))
                {
                    if (INfiniDyForestC.PaintedOnOBJ != null && hitInfo_tree.collider.gameObject != INfiniDyForestC.PaintedOnOBJ.gameObject)
                        return;
                }




                // A second ring at MinScaleAvoidDist does not cancel. A hit on another object
                // shrinks the node to 0.2 of its size, and several hits still give 0.2.
                float pointingScaleDist = INfiniDyForestC.MinScaleAvoidDist;
                ray_dir = new Vector3(randomRadPos, 0, randomRadPos2) + new Vector3(pointingScaleDist, 0, pointingScaleDist);
                ray = new Ray(INfiniDyForestC.root_tree.transform.position + Quaternion.FromToRotation(Vector3.up, -INfiniDyForestC.Intial_Up_Vector) * ray_dir
                    + INfiniDyForestC.max_ray_dist * INfiniDyForestC.Intial_Up_Vector,
                    -INfiniDyForestC.Intial_Up_Vector);
                if (!INfiniDyForestC.GridOnNormal)
                    ray = new Ray(INfiniDyForestC.root_tree.transform.position + ray_dir + new Vector3(0, sign * INfiniDyForestC.max_ray_dist, 0), sign * (-1) * (Vector3.up));
                if (Physics.Raycast(ray, out hitInfo_tree, INfiniDyForestC.max_ray_dist * 2.0f))
                {
                    if (INfiniDyForestC.PaintedOnOBJ != null && hitInfo_tree.collider.gameObject != INfiniDyForestC.PaintedOnOBJ.gameObject)
                        growing_scale_factor = 0.2f; //Scale down when near
                }


                ray_dir = new Vector3(randomRadPos, 0, randomRadPos2) + new Vector3(-pointingScaleDist, 0, -pointingScaleDist);
                ray = new Ray(INfiniDyForestC.root_tree.transform.position + Quaternion.FromToRotation(Vector3.up, -INfiniDyForestC.Intial_Up_Vector) * ray_dir
                    + INfiniDyForestC.max_ray_dist * INfiniDyForestC.Intial_Up_Vector,
                    -INfiniDyForestC.Intial_Up_Vector);
                if (!INfiniDyForestC.GridOnNormal)
                    ray = new Ray(INfiniDyForestC.root_tree.transform.position + ray_dir + new Vector3(0, sign * INfiniDyForestC.max_ray_dist, 0), sign * (-1) * (Vector3.up));
                if (Physics.Raycast(ray, out hitInfo_tree, INfiniDyForestC.max_ray_dist * 2.0f))
                {
                    if (INfiniDyForestC.PaintedOnOBJ != null && hitInfo_tree.collider.gameObject != INfiniDyForestC.PaintedOnOBJ.gameObject)
                        growing_scale_factor = 0.2f; //Scale down when near
                }


                ray_dir = new Vector3(randomRadPos, 0, randomRadPos2) + new Vector3(pointingScaleDist, 0, -pointingScaleDist);
                ray = new Ray(INfiniDyForestC.root_tree.transform.position + Quaternion.FromToRotation(Vector3.up, -INfiniDyForestC.Intial_Up_Vector) * ray_dir
                    + INfiniDyForestC.max_ray_dist * INfiniDyForestC.Intial_Up_Vector,
                    -INfiniDyForestC.Intial_Up_Vector);
                if (!INfiniDyForestC.GridOnNormal)
                    ray = new Ray(INfiniDyForestC.root_tree.transform.position + ray_dir + new Vector3(0, sign * INfiniDyForestC.max_ray_dist, 0), sign * (-1) * (Vector3.up));
                if (Physics.Raycast(ray, out hitInfo_tree, INfiniDyForestC.max_ray_dist * 2.0f))
                {
                    if (INfiniDyForestC.PaintedOnOBJ != null && hitInfo_tree.collider.gameObject != INfiniDyForestC.PaintedOnOBJ.gameObject)
                        growing_scale_factor = 0.2f; //Scale down when near
                }


                ray_dir = new Vector3(randomRadPos, 0, randomRadPos2) + new Vector3(-pointingScaleDist, 0, pointingScaleDist);
                ray = new Ray(INfiniDyForestC.root_tree.transform.position + Quaternion.FromToRotation(Vector3.up, -INfiniDyForestC.Intial_Up_Vector) * ray_dir
                    + INfiniDyForestC.max_ray_dist * INfiniDyForestC.Intial_Up_Vector,
                    -INfiniDyForestC.Intial_Up_Vector);
                if (!INfiniDyForestC.GridOnNormal)
                    ray = new Ray(INfiniDyForestC.root_tree.transform.position + ray_dir + new Vector3(0, sign * INfiniDyForestC.max_ray_dist, 0), sign * (-1) * (Vector3.up));
                if (Physics.Raycast(ray, out hitInfo_tree, INfiniDyForestC.max_ray_dist * 2.0f))
                {
                    if (INfiniDyForestC.PaintedOnOBJ != null && hitInfo_tree.collider.gameObject != INfiniDyForestC.PaintedOnOBJ.gameObject)
                        growing_scale_factor = 0.2f; //Scale down when near
                }

                // Final centre test: in both grid modes a hit must be PaintedOnOBJ, and with
                // PaintedOnOBJ null any hit cancels the node.
                ray_dir = new Vector3(randomRadPos, 0, randomRadPos2);

                ray = new Ray(INfiniDyForestC.root_tree.transform.position + Quaternion.FromToRotation(Vector3.up, -INfiniDyForestC.Intial_Up_Vector) * ray_dir
                    + INfiniDyForestC.max_ray_dist * INfiniDyForestC.Intial_Up_Vector,
                    -INfiniDyForestC.Intial_Up_Vector);

                if (!INfiniDyForestC.GridOnNormal)
                {
                    ray_dir = new Vector3(
                        INfiniDyForestC.root_tree.transform.position.x + randomRadPos, INfiniDyForestC.root_tree.transform.position.y + sign * INfiniDyForestC.max_ray_dist, INfiniDyForestC.root_tree.transform.position.z + randomRadPos2);
                    ray = new Ray(ray_dir, sign * (-1) * (Vector3.up));
                }

                hitInfo_tree = new RaycastHit();

                if (Physics.Raycast(ray, out hitInfo_tree, INfiniDyForestC.max_ray_dist * 2.0f))
                {
                    if (!INfiniDyForestC.GridOnNormal)
                    {
                        //Place only on the painted object
                        if (INfiniDyForestC.PaintedOnOBJ == null || hitInfo_tree.collider.gameObject != INfiniDyForestC.PaintedOnOBJ.gameObject)
                            return;
                    }
                    else
                    {
                        if (INfiniDyForestC.PaintedOnOBJ == null || hitInfo_tree.collider.gameObject != INfiniDyForestC.PaintedOnOBJ.gameObject)
                            return;
                    }
                }
                //Without a hit, place only when painting on the terrain
                else
                if (Terrain.activeTerrain == null || (Terrain.activeTerrain != null && INfiniDyForestC.PaintedOnOBJ != Terrain.activeTerrain.gameObject))
                {
                    // A miss is allowed only when PaintedOnOBJ is the active terrain's object, so
                    // that surfaces without colliders can still be painted.
                    return;
                }
            }
            // TreeHolder is created only after every placement test has passed, so an early return
            // leaves no scene objects behind.
            TreeHolder = new GameObject();
            // The starting node takes ownership of the leaf pool, so it is placed under the root
            // pivot.
            if(Level<1) //just root
                INfiniDyForestC.Leaf_pool.transform.parent = this.TreeHolder.transform;

            // The bark prefab is loaded by Resources path when BarkPrefab is non-empty; otherwise
            // the direct object reference is cloned.
            if (is_root)
            {
                //Load and create
                if (INfiniDyForestC.BarkPrefab != "")
                    Instances = (GameObject)GameObject.Instantiate(Resources.Load(INfiniDyForestC.BarkPrefab));
                else
                    Instances = GameObject.Instantiate(INfiniDyForestC.BarkPrefabOBJ);
            }
            else
            {
                // Resource paths in BranchPrefabs take priority; the object list BranchPrefabsOBJ
                // is used only when there are no paths. Both need at least one entry.
                if (INfiniDyForestC.BranchPrefabs.Count > 0)
                {
                    //Select prefab by ID for level

                    if (INfiniDyForestC.BranchPrefabs.Count > 1)
                    {
                        // Index 0 is the fallback when the per-level ID list is missing or too
                        // short, or when its ID is out of range. Example: 3 prefabs and IDs
                        // [0,2,5] give prefab 2 at Level 1, prefab 0 at Level 2 and prefab 0 at
                        // Level 3.
                        if (INfiniDyForestC.BranchID_per_level == null)
                        {
                            Instances = (GameObject)GameObject.Instantiate(Resources.Load(INfiniDyForestC.BranchPrefabs[0]));
                        }
                        else
                        if (INfiniDyForestC.BranchID_per_level.Count <= 0 || INfiniDyForestC.BranchID_per_level.Count < Level+1)
                        {
                            Instances = (GameObject)GameObject.Instantiate(Resources.Load(INfiniDyForestC.BranchPrefabs[0]));
                        }
                        else
                        if (INfiniDyForestC.BranchID_per_level[Level] >= INfiniDyForestC.BranchPrefabs.Count)
                        {
                            Instances = (GameObject)GameObject.Instantiate(Resources.Load(INfiniDyForestC.BranchPrefabs[0]));
                        }
                        else
                        {
                            Instances = (GameObject)GameObject.Instantiate(Resources.Load(INfiniDyForestC.BranchPrefabs[INfiniDyForestC.BranchID_per_level[Level]]));

                        }
                    }
                    else
                    {
                        Instances = (GameObject)GameObject.Instantiate(Resources.Load(INfiniDyForestC.BranchPrefabs[0]));
                    }
                }
                else
                {
                    //Load and create

                    if (INfiniDyForestC.BranchPrefabsOBJ.Count > 1)
                    {
                        // Same per-level choice as for BranchPrefabs, applied to the object list.
                        if (INfiniDyForestC.BranchID_per_level == null)
                        {
                            Instances = GameObject.Instantiate(INfiniDyForestC.BranchPrefabsOBJ[0]);
                        }
                        else
                        if (INfiniDyForestC.BranchID_per_level.Count <= 0 || INfiniDyForestC.BranchID_per_level.Count < Level+1)
                        {
                            Instances = GameObject.Instantiate(INfiniDyForestC.BranchPrefabsOBJ[0]);
                        }
                        else
                        if (INfiniDyForestC.BranchID_per_level[Level] >= INfiniDyForestC.BranchPrefabsOBJ.Count)
                        {
                            Instances = GameObject.Instantiate(INfiniDyForestC.BranchPrefabsOBJ[0]);
                        }
                        else
                        {
                            Instances = GameObject.Instantiate(INfiniDyForestC.BranchPrefabsOBJ[INfiniDyForestC.BranchID_per_level[Level]]);
                        }
                    }
                    else
                    {
                        Instances = GameObject.Instantiate(INfiniDyForestC.BranchPrefabsOBJ[0]);
                    }
                }
            }

            // The call with no parent becomes the shared root_tree. The grass positioning and the
            // placement tests of all later nodes are measured from it.
            if (INfiniDyGrassParent == null)
            {
                INfiniDyForestC.root_tree = TreeHolder;
            }

            // Non-grass nodes, and the grass root, stay inside the hierarchy at the Position given
            // by the parent.
            if (!INfiniDyForestC.is_grass || Level == 0)
            {
                //Not directly on terrain

                if (INfiniDyGrassParent != null)
                    TreeHolder.transform.parent = INfiniDyGrassParent.transform;


                // Local values are set after parenting, so Position is relative to the parent
                // node.
                TreeHolder.transform.localEulerAngles = Vector3.zero;
                TreeHolder.transform.localPosition = Position;
            }
            else
            {
                //Directly on terrain

                if (INfiniDyGrassParent != null)
                {
                    // Grass nodes below the root are attached directly to root_tree instead of
                    // their branch node, so each blade is placed on the ground rather than on a
                    // branch tip.
                    if(Level==0)
                        TreeHolder.transform.parent = INfiniDyGrassParent.transform;
                    else
                        TreeHolder.transform.parent = INfiniDyForestC.root_tree.transform;
                }


                TreeHolder.transform.localEulerAngles = Vector3.zero;

                float threshold = Mathf.Abs(0.0f);
                float terrainOffset = 0;

                // The fallback height is the terrain sample at the offset spot minus the root's
                // world y, plus the terrain's own y.
                if (Terrain.activeTerrain != null)
                {
                    terrainOffset = -INfiniDyForestC.root_tree.transform.position.y + Terrain.activeTerrain.SampleHeight(INfiniDyForestC.root_tree.transform.position + new Vector3(randomRadPos, 0, randomRadPos2)) + threshold
                    + Terrain.activeTerrain.transform.position.y;
                }

                // The same random offset that passed the tests is reused here, so the blade lands
                // where the tests were made.
                Vector3 ray_dir = new Vector3(randomRadPos, 0, randomRadPos2);

                Ray ray = new Ray(INfiniDyForestC.root_tree.transform.position + Quaternion.FromToRotation(Vector3.up, -INfiniDyForestC.Intial_Up_Vector) * ray_dir
                    + INfiniDyForestC.max_ray_dist * INfiniDyForestC.Intial_Up_Vector,
                    -INfiniDyForestC.Intial_Up_Vector);

                if (!INfiniDyForestC.GridOnNormal)
                {
                    int sign = 1;
                    if (INfiniDyForestC.Intial_Up_Vector.y < 0)
                        sign = -1;
                    ray_dir = new Vector3(
                        INfiniDyForestC.root_tree.transform.position.x + randomRadPos, INfiniDyForestC.root_tree.transform.position.y + sign * INfiniDyForestC.max_ray_dist, INfiniDyForestC.root_tree.transform.position.z + randomRadPos2);
                    ray = new Ray(ray_dir, sign * (-1) * (Vector3.up));
                }

                RaycastHit hitInfo = new RaycastHit();
                // A hit on PaintedOnOBJ overrides the terrain height. A hit on any other object
                // leaves TreeHolder where parenting put it.
                if (Physics.Raycast(ray, out hitInfo, INfiniDyForestC.max_ray_dist * 2.0f))
                {
                    if (!INfiniDyForestC.GridOnNormal)
                    {
                        if(INfiniDyForestC.PaintedOnOBJ != null && hitInfo.collider.gameObject == INfiniDyForestC.PaintedOnOBJ.gameObject)
                        {
                            terrainOffset = -INfiniDyForestC.root_tree.transform.position.y + hitInfo.point.y;
                            TreeHolder.transform.localPosition = new Vector3(randomRadPos, terrainOffset, randomRadPos2);
                        }
                    }
                    else
                    {
                        if (INfiniDyForestC.PaintedOnOBJ != null && hitInfo.collider.gameObject == INfiniDyForestC.PaintedOnOBJ.gameObject)
                        {
                            // In GridOnNormal mode the world hit point is used directly instead of
                            // a local offset.
                            TreeHolder.transform.position = hitInfo.point;
                        }
                    }
                }
                else
                {
                    // With no hit, the terrain-sample height is used, or 0 when there is no active
                    // terrain.
                    TreeHolder.transform.localPosition = new Vector3(randomRadPos, terrainOffset, randomRadPos2);
                }
            }

            // The mesh is attached to TreeHolder after positioning, so every tilt and move of
            // TreeHolder carries it.
            Instances.transform.parent = TreeHolder.transform;
            Instances.transform.localPosition = Vector3.zero;
            Instances.transform.localEulerAngles = Vector3.zero;



            // Each range runs from the negated x value up to y rather than being symmetric.
            // Example: (10,30) draws tilts from -10 to 30 degrees.
            float rotRandx = Random.Range(-INfiniDyForestC.Min_max_spread.x, INfiniDyForestC.Min_max_spread.y);
            float rotRandz = Random.Range(-INfiniDyForestC.Min_max_spread.x, INfiniDyForestC.Min_max_spread.y);
            float rotRandy = 0;
            // Spread_Z_separate replaces the z draw with its own range. A y spin exists only when
            // Spread_Y_separate is set.
            if (INfiniDyForestC.Spread_Z_separate)
            {
                rotRandz = Random.Range(-INfiniDyForestC.Min_max_spread_Z.x, INfiniDyForestC.Min_max_spread_Z.y);
            }
            if (INfiniDyForestC.Spread_Y_separate)
            {
                rotRandy = Random.Range(-INfiniDyForestC.Min_max_spread_Y.x, INfiniDyForestC.Min_max_spread_Y.y);
            }
            // The random tilt is applied only from level 2 on. In the plain case the y spin is
            // ignored, and Grow_angles divides the x and z tilt by Growth_angle_div.
            if (Level > 1)
            {
                if (!INfiniDyForestC.Reduce_angle_with_height)
                {
                    if (!INfiniDyForestC.Grow_angles)
                        TreeHolder.transform.Rotate(rotRandx, 0, rotRandz);
                    else
                        TreeHolder.transform.Rotate(rotRandx / INfiniDyForestC.Growth_angle_div, rotRandy, rotRandz / INfiniDyForestC.Growth_angle_div);
  
                }
                else
                {
                    // Reduce_angle_with_height scales the x and z tilt by 1 - Height_reduce *
                    // Height_Level. Example: 0.1 and Height_Level 3 keep 70% of the tilt.
                    if (!INfiniDyForestC.Grow_angles)
                        TreeHolder.transform.Rotate(rotRandx * (1-INfiniDyForestC.Height_reduce*Height_Level), rotRandy, rotRandz * (1 - INfiniDyForestC.Height_reduce * Height_Level));
                    else
                        TreeHolder.transform.Rotate(rotRandx * (1 - INfiniDyForestC.Height_reduce * Height_Level) / INfiniDyForestC.Growth_angle_div, rotRandy, rotRandz * (1 - INfiniDyForestC.Height_reduce * Height_Level) / INfiniDyForestC.Growth_angle_div);

                }
            }


            TreeHolder.name = "TreeHolder";
            Instances.name = "Instances";
            // The mesh is moved along its own up axis by half its length, and makeBranches relies
            // on this shift to find the tip.
            Instances.transform.Translate(0, INfiniDyForestC.Length_scale * 0.5f * len, 0); // Move to show on top
 
            Vector3 scaleVec = new Vector3(radi, len, radi);

            // The stored scaleVec stays at full size; only the live scale carries the 0.2
            // proximity factor.
            Instances.transform.localScale = scaleVec / 1 * growing_scale_factor;

            // These five registry lists are appended together and share one index per branch.
            // Leaf_belongs_to_branch indexes into them.
            if (Level >= 0)
            {
                INfiniDyForestC.Registered_Brances.Add(Instances.transform);
                INfiniDyForestC.Branch_grew.Add(0);
                INfiniDyForestC.Start_Scales.Add(Instances.transform.localScale);
                INfiniDyForestC.scaleVectors.Add(scaleVec);
                INfiniDyForestC.Branch_levels.Add(Level);
            }

            // The children are built while Instances is still shifted to its tip; the Translate
            // that follows undoes the half-length shift.
            makeBranches();
            // Taken after the whole subtree has finished, since makeBranches recurses into it.
            current_time = Time.fixedTime;

            Leaves.Add(this);

            //reset positioning
            Instances.transform.Translate(0*(float)0.0, (float)0.0 - INfiniDyForestC.Length_scale * 0.5f * len, 0* (float)0.0);
        }
    }
}

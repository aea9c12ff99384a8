/*
 * Holds the four edge values of a border as floats, set either on construction or later in place
 * through reset.
 */
using UnityEngine;

namespace CurvedVRKeyboard
{
    public struct Border
    {
        public float left;
        public float right;
        public float top;
        public float bottom;

        public Border(float left, float right, float top, float bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        /// <summary>
        /// Because Border is a struct, calling this on a copy leaves the original value unchanged.
        /// </summary>
        public void reset(float left,float right,float top,float bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

    }
}

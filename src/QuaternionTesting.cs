/*
 * At start, builds rotations by hand from angle and axis, multiplies them, and rotates a vector,
 * logging each result next to Unity's Quaternion result for comparison. The angles are in radians:
 * Unity takes degrees, so they are scaled by Rad2Deg, while the hand-written helper takes radians.
 * Finally the hand-built product is loaded into a Unity Quaternion to rotate the same vector a
 * third way.
 */
using UnityEngine;

public class QuaternionTesting : MonoBehaviour {

    /// <summary>
    /// Plain components, stored in the same x, y, z, w order as Unity's Quaternion.
    /// </summary>
    struct cppQuat
    {
        public float x;
        public float y;
        public float z;
        public float w;
    }

    void Start () {
        // Despite the names, these values are radians.
        float panDeg = -0.7f;
        float tiltDeg = 0.4f;
        Quaternion tiltRotation = Quaternion.AngleAxis(tiltDeg * Mathf.Rad2Deg, Vector3.right);
        cppQuat cppTiltRotation = cppQuatFromAngleAxis(tiltDeg, Vector3.right);
        Debug.Log ("unityTilt x=" + tiltRotation.x + " y=" + tiltRotation.y + " z=" + tiltRotation.z + " w=" + tiltRotation.w);
        Debug.Log ("cppTilt x=" + cppTiltRotation.x + " y=" + cppTiltRotation.y + " z=" + cppTiltRotation.z + " w=" + cppTiltRotation.w );

        Quaternion panRotation = Quaternion.AngleAxis(panDeg * Mathf.Rad2Deg, Vector3.up);
        cppQuat cppPanRotation = cppQuatFromAngleAxis(panDeg, Vector3.up);
        Debug.Log ("unityPan x=" + panRotation.x + " y=" + panRotation.y + " z=" + panRotation.z + " w=" + panRotation.w);
        Debug.Log ("cppPan x=" + cppPanRotation.x + " y=" + cppPanRotation.y + " z=" + cppPanRotation.z + " w=" + cppPanRotation.w);

        // Tilt is applied to a vector first, then pan.
        Quaternion combined = panRotation * tiltRotation;
        cppQuat cppCombined = Unity_Mult_cppQuats(cppPanRotation, cppTiltRotation);
        Debug.Log ("unityCombined x=" + combined.x + " y=" + combined.y + " z=" + combined.z + " w=" + combined.w);
        Debug.Log ("cppCombined x=" + cppCombined.x + " y=" + cppCombined.y + " z=" + cppCombined.z + " w=" + cppCombined.w);

        Vector3 spacer = new Vector3(0, 0, 3);
        Vector3 rotatedSpacer = combined * spacer;
        Vector3 cppRotatedSpacer = Unity_Mult_cppQuatV3(cppCombined, spacer);
        Debug.Log ("unityRotatedSpacer x=" + rotatedSpacer.x + " y=" + rotatedSpacer.y + " z=" + rotatedSpacer.z);
        Debug.Log ("cppRotatedSpacer x=" + cppRotatedSpacer.x + " y=" + cppRotatedSpacer.y + " z=" + cppRotatedSpacer.z);

        Quaternion quatFromCPPQuat = new Quaternion(cppCombined.x, cppCombined.y, cppCombined.z, cppCombined.w);
        Vector3 rotatedFromCppQuat = quatFromCPPQuat * spacer;
        Debug.Log ("crossoverRotatedSpacer x=" + rotatedFromCppQuat.x + " y=" + rotatedFromCppQuat.y + " z=" + rotatedFromCppQuat.z);
    }

    /// <summary>
    /// w = cos(a/2) and xyz = sin(a/2) × axis, so the result is unit length only for a unit axis.
    /// For example, π about the x axis gives w ≈ 0 and x = 1.
    /// </summary>
    cppQuat cppQuatFromAngleAxis(float angle, Vector3 axis)
    {
        float angleRads = angle * 0.5f;
        float sinAngle = Mathf.Sin(angleRads);

        cppQuat q = new cppQuat();
        q.w = Mathf.Cos(angleRads);
        q.x = sinAngle * axis.x;
        q.y = sinAngle * axis.y;
        q.z = sinAngle * axis.z;
        return q;
    }

    /// <summary>
    /// Hamilton product of lhs and rhs, written in the same order as Unity's lhs * rhs.
    /// </summary>
    cppQuat Unity_Mult_cppQuats(cppQuat lhs, cppQuat rhs)
    {
        cppQuat result = new cppQuat();
        result.x = lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y;
        result.y = lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z;
        result.z = lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x;
        result.w = lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z;
        return result;
    }

    Vector3 Unity_Mult_cppQuatV3(cppQuat rotation, Vector3 point)
    {
        // Doubled components give the terms of the rotation matrix directly; the result is a pure
        // rotation only when the input is unit length.
        float x = rotation.x * 2F;
        float y = rotation.y * 2F;
        float z = rotation.z * 2F;
        float xx = rotation.x * x;
        float yy = rotation.y * y;
        float zz = rotation.z * z;
        float xy = rotation.x * y;
        float xz = rotation.x * z;
        float yz = rotation.y * z;
        float wx = rotation.w * x;
        float wy = rotation.w * y;
        float wz = rotation.w * z;

        Vector3 result = new Vector3();
        result.x = (float)((1 - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z);
        result.y = (float)((xy + wz) * point.x + (1 - (xx + zz)) * point.y + (yz - wx) * point.z);
        result.z = (float)((xz - wy) * point.x + (yz + wx) * point.y + (((1 - (xx + yy)) * point.z)));
        return result;
    }

    /// <summary>
    /// An exact magnitude of 1 returns the input unchanged. Otherwise every component is scaled by
    /// 1/√(sum of squares); for example, (0, 0, 0, 2) becomes (0, 0, 0, 1).
    /// </summary>
    cppQuat normalizeQuat(cppQuat q)
    {
        float getMag = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        if (getMag == 1) {
            return q;
        }
        getMag = 1 / Mathf.Sqrt(getMag);
        cppQuat result = new cppQuat();
        result.x = q.x * getMag;
        result.y = q.y * getMag;
        result.z = q.z * getMag;
        result.w = q.w * getMag;
        return result;
    }
}

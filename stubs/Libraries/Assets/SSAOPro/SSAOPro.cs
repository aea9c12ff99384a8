// Stand-in for the SSAO Pro asset: an ambient-occlusion camera effect that renders nothing.
using UnityEngine;

public partial class SSAOPro : MonoBehaviour
{
}

/*
 * Registers a line with the scene's VectorManager, marks it visible and draws it once in 3D or 2D.
 * Enabling and disabling this object then shows or hides that line's renderer, but only after
 * Setup succeeded and while destroyed is false.
 */
using UnityEngine;

public class VisibilityControlAlways : MonoBehaviour
{
	private RefInt m_objectNumber;

	public bool destroyed;

	private bool setup;

	public RefInt objectNumber => m_objectNumber;

	public void Setup(VectorLine line)
	{
		if (!VectorManager.use)
		{
			Logger.LogError("The VectorManager script must be attached to an object in the scene");
			return;
		}
		// Assigns m_objectNumber, whose index addresses the manager's visibility, line and
		// transform arrays below.
		VectorManager.use.VisibilitySetup(base.transform, line, out m_objectNumber);
		VectorManager.use.isVisible2[m_objectNumber.i] = true;
		if (VectorManager.useDrawLine3D)
		{
			Vector.DrawLine3D(VectorManager.use.vectorLines2[m_objectNumber.i], VectorManager.use.transforms[m_objectNumber.i]);
		}
		else
		{
			Vector.DrawLine(VectorManager.use.vectorLines2[m_objectNumber.i], VectorManager.use.transforms[m_objectNumber.i]);
		}
		setup = true;
	}

	private void OnDisable()
	{
		if (!destroyed && (bool)VectorManager.use && setup && (bool)VectorManager.use.vectorLines2[m_objectNumber.i].vectorObject)
		{
			VectorManager.use.vectorLines2[m_objectNumber.i].vectorObject.GetComponent<Renderer>().enabled = false;
		}
	}

	private void OnEnable()
	{
		if (!destroyed && (bool)VectorManager.use && setup && (bool)VectorManager.use.vectorLines2[m_objectNumber.i].vectorObject)
		{
			VectorManager.use.vectorLines2[m_objectNumber.i].vectorObject.GetComponent<Renderer>().enabled = true;
		}
	}
}

// Stand-in for the Unity engine's script attributes: inspector and component-menu markers; they only carry their arguments.
using System;

namespace UnityEngine
{
	public sealed partial class HideInInspector : Attribute { }
	public sealed partial class SerializeField : Attribute { }
	public sealed partial class ExecuteInEditMode : Attribute { }

	public sealed partial class RangeAttribute : Attribute
	{
		public readonly float min, max;
		public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
	}

	public sealed partial class AddComponentMenu : Attribute
	{
		public string componentMenu { get; }
		public AddComponentMenu(string menuName) { componentMenu = menuName; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public sealed partial class RequireComponent : Attribute
	{
		public Type m_Type0, m_Type1;
		public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
		public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
	}
}

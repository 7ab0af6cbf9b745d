// Stand-in for the Volume framework of Unity's render pipelines and URP's DepthOfField, written for this project:
// only what src/ and example/ call. Nothing is rendered.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.Rendering
{
	public class VolumeComponent
	{
	}

	public class VolumeProfile : ScriptableObject
	{
		readonly List<VolumeComponent> components = new();

		public T Add<T>() where T : VolumeComponent, new()
		{
			T component = new T();
			components.Add(component);
			return component;
		}

		public bool TryGet<T>(out T component) where T : VolumeComponent
		{
			component = components.OfType<T>().FirstOrDefault();
			return component != null;
		}
	}

	public class Volume : MonoBehaviour
	{
		public VolumeProfile profile;
	}

	public class MinFloatParameter
	{
		/// <summary>
		/// Unclamped here, whereas URP's parameter clamps the value to its minimum.
		/// </summary>
		public float value;
	}
}

namespace UnityEngine.Rendering.Universal
{
	public class DepthOfField : VolumeComponent
	{
		public MinFloatParameter focusDistance = new MinFloatParameter { value = 10 };
	}
}

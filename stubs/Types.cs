// Stand-in for UnityEngine's value types, Mesh, Physics, Input, Time and the Inspector attributes, written for this project:
// only what src/ and example/ call. Input's key states and Time.deltaTime are set by the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Mathematics;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 zero => new Vector3(0, 0, 0);
		public float sqrMagnitude => x * x + y * y + z * z;
		public float magnitude => MathF.Sqrt(sqrMagnitude);
		public Vector3 normalized => magnitude > 1e-5f ? this * (1 / magnitude) : zero;

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

		public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
		{
			t = Math.Clamp(t, 0f, 1f);
			return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
		}

		internal static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
		internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
	}

	public struct Vector3Int
	{
		public int x, y, z;

		public Vector3Int(int x, int y, int z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}

	// rotations are only handed on here
	public struct Quaternion
	{
		public static Quaternion identity => new Quaternion();
	}

	public struct Color
	{
		public float r, g, b, a;

		public float this[int index]
		{
			set
			{
				switch (index)
				{
					case 0: r = value; break;
					case 1: g = value; break;
					case 2: b = value; break;
					case 3: a = value; break;
					default: throw new IndexOutOfRangeException();
				}
			}
		}

		public static implicit operator Color(Color32 c) => new Color { r = c.r / 255f, g = c.g / 255f, b = c.b / 255f, a = c.a / 255f };
	}

	public struct Color32
	{
		public byte r, g, b, a;

		public Color32(byte r, byte g, byte b, byte a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static Color32 Lerp(Color32 a, Color32 b, float t)
		{
			t = Math.Clamp(t, 0f, 1f);
			return new Color32((byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t), (byte)(a.b + (b.b - a.b) * t), (byte)(a.a + (b.a - a.a) * t));
		}

		public static implicit operator Color32(Color c)
		{
			static byte Byte(float f) => (byte)MathF.Round(Math.Clamp(f, 0f, 1f) * 255);
			return new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
		}
	}

	public static class Mathf
	{
		public static float Round(float f) => MathF.Round(f);
		public static int RoundToInt(float f) => (int)MathF.Round(f);
		public static float Max(float a, float b) => Math.Max(a, b);
		public static float Pow(float f, float p) => MathF.Pow(f, p);
	}

	public class Mesh : Object
	{
		/// <summary>
		/// These are plain fields in this stub, so reading them hands out the stored array itself,
		/// whereas Unity's Mesh.vertices and Mesh.triangles return a fresh copy on each read.
		/// </summary>
		public Vector3[] vertices = new Vector3[0];
		public int[] triangles = new int[0];
		public Vector2[] uv, uv2;
		public Vector3[] normals;
		public Color32[] colors32;
		public int subMeshCount = 1;

		public void SetVertices(NativeArray<float3> inVertices) => vertices = inVertices.ToArray().Select(v => (Vector3)v).ToArray();
		public void SetNormals(NativeArray<float3> inNormals) => normals = inNormals.ToArray().Select(n => (Vector3)n).ToArray();
		public void SetColors(NativeArray<Color32> inColors) => colors32 = inColors.ToArray();

		// each vertex gets the normalised sum of the normals of the triangles it is in
		public void RecalculateNormals()
		{
			normals = new Vector3[vertices.Length];
			for (int i = 0; i < triangles.Length; i += 3)
			{
				Vector3 a = vertices[triangles[i]];
				Vector3 normal = Vector3.Cross(vertices[triangles[i + 1]] - a, vertices[triangles[i + 2]] - a);
				for (int j = i; j < i + 3; j++)
				{
					normals[triangles[j]] += normal;
				}
			}
			normals = normals.Select(n => n.normalized).ToArray();
		}
	}

	public struct RaycastHit
	{
		public Vector3 point;
	}

	public struct LayerMask
	{
		public int value;
	}

	public static class Physics
	{
		// the nearest hit on the triangles of the active mesh colliders in the mask, each mesh at its object's position
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask)
		{
			hitInfo = default;
			direction = direction.normalized;
			float nearest = float.PositiveInfinity;

			foreach (MeshCollider collider in Object.FindObjectsOfType<MeshCollider>(false))
			{
				if ((layerMask.value & (1 << collider.gameObject.layer)) == 0 || collider.sharedMesh == null)
				{
					continue;
				}

				Vector3[] v = collider.sharedMesh.vertices;
				int[] t = collider.sharedMesh.triangles;
				// Only the collider object's position is subtracted, so rotation and scale are
				// ignored here, unlike Unity, which applies the full transform to a mesh collider.
				Vector3 o = origin - collider.transform.position;
				for (int i = 0; i < t.Length; i += 3)
				{
					// Moeller-Trumbore, both faces
					Vector3 e1 = v[t[i + 1]] - v[t[i]], e2 = v[t[i + 2]] - v[t[i]];
					Vector3 p = Vector3.Cross(direction, e2);
					float det = Vector3.Dot(e1, p);
					if (MathF.Abs(det) < 1e-9f)
					{
						continue;
					}
					Vector3 s = o - v[t[i]];
					float u = Vector3.Dot(s, p) / det;
					Vector3 q = Vector3.Cross(s, e1);
					float w = Vector3.Dot(direction, q) / det;
					float d = Vector3.Dot(e2, q) / det;
					// A hit counts from either side of a triangle here, while Unity by default
					// skips the back faces of mesh colliders.
					if (u >= 0 && w >= 0 && u + w <= 1 && d >= 0 && d <= maxDistance && d < nearest)
					{
						nearest = d;
					}
				}
			}

			if (float.IsPositiveInfinity(nearest))
			{
				return false;
			}
			hitInfo.point = origin + direction * nearest;
			return true;
		}
	}

	public enum KeyCode
	{
		F,
		T,
		LeftShift,
		Mouse0,
		Mouse1
	}

	public static class Input
	{
		internal static readonly HashSet<KeyCode> held = new(), down = new();

		public static bool GetKey(KeyCode key) => held.Contains(key);
		public static bool GetKeyDown(KeyCode key) => down.Contains(key);
		public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

		// stand-in only: the host holds or releases a key; a newly held key is down in the next frame
		public static void SetKey(KeyCode key, bool isHeld)
		{
			if (!isHeld)
			{
				held.Remove(key);
				down.Remove(key);
			}
			else if (held.Add(key))
			{
				down.Add(key);
			}
		}
	}

	public static class Time
	{
		public static float deltaTime;
	}

	public class HeaderAttribute : Attribute
	{
		public HeaderAttribute(string header)
		{
		}
	}

	public class RangeAttribute : Attribute
	{
		public RangeAttribute(float min, float max)
		{
		}
	}

	public class HideInInspector : Attribute
	{
	}

	public class RequireComponent : Attribute
	{
		public RequireComponent(params Type[] components)
		{
		}
	}
}

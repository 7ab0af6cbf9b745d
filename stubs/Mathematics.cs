// Stand-in for the Unity.Mathematics package, written for this project: only what src/ calls.
// noise.snoise is a simplex noise of its own in [-1, 1], not the package's.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
	public struct int2
	{
		public int x, y;

		public static int2 zero => new int2();
	}

	public struct int3 : IEquatable<int3>
	{
		public int x, y, z;

		public int3(int x, int y, int z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static int3 zero => new int3();

		public static int3 operator +(int3 a, int3 b) => new int3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static int3 operator +(int3 a, int b) => new int3(a.x + b, a.y + b, a.z + b);
		public static int3 operator -(int3 a, int3 b) => new int3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static int3 operator *(int3 a, int3 b) => new int3(a.x * b.x, a.y * b.y, a.z * b.z);
		public static explicit operator int3(float3 v) => new int3((int)v.x, (int)v.y, (int)v.z);

		public bool Equals(int3 other) => x == other.x && y == other.y && z == other.z;
		public override bool Equals(object obj) => obj is int3 other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(x, y, z);
	}

	public struct float2
	{
		public float x, y;

		public float2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public struct float3
	{
		public float x, y, z;

		public float3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static float3 zero => new float3();

		public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
		public static float3 operator /(float3 a, float3 b) => new float3(a.x / b.x, a.y / b.y, a.z / b.z);
		public static implicit operator float3(int3 v) => new float3(v.x, v.y, v.z);
		public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);
		public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);
	}

	public static class math
	{
		public static float floor(float x) => MathF.Floor(x);
		public static float3 floor(float3 x) => new float3(floor(x.x), floor(x.y), floor(x.z));
		public static float round(float x) => MathF.Round(x);
		public static float3 round(float3 x) => new float3(round(x.x), round(x.y), round(x.z));
		public static float clamp(float x, float a, float b) => max(a, MathF.Min(b, x));
		public static float max(float x, float y) => MathF.Max(x, y);
		public static float3 lerp(float3 x, float3 y, float s) => x + (y - x) * s;
		public static float3 normalize(float3 x) => x * (1 / MathF.Sqrt(x.x * x.x + x.y * x.y + x.z * x.z));

		public static float distancesq(float3 x, float3 y)
		{
			float3 d = y - x;
			return d.x * d.x + d.y * d.y + d.z * d.z;
		}
	}

	// simplex noise: corners of the skewed simplex grid get a hashed gradient, each falling off with its distance
	public static class noise
	{
		static int Hash(int x, int y, int z)
		{
			uint h = (uint)x * 0x8da6b343u ^ (uint)y * 0xd8163841u ^ (uint)z * 0xcb1ab31fu;
			h ^= h >> 15;
			h *= 0x2c1b3c6du;
			h ^= h >> 12;
			return (int)(h % 12);
		}

		// the twelve edge directions of a cube; in 2D their x and y
		static readonly float[,] gradients =
		{
			{ 1, 1, 0 }, { -1, 1, 0 }, { 1, -1, 0 }, { -1, -1, 0 }, { 1, 0, 1 }, { -1, 0, 1 },
			{ 1, 0, -1 }, { -1, 0, -1 }, { 0, 1, 1 }, { 0, -1, 1 }, { 0, 1, -1 }, { 0, -1, -1 }
		};

		static float Corner(float r, int g, float x, float y, float z)
		{
			float t = r - x * x - y * y - z * z;
			if (t <= 0)
			{
				return 0;
			}
			t *= t;
			return t * t * (gradients[g, 0] * x + gradients[g, 1] * y + gradients[g, 2] * z);
		}

		public static float snoise(float2 v)
		{
			const float F = 0.36602540378f, G = 0.21132486540f;
			float s = (v.x + v.y) * F;
			int i = (int)MathF.Floor(v.x + s), j = (int)MathF.Floor(v.y + s);
			float t = (i + j) * G;
			float x0 = v.x - i + t, y0 = v.y - j + t;
			int i1 = x0 > y0 ? 1 : 0, j1 = 1 - i1;

			float n = Corner(0.5f, Hash(i, j, 0), x0, y0, 0)
				+ Corner(0.5f, Hash(i + i1, j + j1, 0), x0 - i1 + G, y0 - j1 + G, 0)
				+ Corner(0.5f, Hash(i + 1, j + 1, 0), x0 - 1 + 2 * G, y0 - 1 + 2 * G, 0);
			return Math.Clamp(70 * n, -1f, 1f);
		}

		public static float snoise(float3 v)
		{
			const float G = 1f / 6f;
			float s = (v.x + v.y + v.z) / 3f;
			int i = (int)MathF.Floor(v.x + s), j = (int)MathF.Floor(v.y + s), k = (int)MathF.Floor(v.z + s);
			float t = (i + j + k) * G;
			float x0 = v.x - i + t, y0 = v.y - j + t, z0 = v.z - k + t;

			// the simplex walks from the cell's corner along the axes in the order of the largest offset
			int[] order = x0 >= y0
				? (y0 >= z0 ? new[] { 0, 1, 2 } : x0 >= z0 ? new[] { 0, 2, 1 } : new[] { 2, 0, 1 })
				: (y0 < z0 ? new[] { 2, 1, 0 } : x0 < z0 ? new[] { 1, 2, 0 } : new[] { 1, 0, 2 });

			int[] c = { 0, 0, 0 };
			float n = Corner(0.6f, Hash(i, j, k), x0, y0, z0);
			for (int step = 1; step <= 3; step++)
			{
				c[order[step - 1]] = 1;
				n += Corner(0.6f, Hash(i + c[0], j + c[1], k + c[2]),
					x0 - c[0] + step * G, y0 - c[1] + step * G, z0 - c[2] + step * G);
			}
			return Math.Clamp(32 * n, -1f, 1f);
		}
	}

	// src only constructs it
	public struct Random
	{
		public uint state;

		/// <summary>
		/// The seed becomes the state as given, with no zero check and no first step, whereas
		/// Unity's Random rejects a zero seed when its checks are on and advances the state once on
		/// construction.
		/// </summary>
		public Random(uint seed)
		{
			state = seed;
		}
	}
}

using UnityEngine;
using Unity.Mathematics;
using System.Runtime.CompilerServices;

public class Utils
{
	//Used in Job Comparison. Job variable is set in WorldManager.Awake()
	public static bool useJobs;

	/// <summary>
	/// Converts XYZ coordinates to a 1D Array Index
	/// </summary>
	/// <param name="x">The width component of the XYZ coordinate. It starts at 0 and is limited by the total width</param>
	/// <param name="y">The height component of the XYZ coordinate. It starts at 0 and is limited by the total height</param>
	/// <param name="z">The depth component of the XYZ coordinate. It starts at 0 and is limited by the total depth</param>
	/// <param name="width">The width component used for extracting the specified value from the array</param>
	/// <param name="height">The height component used for extracting the specified value from the array </param>
	/// <returns>The 1D array index of the XYZ position is being returned</returns>
	public static int XYZtoIndex(int x, int y, int z, int width, int height)
	{
		return (z * width * height) + (y * width) + (x);
	}

	public static int OffsetXYZtoIndex(int x, int y, int z, int width, int height)
	{
		x++; y++; z++;
		return (z * width * height) + (y * width) + (x);
	}

	public static int3 IndexToXYZ(int index, int width, int height)
	{
		int3 xyz = int3.zero;
		xyz.z = index / (width * height);
		index -= (xyz.z * width * height);
		xyz.y = index / width;
		xyz.x = index % width;

		return xyz;
	}

	/// <summary>
	/// Converts XY coordinates to a 1D Array Index
	/// </summary>
	/// <param name="x">The width component of the XY coordinate. It starts at 0 and is limited by the total width</param>
	/// <param name="y">The height component of the XY coordinate. It starts at 0 and is limited by the total height</param>
	/// <param name="width">The width component used for extracting the specified value from the array</param>
	/// <returns>The 1D array index of the XY position is being returned</returns>
	public static int XYtoIndex(int x, int y, int width)
	{
		return (y * width) + (x);
	}
	public static int2 IndexToXY(int index, int width)
	{
		int2 xy = int2.zero;
		xy.y = index / width;
		xy.x = index % width;

		return xy;
	}
}
public struct VertexCache
{
	public int index;
	public int A;
	public int B;
	public int C;
	public int D;

	public VertexCache(int i)
	{
		index = i;
		A = -1;
		B = -1;
		C = -1;
		D = -1;
	}
}

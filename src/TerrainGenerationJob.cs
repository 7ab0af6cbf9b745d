/*
 * Builds a triangle mesh with marching cubes from a density grid in one Burst job. Each cube's
 * eight corners set a case index. MCLookupTables turns that index into the crossed edges and a
 * triangle list. Every crossed edge gets one vertex with a position, uv, normal and material
 * color. The four attribute lists grow together with vertices, so triangle indices refer to
 * positions in vertices. To avoid duplicate vertices, edges shared with later cubes are cached:
 * transfer for the next cube in x, lineBack for the cube above in y and lineUp for the cube above
 * in z.
 */
using UnityEngine;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

using static Unity.Mathematics.math;
using System.Runtime.CompilerServices;

[BurstCompile]
public struct TerrainGenerationJob : IJob
{
	//job input
	[ReadOnly] public int3 voxelSize;
	[ReadOnly] public float isoLevel;
	[ReadOnly] public NativeArray<float> voxelDensities;
	[ReadOnly] public NativeArray<byte> voxelMaterials;
	[ReadOnly] public NativeArray<float3> points;

	//job output
	public NativeList<float3> vertices;

	[WriteOnly]
	public NativeList<int> triangles;

	[WriteOnly]
	public NativeList<Vector2> uvs;

	[WriteOnly]
	public NativeList<float3> normals;

	[WriteOnly]
	public NativeList<Color32> colors;

	//generates a vertex on an edge of a cube
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private float3 InterpolateVerts(float3 p1, float3 p2, float value0, float value1)
	{
		// Example: isoLevel 0.5 with values 0.2 and 0.8 gives t = 0.5, the midpoint. The method is
		// only used on crossed edges, where one value is below isoLevel and the other is not, so
		// the divisor is nonzero.
		float t = (isoLevel - value0) / (value1 - value0);
		return lerp(p1, p2, t);
	}

	//generates the color of a vertex
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private Color32 InterpolateColors(Color32 col1, Color32 col2, float value0, float value1)
	{
		float t = (isoLevel - value0) / (value1 - value0);
		return Color32.Lerp(col1, col2, t);
	}

	//generates the noise normal at a corner of a cube
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private float3 GetCornerNormal(float3 corner)
	{
		float3 noiseNormal = float3.zero;

		// Adds up neighbour densities weighted by their negated offsets over a 3x3x3 block. This
		// estimates the gradient pointing toward lower density.
		for (int z = -1; z <= 1; z++)
			for (int y = -1; y <= 1; y++)
				for (int x = -1; x <= 1; x++)
				{
					// The corner is cast to int to serve as a grid coordinate.
					int index = Utils.XYZtoIndex((int)corner.x + x, (int)corner.y + y, (int)corner.z + z, voxelSize.x, voxelSize.y);

					//Density at point must be within constraints of array
					if (index >= 0 && index < voxelDensities.Length)
					{
						noiseNormal += (new float3(x, y, z)) * -voxelDensities[index]; //Central Difference equation
					}
				}

		return noiseNormal;
	}

	//generates a vertex on an edge of a cube
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private int GenerateVertex(int ci1, int ci2, NativeArray<int> cornerIndices, NativeArray<float> cornerDensities, NativeArray<float3> cornerNormals)
	{
		//positions
		float3 newVertex = InterpolateVerts(points[cornerIndices[ci1]], points[cornerIndices[ci2]], cornerDensities[ci1], cornerDensities[ci2]);
		// Positions, uvs, normals and colors each get exactly one entry per call, which keeps them
		// aligned.
		vertices.Add(newVertex);

		//uvs
		uvs.Add(new Vector2(newVertex.x, newVertex.z));

		//normals
		newVertex = InterpolateVerts(cornerNormals[ci1], cornerNormals[ci2], cornerDensities[ci1], cornerDensities[ci2]);
		// The corner gradients are interpolated with the same t as the position and then
		// normalized.
		normals.Add(normalize(newVertex));

		//colors
		Color col1 = new Color32();
		Color col2 = new Color32();

		// The material value picks a color channel (0 red, 1 green, 2 blue) to fill. Blending the
		// two corners then encodes their material mix.
		col1[voxelMaterials[cornerIndices[ci1]]] = 255;
		col2[voxelMaterials[cornerIndices[ci2]]] = 255;

		colors.Add(InterpolateColors(col1, col2, cornerDensities[ci1], cornerDensities[ci2]));

		// Returns the index of the vertex just added, which is what the caches and triangles
		// store.
		return vertices.Length - 1;
	}

	//run
	public void Execute()
	{
		//values for one voxel of the area
		NativeArray<int> cornerIndices = new NativeArray<int>(8, Allocator.Temp, NativeArrayOptions.ClearMemory); //index of voxel values
		NativeArray<float> cornerDensities = new NativeArray<float>(8, Allocator.Temp, NativeArrayOptions.ClearMemory); //voxel values at the corners
		NativeArray<float3> cornerNormals = new NativeArray<float3>(8, Allocator.Temp, NativeArrayOptions.ClearMemory); //normals at the corners
		// Used below to step one layer in z.
		int voxelSizeXY = voxelSize.x * voxelSize.y;

		//generate tris
		NativeArray<int> vertexIndices = new NativeArray<int>(12, Allocator.Temp, NativeArrayOptions.ClearMemory);

		//Cache to store vertices, to avoid generating duplicate and one-sided vertices
		VertexCache transfer = new VertexCache(-1);
		// A FIFO of edge vertices from earlier cubes. A cube one row further in y reuses them.
		NativeList<VertexCache> lineBack = new NativeList<VertexCache>(Allocator.Temp);
		// A FIFO like lineBack, read by the cube one layer further in z.
		NativeList<VertexCache> lineUp = new NativeList<VertexCache>(Allocator.Temp);

		//march through the voxels
		for (int z = 1; z < voxelSize.z - 2; z++)
		{
			// The loops stop at size - 3 so corner offsets of +1 stay inside the grid; for a size
			// of 19, x runs from 1 to 16, giving 16 cubes.
			for (int y = 1; y < voxelSize.y - 2; y++)
			{
				for (int x = 1; x < voxelSize.x - 2; x++)
				{
					int index = z * voxelSizeXY + y * voxelSize.x + x;

					cornerIndices[0] = index;
					cornerIndices[1] = index + 1;
					cornerIndices[2] = index + 1 + voxelSize.x;
					cornerIndices[3] = index + voxelSize.x;
					cornerIndices[4] = index + voxelSizeXY;
					cornerIndices[5] = index + 1 + voxelSizeXY;
					cornerIndices[6] = index + 1 + voxelSize.x + voxelSizeXY;
					cornerIndices[7] = index + voxelSize.x + voxelSizeXY;

					int cubeIndex = 0;
					for (int i = 0; i < 8; i++)
					{
						cornerDensities[i] = voxelDensities[cornerIndices[i]];

						//cubeIndex which serves as the index to the LUT. the index is based on which corner is solid or not
						if (cornerDensities[i] < isoLevel)
						{
							// Sets bit i for each corner below isoLevel. Example: only corners 0
							// and 3 below gives 1 + 8 = 9.
							cubeIndex |= (int)Mathf.Pow(2, i);
						}
					}

					if (x == 1)
					{
						// At the start of a row, the previous cube is not this cube's x neighbour,
						// so its cached edges must not be reused.
						transfer = new VertexCache(-1);
						if (y == 1 && index != 1)
						{
							lineBack.Clear();
						}
					}

					int edgeFlags = MCLookupTables.EdgeTable[cubeIndex];
					if (edgeFlags == 0)
					{
						// An empty cube adds no cache entries, so stale queue heads that can no
						// longer match are dropped here.
						if (lineBack.Length > 0 && index >= lineBack[0].index + voxelSize.x)
							lineBack.RemoveAt(0);

						if (lineUp.Length > 0 && index >= lineUp[0].index + voxelSizeXY)
							lineUp.RemoveAt(0);

						continue;
					}

					VertexCache currentVert = new VertexCache(index);
					VertexCache currentVertUp = new VertexCache(index);
					VertexCache currentVertUpBack = new VertexCache(index);

					VertexCache lineBackBuff;
					// The head matches only if it came from the cube directly below in y, one row
					// of voxelSize.x back.
					if (lineBack.Length > 0 && index == voxelSize.x + lineBack[0].index)
					{
						lineBackBuff = lineBack[0];
						lineBack.RemoveAt(0);
					}
					else
					{
						lineBackBuff = new VertexCache(-1);
					}

					VertexCache lineUpBuff;
					// The head matches only if it came from the cube directly below in z, one
					// layer back.
					if (lineUp.Length > 0 && index == voxelSizeXY + lineUp[0].index)
					{
						lineUpBuff = lineUp[0];
						lineUp.RemoveAt(0);
					}
					else
					{
						lineUpBuff = new VertexCache(-1);
					}

					for (int i = 0; i < 8; i++)
					{
						// Normals are computed only for cubes that produce vertices.
						cornerNormals[i] = GetCornerNormal(points[cornerIndices[i]]);
					}

					//interpolate the points for every triangle in the cube
					if ((edgeFlags & 1) != 0)
					{
						// Edge 0-1 equals edge 3-2 of the cube below in y, or edge 4-5 of the cube
						// below in z. A new vertex is made only when neither cube cached it.
						int left = lineBackBuff.A != -1 ? lineBackBuff.A : lineUpBuff.A != -1 ? lineUpBuff.A : GenerateVertex(0, 1, cornerIndices, cornerDensities, cornerNormals);
						vertexIndices[0] = left;
					}

					if ((edgeFlags & 2) != 0)
					{
						int back = lineUpBuff.B != -1 ? lineUpBuff.B : GenerateVertex(1, 2, cornerIndices, cornerDensities, cornerNormals);
						vertexIndices[1] = back;
						// currentVert fills transfer for the next cube in x: A, B, C and D become
						// that cube's edges 0-3, 4-7, 0-4 and 3-7.
						currentVert.A = vertexIndices[1];
					}

					if ((edgeFlags & 4) != 0)
					{
						int right = lineUpBuff.C != -1 ? lineUpBuff.C : GenerateVertex(3, 2, cornerIndices, cornerDensities, cornerNormals);
						vertexIndices[2] = right;
						// currentVertUp feeds lineBack: its A, B, C and D become edges 0-1, 4-5,
						// 1-5 and 0-4 of the cube above in y.
						currentVertUp.A = vertexIndices[2];
					}

					if ((edgeFlags & 8) != 0)
					{
						int front = transfer.A != -1 ? transfer.A : lineUpBuff.D != -1 ? lineUpBuff.D : GenerateVertex(0, 3, cornerIndices, cornerDensities, cornerNormals);
						vertexIndices[3] = front;
					}

					if ((edgeFlags & 16) != 0)
					{
						int left2 = lineBackBuff.B != -1 ? lineBackBuff.B : GenerateVertex(4, 5, cornerIndices, cornerDensities, cornerNormals);
						vertexIndices[4] = left2;
						// currentVertUpBack feeds lineUp: its A, B, C and D become edges 0-1, 1-2,
						// 3-2 and 0-3 of the cube above in z.
						currentVertUpBack.A = vertexIndices[4];
					}

					if ((edgeFlags & 32) != 0)
					{
						// Edges 5-6, 7-6 and 2-6 lie on the far sides, where no cube processed
						// earlier shares them, so they are always generated.
						int back2 = GenerateVertex(5, 6, cornerIndices, cornerDensities, cornerNormals);
						vertexIndices[5] = back2;
						currentVert.B = vertexIndices[5];
						currentVertUpBack.B = vertexIndices[5];
					}

					if ((edgeFlags & 64) != 0)
					{
						int right2 = GenerateVertex(7, 6, cornerIndices, cornerDensities, cornerNormals);
						vertexIndices[6] = right2;
						currentVertUp.B = vertexIndices[6];
						currentVertUpBack.C = vertexIndices[6];
					}

					if ((edgeFlags & 128) != 0)
					{
						int front2 = transfer.B != -1 ? transfer.B : GenerateVertex(4, 7, cornerIndices, cornerDensities, cornerNormals);
						vertexIndices[7] = front2;
						currentVertUpBack.D = vertexIndices[7];
					}

					if ((edgeFlags & 256) != 0)
					{
						int up = transfer.C != -1 ? transfer.C : lineBackBuff.D != -1 ? lineBackBuff.D : GenerateVertex(0, 4, cornerIndices, cornerDensities, cornerNormals);
						vertexIndices[8] = up;
					}

					if ((edgeFlags & 512) != 0)
					{
						int upBack = lineBackBuff.C != -1 ? lineBackBuff.C : GenerateVertex(1, 5, cornerIndices, cornerDensities, cornerNormals);
						vertexIndices[9] = upBack;
						currentVert.C = vertexIndices[9];
					}

					if ((edgeFlags & 1024) != 0)
					{
						int upRight = GenerateVertex(2, 6, cornerIndices, cornerDensities, cornerNormals);
						vertexIndices[10] = upRight;
						currentVert.D = vertexIndices[10];
						currentVertUp.C = vertexIndices[10];
					}

					if ((edgeFlags & 2048) != 0)
					{
						int upFront = transfer.D != -1 ? transfer.D : GenerateVertex(3, 7, cornerIndices, cornerDensities, cornerNormals);
						vertexIndices[11] = upFront;
						currentVertUp.D = vertexIndices[11];
					}

					// Entries are queued in marching order, which keeps each FIFO head the oldest
					// candidate for a match.
					transfer = currentVert;
					lineBack.Add(currentVertUp);
					lineUp.Add(currentVertUpBack);

					//add triangles
					int cubeTriIdx = cubeIndex * 15; //cubeIndex is increased by 15 always because each entry has to have 15 elements
					int i1 = 0;

					while (MCLookupTables.TriangleTable[cubeTriIdx + i1] != -1 && i1 < 15)
					{
						int tri1 = MCLookupTables.TriangleTable[cubeTriIdx + i1];
						int tri2 = MCLookupTables.TriangleTable[cubeTriIdx + i1 + 1];
						int tri3 = MCLookupTables.TriangleTable[cubeTriIdx + i1 + 2];

						//triangles
						triangles.Add(vertexIndices[tri1]);
						triangles.Add(vertexIndices[tri2]);
						triangles.Add(vertexIndices[tri3]);
						i1 += 3;
					}
				}
			}
		}

		// Releases the Temp allocations made for this run.
		cornerIndices.Dispose();
		cornerDensities.Dispose();
		cornerNormals.Dispose();
		vertexIndices.Dispose();
		lineBack.Dispose();
		lineUp.Dispose();
	}
}

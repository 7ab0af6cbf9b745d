/*
 * Holds one block of a voxel density field and turns it into a mesh for rendering and collision
 * using marching cubes. Start allocates native buffers and schedules a noise job that fills the
 * densities. Update then runs a flag-driven cycle: it waits for that job, then either schedules a
 * meshing job chained after the noise handle or builds the mesh on the main thread in DrawCubes.
 * LateUpdate copies a finished job's output into a new Mesh. ModifyBlock and GetBlockDensity read
 * and write the same density array the jobs use, and OnDestroy completes both job handles before
 * it disposes the buffers.
 */
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

[RequireComponent(typeof(MeshRenderer), typeof(MeshFilter), typeof(MeshCollider))]
public class MCArea : MonoBehaviour
{
    /// <summary>
    /// Number of density samples per axis; DrawCubes builds cells only from index 1 up to size
    /// minus 3, so with 19 samples the cells run from 1 through 16.
    /// </summary>
    public int3 voxelSize = new int3(19, 19, 19);

    /// <summary>
    /// Surface threshold: corners below it set bits in the cube index, and vertices are placed
    /// where an edge's densities cross it.
    /// </summary>
    public float isoLevel = 0.5f;

    public float noiseScale;

    public float noiseAmplitude;

    [HideInInspector]
    public bool isDirty;

    /// <summary>
    /// The two ...Started flags mark an outstanding job; Update acts on forDestroy and reInit only
    /// when neither is set.
    /// </summary>
    [HideInInspector]
    public bool meshJobStarted, noiseJobStarted, forDestroy, reInit, isModified;

    [HideInInspector]
    public int3 worldPosition;

    private byte[] blockMaterial;

    private int voxelSizeXY;
    private int materialSize;

    private MeshRenderer meshRenderer;
    private MeshFilter meshFilter;
    private MeshCollider meshCollider;
    private Mesh mesh;

    private TerrainGenerationJob terraGenJob;

    private JobHandle terraGenJobHandle;
    private JobHandle noiseGenHandle;

    /// <summary>
    /// Output buffers the meshing job appends to; LateUpdate clears them after copying so each run
    /// starts empty.
    /// </summary>
    private NativeList<float3> jVertices;
    private NativeList<int> jTriangles;
    private NativeList<Vector2> jUVs;
    private NativeList<float3> jNormals;
    private NativeList<Color32> jColors;

    /// <summary>
    /// Per-sample arrays shared with the noise and meshing jobs; DrawCubes uses points as the
    /// corner positions of each cell.
    /// </summary>
    private NativeArray<float> voxelDensities;
    private NativeArray<byte> voxelMaterials;
    private NativeArray<float3> points;

    #region DrawCubes

    List<Vector3> vertices = new();
    List<int> triangles = new();
    List<int>[] subtris;

    int[] vlist = new int[12];

    List<Vector2> uvs = new();
    List<Vector3> normals = new();

    /// <summary>
    /// Queues of vertex indices from the previous row (yCache) and the previous z slice (zCache),
    /// kept in scan order so each cell only checks the head.
    /// </summary>
    List<VertexCache> yCache = new();
    List<VertexCache> zCache = new();

    /// <summary>
    /// Shared edge vertices of the cell just before in x.
    /// </summary>
    VertexCache lastXCache;

    #endregion

    void InitNativeContainers()
    {
        jVertices = new NativeList<float3>(Allocator.Persistent);
        jTriangles = new NativeList<int>(Allocator.Persistent);
        jUVs = new NativeList<Vector2>(Allocator.Persistent);
        jNormals = new NativeList<float3>(Allocator.Persistent);
        jColors = new NativeList<Color32>(Allocator.Persistent);

        // Must run after Init computes voxelSizeXY, which sizes these arrays.
        voxelDensities = new NativeArray<float>(voxelSizeXY * voxelSize.x, Allocator.Persistent);
        voxelMaterials = new NativeArray<byte>(voxelSizeXY * voxelSize.x, Allocator.Persistent);
        points = new NativeArray<float3>(voxelSizeXY * voxelSize.x, Allocator.Persistent);
    }

    void Awake()
    {
        // Marks the mesh as needing a build; Update still waits for the noise job first.
        isDirty = true;
    }

    void Start()
    {
        Init();
        FillChunkData();
    }

    void Init()
    {
        gameObject.name =
            "MCArea[" + worldPosition.x + ", " + worldPosition.y + ", " + worldPosition.z + "]";

        meshRenderer = GetComponent<MeshRenderer>();
        meshFilter = GetComponent<MeshFilter>();
        meshCollider = GetComponent<MeshCollider>();
        mesh = new Mesh();

        materialSize = meshRenderer.materials.Length;
        subtris = new List<int>[materialSize];

        for (int i = 0; i < subtris.Length; i++)
        {
            subtris[i] = new List<int>();
        }

        // Computed before InitNativeContainers, whose allocations depend on it.
        voxelSizeXY = voxelSize.x * voxelSize.y;

        blockMaterial = new byte[voxelSizeXY * voxelSize.z];

        InitNativeContainers();
    }

    void FillChunkData()
    {
        // Area origin from the truncated transform position, passed to the noise generator.
        int3 areaPos = new int3((int)transform.position.x, (int)transform.position.y, (int)transform.position.z);

        noiseGenHandle = NoiseGenerator.GenerateMap3D(voxelSize, areaPos, noiseScale, noiseAmplitude,
            voxelDensities, voxelMaterials, points);

        // Keeps Update from meshing until the returned handle completes.
        noiseJobStarted = true;
    }

    void Update()
    {
        // Destroy, rebuild and reinit are handled only while no job is in flight, in that order of
        // priority, because a running job still references the native arrays.
        if (!meshJobStarted && !noiseJobStarted)
        {
            if (forDestroy)
            {
                Destroy(gameObject);
            }
            else if (isDirty)
            {
                if (Utils.useJobs)
                {
                    DrawCubesJob();
                }
                else
                {
                    DrawCubes();
                }

                isDirty = false;
            }
            else if (reInit)
            {
                FillChunkData();
                reInit = false;
                isDirty = true;
            }
        }
        else if (noiseJobStarted && noiseGenHandle.IsCompleted)
        {
            // The handle must be completed before main-thread code touches the densities; the area
            // is then marked dirty so the next frame builds a mesh.
            noiseGenHandle.Complete();

            isDirty = true;
            noiseJobStarted = false;
        }
    }

    void DrawCubesJob()
    {
        // the shown mesh is destroyed when the new one replaces it, in LateUpdate
        if (mesh != meshFilter.sharedMesh) Destroy(mesh);
        mesh = new Mesh();

        terraGenJob = new TerrainGenerationJob
        {
            voxelSize = voxelSize,
            isoLevel = isoLevel,
            voxelDensities = voxelDensities,
            voxelMaterials = voxelMaterials,
            points = points,

            vertices = jVertices,
            triangles = jTriangles,
            normals = jNormals,
            colors = jColors,
            uvs = jUVs
        };

        // Chained after the noise handle so meshing never starts before the densities are written.
        terraGenJobHandle = terraGenJob.Schedule(noiseGenHandle);
        meshJobStarted = true;
    }

    void LateUpdate()
    {
        if (meshJobStarted && terraGenJobHandle.IsCompleted)
        {
            terraGenJobHandle.Complete();

            // Vertices are set before triangles because Unity rejects triangle indices beyond the
            // current vertex count.
            mesh.SetVertices(jVertices.AsArray());
            mesh.uv = jUVs.ToArray();
            mesh.triangles = jTriangles.ToArray();
            mesh.SetNormals(jNormals.AsArray());
            mesh.SetColors(jColors.AsArray());

            // The UV buffer is reused: after uv is set from the job's values, it is overwritten
            // with each vertex's x and y for the second UV channel.
            for (int i = 0; i < jUVs.Length; i++)
            {
                jUVs[i] = new Vector2(jVertices[i].x, jVertices[i].y);
            }

            mesh.uv2 = jUVs.ToArray();

            // The old mesh is destroyed before the new one is assigned to both the renderer and
            // the collider.
            Destroy(meshFilter.sharedMesh);
            meshFilter.sharedMesh = mesh;
            meshCollider.sharedMesh = mesh;

            jVertices.Clear();
            jTriangles.Clear();
            jUVs.Clear();
            jNormals.Clear();
            jColors.Clear();

            meshJobStarted = false;
        }
    }

    void OnDestroy()
    {
        // Jobs may still hold the native containers, so both handles are completed before
        // disposal.
        noiseGenHandle.Complete();
        terraGenJobHandle.Complete();

        jVertices.Dispose();
        jTriangles.Dispose();
        jUVs.Dispose();
        jNormals.Dispose();
        jColors.Dispose();

        voxelDensities.Dispose();
        voxelMaterials.Dispose();
        points.Dispose();

        Destroy(mesh);
    }

    /// <summary>
    /// Returns the new density. Relative edits are clamped to [0, 1]: 0.9 + 0.2 gives 1 and 0.1 -
    /// 0.3 gives 0. Absolute edits store the value unclamped. Either way isModified is set.
    /// </summary>
    public float ModifyBlock(int3 localBlock, float modifier, bool isAbsolute = false)
    {
        int index = Utils.XYZtoIndex(localBlock.x, localBlock.y, localBlock.z,
            voxelSize.x, voxelSize.y);

        if (isAbsolute)
        {
            voxelDensities[index] = modifier;
        }
        else
        {
            voxelDensities[index] = math.clamp(voxelDensities[index] + modifier, 0f, 1f);
        }

        isModified = true;

        return voxelDensities[index];
    }

    public float GetBlockDensity(int3 localBlock)
    {
        int index = Utils.XYZtoIndex(localBlock.x, localBlock.y, localBlock.z,
            voxelSize.x, voxelSize.y);
        return voxelDensities[index];
    }

    public void DrawCubes()
    {
        Destroy(mesh);
        mesh = new Mesh();

        mesh.subMeshCount = materialSize;

        float[] cornerDensities = new float[8];
        Vector3[] cornerNormals = new Vector3[8];

        Vector3 InterpolateVerts(Vector3 p1, Vector3 p2, float value0, float value1)
        {
            // Fraction of the way from p1 to p2 at which the density reaches isoLevel; with
            // isoLevel 0.5, densities 0.2 and 0.8 give 0.5, the midpoint.
            float alpha = (isoLevel - value0) / (value1 - value0);

            return Vector3.Lerp(p1, p2, alpha);
        }

        // Estimates a gradient over the 3x3x3 neighbourhood: each offset is weighted by isoLevel
        // minus its density, so the sum points toward lower density. The corner position is
        // truncated and used as grid coordinates, and neighbours whose flattened index falls
        // outside the array are skipped.
        Vector3 GetCornerNormal(Vector3 corner)
        {
            Vector3 v = Vector3.zero;
            for (int z = -1; z <= 1; z++)
            {
                for (int y = -1; y <= 1; y++)
                {
                    for (int x = -1; x <= 1; x++)
                    {
                        int index = Utils.XYZtoIndex(
                            (int)corner.x + x,
                            (int)corner.y + y,
                            (int)corner.z + z,
                            voxelSize.x,
                            voxelSize.y);

                        if (index >= 0 && index < voxelDensities.Length)
                        {
                            v += new Vector3(x, y, z) * -(voxelDensities[index] - isoLevel);
                        }
                    }
                }
            }
            return v;
        }

        Vector3 newVert;

        int[] cornerIndices;

        // Creates a vertex on the edge between two of the current cell's corners, with a UV
        // projected from x and z and an interpolated normal, and returns its index in vertices.
        int GenerateVertex(int ci1, int ci2)
        {
            newVert = InterpolateVerts(points[cornerIndices[ci1]], points[cornerIndices[ci2]], cornerDensities[ci1],
                cornerDensities[ci2]);

            vertices.Add(newVert);
            uvs.Add(new Vector2(newVert.x, newVert.z));

            normals.Add(InterpolateVerts(cornerNormals[ci1], cornerNormals[ci2], cornerDensities[ci1],
                cornerDensities[ci2]).normalized);

            return vertices.Count - 1;
        }

        // Cells start at 1 and stop before size minus 2, so every corner and its one-sample
        // neighbourhood for normals stay inside the grid.
        for (int z = 1; z < voxelSize.z - 2; z++)
        {
            for (int y = 1; y < voxelSize.y - 2; y++)
            {
                for (int x = 1; x < voxelSize.x - 2; x++)
                {
                    // Flattened with x fastest: for size 19, cell (1, 1, 1) is 361 + 19 + 1 = 381.
                    // Corners 0 to 3 go round the cell's lower z face (x, x+1, then y+1), and
                    // corners 4 to 7 repeat them one slice up.
                    int index0 = z * voxelSizeXY + y * voxelSize.x + x;

                    cornerIndices = new int[]
                    {
                        index0,
                        index0 + 1,
                        index0 + 1 + voxelSize.x,
                        index0 + voxelSize.x,
                        index0 + voxelSizeXY,
                        index0 + 1 + voxelSizeXY,
                        index0 + 1 + voxelSize.x + voxelSizeXY,
                        index0 + voxelSize.x + voxelSizeXY,
                    };

                    int cubeIndex = 0;

                    for (int i = 0; i < 8; i++)
                    {
                        cornerDensities[i] = voxelDensities[cornerIndices[i]];

                        if (cornerDensities[i] < isoLevel)
                        {
                            // Bit i marks corner i below isoLevel; if only corners 0 and 2 are
                            // below, the cube index is 5.
                            cubeIndex |= (int)Mathf.Pow(2, i);
                        }
                    }

                    // At the start of a row there is no left neighbour, so the x cache is reset;
                    // the lookups below generate a vertex whenever a cache field is -1.
                    if (x == 1)
                    {
                        lastXCache = new(-1);

                        // At the first cell of a z slice, the y queue still holds the previous
                        // slice's last row, which no cell here matches.
                        if (y == 1 && index0 != 1)
                        {
                            yCache.Clear();
                        }
                    }

                    int edgeFlags = MCLookupTables.EdgeTable[cubeIndex];
                    if (edgeFlags == 0)
                    {
                        // Even a cell without surface pops a matching head, so the queues stay
                        // aligned with the scan order.
                        if (yCache.Count > 0 && index0 == yCache[0].index + voxelSize.x)
                        {
                            yCache.RemoveAt(0);
                        }

                        if (zCache.Count > 0 && index0 == zCache[0].index + voxelSizeXY)
                        {
                            zCache.RemoveAt(0);
                        }

                        continue;
                    }

                    // sideCache holds edges 1, 5, 9 and 10 on the x+1 face for the next cell in x;
                    // bottomCache holds edges 2, 6, 10 and 11 on the y+1 face for the cell one row
                    // up; topCache holds edges 4, 5, 6 and 7 on the z+1 face for the cell one
                    // slice up.
                    VertexCache sideCache = new(index0);
                    VertexCache bottomCache = new(index0);
                    VertexCache topCache = new(index0);

                    VertexCache yCache_;
                    VertexCache zCache_;

                    // The head matches only when it belongs to the cell directly below in y.
                    if (yCache.Count > 0 && index0 == voxelSize.x + yCache[0].index)
                    {
                        yCache_ = yCache[0];
                        yCache.RemoveAt(0);
                    }
                    else
                    {
                        yCache_ = new(-1);
                    }

                    if (zCache.Count > 0 && index0 == voxelSizeXY + zCache[0].index)
                    {
                        zCache_ = zCache[0];
                        zCache.RemoveAt(0);
                    }
                    else
                    {
                        zCache_ = new(-1);
                    }

                    for (int i = 0; i < 8; i++)
                    {
                        cornerNormals[i] = GetCornerNormal(points[cornerIndices[i]]);
                    }

                    // Each crossed edge reuses a vertex already made by a neighbour sharing that
                    // edge, or else creates one: edge 0 here is edge 2 of the cell below in y or
                    // edge 4 of the cell behind in z, and edge 3 is edge 1 of the previous x cell.
                    if ((edgeFlags & 1) != 0)
                    {
                        vlist[0] = yCache_.A != -1 ? yCache_.A : zCache_.A != -1 ? zCache_.A : GenerateVertex(0, 1);
                    }

                    if ((edgeFlags & 2) != 0)
                    {
                        vlist[1] = zCache_.B != -1 ? zCache_.B : GenerateVertex(1, 2);
                        sideCache.A = vlist[1];
                    }

                    if ((edgeFlags & 4) != 0)
                    {
                        vlist[2] = zCache_.C != -1 ? zCache_.C : GenerateVertex(3, 2);
                        bottomCache.A = vlist[2];
                    }

                    if ((edgeFlags & 8) != 0)
                    {
                        vlist[3] = lastXCache.A != -1 ? lastXCache.A : zCache_.D != -1 ? zCache_.D : GenerateVertex(0, 3);
                    }

                    if ((edgeFlags & 16) != 0)
                    {
                        vlist[4] = yCache_.B != -1 ? yCache_.B : GenerateVertex(4, 5);
                        topCache.A = vlist[4];
                    }

                    if ((edgeFlags & 32) != 0)
                    {
                        // Edges 5, 6 and 10 lie on no earlier cell's faces, so they are always
                        // generated.
                        vlist[5] = GenerateVertex(5, 6);
                        sideCache.B = vlist[5];
                        topCache.B = vlist[5];
                    }

                    if ((edgeFlags & 64) != 0)
                    {
                        vlist[6] = GenerateVertex(7, 6);
                        bottomCache.B = vlist[6];
                        topCache.C = vlist[6];
                    }

                    if ((edgeFlags & 128) != 0)
                    {
                        vlist[7] = lastXCache.B != -1 ? lastXCache.B : GenerateVertex(4, 7);
                        topCache.D = vlist[7];
                    }

                    if ((edgeFlags & 256) != 0)
                    {
                        vlist[8] = lastXCache.C != -1 ? lastXCache.C : yCache_.D != -1 ? yCache_.D : GenerateVertex(0, 4);
                    }

                    if ((edgeFlags & 512) != 0)
                    {
                        vlist[9] = yCache_.C != -1 ? yCache_.C : GenerateVertex(1, 5);
                        sideCache.C = vlist[9];
                    }

                    if ((edgeFlags & 1024) != 0)
                    {
                        vlist[10] = GenerateVertex(2, 6);
                        sideCache.D = vlist[10];
                        bottomCache.C = vlist[10];
                    }

                    if ((edgeFlags & 2048) != 0)
                    {
                        vlist[11] =
                            lastXCache.D != -1 ? lastXCache.D : GenerateVertex(3, 7);
                        bottomCache.D = vlist[11];
                    }

                    lastXCache = sideCache;
                    yCache.Add(bottomCache);
                    zCache.Add(topCache);

                    // Each cube index owns 15 table entries holding up to five triangles as
                    // triples of edge numbers, ended by -1; vlist maps those edge numbers to
                    // vertex indices.
                    int j = 15 * cubeIndex;
                    for (int i = 0; MCLookupTables.TriangleTable[j + i] != -1 && i < 15; i += 3)
                    {
                        int i1 = MCLookupTables.TriangleTable[j + i];
                        int i2 = MCLookupTables.TriangleTable[j + i + 1];
                        int i3 = MCLookupTables.TriangleTable[j + i + 2];

                        triangles.Add(vlist[i1]);
                        triangles.Add(vlist[i2]);
                        triangles.Add(vlist[i3]);
                    }
                }
            }
        }

        mesh.vertices = vertices.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.uv = uvs.ToArray();

        // Normals come from Unity's recalculation from the triangles.
        mesh.RecalculateNormals();

        meshFilter.sharedMesh = mesh;
        gameObject.GetComponent<MeshCollider>().sharedMesh = mesh;

        // The lists are shared between calls and cleared so the next build starts empty.
        vertices.Clear();
        uvs.Clear();
        normals.Clear();
        triangles.Clear();

        yCache.Clear();
        zCache.Clear();
    }
}

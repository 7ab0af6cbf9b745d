/*
 * Fills per-voxel terrain data with Burst-compiled jobs that run one index at a time.
 * GenerateMap3D schedules a parallel job that writes a clamped density, a material byte and a
 * local grid coordinate for each voxel. It returns the job handle without waiting for the job.
 * GenerateVoxelHeightmap instead writes a fill fraction built from summed 2D noise layers, and it
 * completes its job before returning. Both decode the flat index with Utils.IndexToXYZ using
 * size.x and size.y. The arrays must therefore be laid out with x fastest, then y, then z, and
 * map.Length sets how many indices run.
 */
using UnityEngine;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Burst;
using System.Runtime.CompilerServices;

public class NoiseGenerator : MonoBehaviour
{
	[BurstCompile]
	//Job that generates density values
	private struct GenerateMap3DJob : IJobParallelFor
	{
		/// <summary>
		/// One density per voxel, clamped to the range 0 to 1 by GetMap3DValue.
		/// </summary>
		public NativeArray<float> map;

		/// <summary>
		/// Receives 0, 1 or 2 for each voxel, chosen by the material rules in GetMap3DValue.
		/// </summary>
		public NativeArray<byte> materials;

		/// <summary>
		/// Holds the local grid coordinate of each index, not offset by worldPos.
		/// </summary>
		public NativeArray<float3> points;

		[ReadOnly]
		public float scale;

		[ReadOnly]
		public float amplitude;

		[ReadOnly]
		public int3 size;

		[ReadOnly]
		public int3 worldPos;

		public Unity.Mathematics.Random prng;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float GetMap3DValue(int index, int3 size, int3 worldPos, float scale, float amplitude, NativeArray<byte> materials)
		{
			// The local coordinate is shifted by worldPos below, so adjacent areas sample
			// continuous noise.
			int3 xyz = Utils.IndexToXYZ(index, size.x, size.y);

			int x = xyz.x + worldPos.x;
			int y = xyz.y + worldPos.y;
			int z = xyz.z + worldPos.z;

			// snoise gives roughly -1 to 1, so (snoise + 1) * amplitude spans about 0 to 2 *
			// amplitude; with amplitude 0.5 that is 0 to 1, and after the +0.5 the frequency is
			// about 0.5 to 1.5.
			float frequency = (noise.snoise(new float2(x * scale * 0.002f, z * scale * 0.002f)) + 1) * amplitude;
			frequency += 0.5f;
			float noise1 = (noise.snoise(new float3(x * scale * frequency * 0.1f, y * scale * frequency * 0.1f, z * scale * frequency * 0.1f)) + 1) * amplitude;

			// frequency is overwritten here, and the material rules below read this second value.
			frequency = (noise.snoise(new float2(x * scale * 0.005f, z * scale * 0.005f)) + 1) * amplitude;
			frequency += 0.5f;
			float noise2 = (noise.snoise(new float3(x * scale * frequency * 0.25f, y * scale * frequency * 0.25f, z * scale * frequency * 0.25f)) + 1) * amplitude;

			// After the 0.25 scale, noise3 stays near 0 to 0.5 * amplitude, for example 0 to 0.25
			// when amplitude is 0.5.
			float noise3 = (noise.snoise(new float2(x * scale * 0.0025f, z * scale * 0.0025f)) + 1) * amplitude;
			noise3 *= 0.25f;

			float density = noise1 * 1 - noise3 + noise2 * noise3;

			//mountains
			float mountainNoise = noise.snoise(new float2(x * scale * 0.001f, z * scale * 0.001f)) * amplitude * 80;
			// noise2 is reused for a negatively weighted ridge term; its earlier value has already
			// gone into density.
			noise2 = noise.snoise(new float2(x * scale * 0.01f, z * scale * 0.01f)) * amplitude * -30;
			float detailNoise = noise.snoise(new float2(x * scale * 0.05f, z * scale * 0.05f)) * amplitude * 5;
			// additive shifts the height, so y + additive acts as the height relative to the
			// terrain surface.
			float additive = mountainNoise + noise2 + detailNoise;

			// pattern ends in the range 0 to 0.8: negative noise becomes 0, then the result is
			// scaled.
			float pattern = noise.snoise(new float2(x * scale * 0.0025f, z * scale * 0.0025f));
			pattern = math.max(0, pattern);
			pattern *= 0.8f;

			// Adding 2 and halving keeps noise4 at roughly 0.5 to 1.5, so it always stays
			// positive.
			float noise4 = (noise.snoise(new float2(x * scale * 0.007f, z * scale * 0.007f)) + 2) * 0.5f;

			float densitySdf = 0;

			// Density falls off with height. Example: density 0.6, y + additive = 2 and noise4 = 1
			// give 0.6 - 0.2 = 0.4. Below the surface, pattern weakens the slope, but max keeps
			// the factor at 0.04 or more.
			if (y + additive > 0)
				densitySdf = math.clamp((density - (y + additive) * 0.1f * noise4), 0, 1);
			else
				densitySdf = math.clamp((density - (y + additive) * 0.07f * math.max(0.04f, noise4 - pattern)), 0, 1);


			//select material
			//rock
			if (frequency > 1 && noise3 > 0.1f)
				materials[index] = 2;
			else if (frequency > 0.9f && noise3 > 0.1f)
				materials[index] = 1;
			else if (pattern > 0.5f)
			{
				// The first matching branch of this chain decides the material, so reordering the
				// branches changes the result.
				if (y + additive < -20)
					materials[index] = 2;
				else
					materials[index] = 1;
			}
			else if (densitySdf > 0.7f)
			{
				if (y + additive < -10 || y + additive > 10)
					materials[index] = 2;
				else
					materials[index] = 1;
			}
			//sand
			else if (y > 28 + detailNoise)
				materials[index] = 2;
			else if (y > 26 - detailNoise)
				materials[index] = 1;
			//water
			else
				materials[index] = 0;

			// The material was already written by index, so only the density goes back to Execute.
			return densitySdf;
		}

		/// <summary>
		/// Each call writes only its own index, which is what IJobParallelFor needs.
		/// </summary>
		public void Execute(int index)
		{
			map[index] = GetMap3DValue(index, size, worldPos, scale, amplitude, materials);
			points[index] = Utils.IndexToXYZ(index, size.x, size.y);
		}
	}

    [BurstCompile]
    //Job that generates density values
    private struct GenerateVoxelHeightmapJob : IJobParallelFor
    {
        public NativeArray<float> map;

        [ReadOnly]
        public float scale;

        [ReadOnly]
        public float amplitude;

        [ReadOnly]
        public int3 size;

        [ReadOnly]
        public int3 worldPos;

        public void Execute(int index)
        {
            // The result is a fill fraction rather than a density field.
            map[index] = GetHeightMapValue(index, size, worldPos, scale, amplitude);
        }
    }

    /// <summary>
    /// Method that generates noise in 3D space and returns densitymap
    /// </summary>
    /// <returns>Job Handle that represents the scheduled jobs</returns>
    /// <param name="size">size of the area to be populated</param>
    /// <param name="worldPos">world position of the area</param>
    /// <param name="scale">scale of the noise</param>
    /// <param name="amplitude">amplitude of the noise</param>
    /// <param name="map">unfilled map, where it will be populated with noise values</param>
    /// <param name="materials">unfilled material map, where it will be populated</param>
    /// <param name="points">unfilled vertices, where it will be populated with world space vertex positions</param>
    public static JobHandle GenerateMap3D(int3 size, int3 worldPos, float scale, float amplitude, NativeArray<float> map, NativeArray<byte> materials, NativeArray<float3> points)
	{
		GenerateMap3DJob map3DJob = new GenerateMap3DJob
		{
			map = map,
			materials = materials,
			points = points,
			scale = scale,
			amplitude = amplitude,
			size = size,
			worldPos = worldPos,
			prng = new Unity.Mathematics.Random(15)
		};

		// Batch size 1. Callers must call Complete on the returned handle before they read or
		// dispose map, materials or points.
		return map3DJob.Schedule(map.Length, 1);
	}

    public static void GenerateVoxelHeightmap(int3 size, int3 worldPos, float scale, float amplitude, NativeArray<float> map)
    {
        GenerateVoxelHeightmapJob heightmapJob = new GenerateVoxelHeightmapJob
        {
            map = map,
            scale = scale,
            amplitude = amplitude,
            size = size,
            worldPos = worldPos,
        };

        JobHandle jobHandle = heightmapJob.Schedule(map.Length, 1);
        // The call blocks until every index is written, so map can be read as soon as it returns.
        jobHandle.Complete();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float GetHeightMapValue(int index, int3 size, int3 worldPos, float scale, float amplitude)
    {
        int3 xyz = Utils.IndexToXYZ(index, size.x, size.y);

        int y = xyz.y + worldPos.y;

        // Five 2D layers, with weights 8, -3, 0.5, 0.15 and 0.07 times amplitude at rising
        // frequency, are summed into the height at column x,z.
        float noise1 = noise.snoise(new float2((xyz.x + worldPos.x) * scale * 0.001f, (xyz.z + worldPos.z) * scale * 0.001f)) * amplitude * 8;
        float noise2 = noise.snoise(new float2((xyz.x + worldPos.x) * scale * 0.01f, (xyz.z + worldPos.z) * scale * 0.01f)) * amplitude * -3;
        float noise3 = noise.snoise(new float2((xyz.x + worldPos.x) * scale * 0.07f, (xyz.z + worldPos.z) * scale * 0.07f)) * amplitude * .5f;
        float noise4 = noise.snoise(new float2((xyz.x + worldPos.x) * scale * 0.1f, (xyz.z + worldPos.z) * scale * 0.1f)) * amplitude * .15f;
        float noise5 = noise.snoise(new float2((xyz.x + worldPos.x) * scale * 0.3f, (xyz.z + worldPos.z) * scale * 0.3f)) * amplitude * .07f;

        float heightVal = noise1 + noise2 + noise3 + noise4 + noise5;
        int upperBound = (int)math.floor(heightVal);

        float fillPercent = 0;

        // Example: heightVal 3.4 gives upperBound 3. A voxel at world y 3 gets 0.4, below it gets
        // 1, and above it gets 0.
        if (y == upperBound)
            fillPercent = heightVal - upperBound;
        else if (y < upperBound)
            fillPercent = 1;

        return fillPercent;
    }
}

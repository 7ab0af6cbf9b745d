/*
 * xUnit tests that drive the example Game with text commands through Play and then inspect the
 * stub scene: areas found by object name, their meshes through MeshFilter, and voxel densities
 * through the world. Test parallelization is switched off because the stub keeps the scene, the
 * destroy queue and the input state in static lists that every Game shares. Each JobTests instance
 * plays the same warm-up in its constructor, so every test starts from the same frame and player
 * position. Meshes and Triangles flatten all active area meshes into one vertex sequence, so two
 * meshings can be compared. HeightmapTest calls the noise fill directly, with no scene.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The jobs of ../shared/JOBS.md, played through the example's scene and commands.
public class JobTests
{
	// the world started, the player standing 2.4 above the ground and looking down at it
	readonly Game game = new Game();

	/// <summary>
	/// Four frames let the world start, then the player is moved to (8, 10, 8) and five more frames
	/// pass before any test runs.
	/// </summary>
	public JobTests()
	{
		Play("frames 4\nat 8 10 8\nframes 5");
	}

	/// <summary>
	/// Everything Game.Run writes for these commands comes back as one string, which tests search
	/// for the lines printed by "show".
	/// </summary>
	string Play(string commands)
	{
		StringWriter output = new StringWriter();
		game.Run(new StringReader(commands), output);
		return output.ToString();
	}

	/// <summary>
	/// The lookup uses the object's name; in the stub, Find only sees active objects, so an area
	/// that is not loaded makes this throw instead of returning null.
	/// </summary>
	internal static MCArea Area(int x, int y, int z)
	{
		return GameObject.Find($"MCArea[{x}, {y}, {z}]").GetComponent<MCArea>();
	}

	/// <summary>
	/// Only active areas are collected; two areas with the same name would make ToDictionary throw.
	/// </summary>
	static Dictionary<string, Mesh> Meshes()
	{
		return Object.FindObjectsOfType<MCArea>(false).ToDictionary(a => a.gameObject.name, a => a.GetComponent<MeshFilter>().sharedMesh);
	}

	/// <summary>
	/// Ordering by name fixes the area order, and each triangle index is replaced by its vertex
	/// position, so two meshes match even if their vertex arrays are laid out differently, as long
	/// as their triangles come in the same order.
	/// </summary>
	static Vector3[] Triangles(Dictionary<string, Mesh> meshes)
	{
		return meshes.OrderBy(m => m.Key).SelectMany(m => m.Value.triangles.Select(i => m.Value.vertices[i])).ToArray();
	}

	float Density(int3 voxel) => game.world.GetBlockDensity(voxel);

	/// <summary>
	/// The bits of i pick the cell's eight corners: i = 6 gives x 0, y (6 &gt;&gt; 1) &amp; 1 = 1,
	/// z 6 &gt;&gt; 2 = 1, so the corner (0, 1, 1).
	/// </summary>
	float BlockSum(int3 origin)
	{
		return Enumerable.Range(0, 8).Sum(i => Density(origin + new int3(i & 1, (i >> 1) & 1, i >> 2)));
	}

	/// <summary>
	/// Flooring before the cast matters for negative positions: a hit at x -0.5 gives -1, while the
	/// cast alone would give 0.
	/// </summary>
	int3 Aim() => (int3)math.floor(game.hitPoint.transform.position);

	[Fact]
	public void TheWorldStartsAndThenSwitchesGravityOn()
	{
		// Gravity stays at 0 through three frames; after the fourth, all 27 areas must have a mesh
		// that is also their collider's, and gravity must be 1.
		Game fresh = new Game();
		fresh.Run(new StringReader("frames 3"), TextWriter.Null);
		Assert.Equal(0, fresh.controller.m_GravityMultiplier);

		fresh.Run(new StringReader("frames 1"), TextWriter.Null);
		MCArea[] areas = Object.FindObjectsOfType<MCArea>(false);
		Assert.Equal(27, areas.Length);
		Assert.All(areas, a => Assert.Same(a.GetComponent<MeshFilter>().sharedMesh, a.GetComponent<MeshCollider>().sharedMesh));
		Assert.All(areas, a => Assert.NotNull(a.GetComponent<MeshFilter>().sharedMesh));
		Assert.Contains(areas, a => a.GetComponent<MeshFilter>().sharedMesh.triangles.Length > 0);
		Assert.Equal(1, fresh.controller.m_GravityMultiplier);

		// a start in area (0, 0, 0)
		Game atZero = new Game();
		// A start at (8, 8, 8) must also reach all 27 areas and switch gravity on within four
		// frames.
		atZero.Run(new StringReader("at 8 8 8\nframes 4"), TextWriter.Null);
		Assert.Equal(27, Object.FindObjectsOfType<MCArea>(false).Length);
		Assert.Equal(1, atZero.controller.m_GravityMultiplier);
	}

	[Fact]
	public void BothMeshersGiveTheSameTriangles()
	{
		Dictionary<string, Mesh> byJob = Meshes();
		Assert.All(byJob.Values, m => Assert.Equal(m.vertices.Length, m.colors32.Length));
		// a blend of two materials' colours: red, green or blue
		Assert.All(byJob.Values.SelectMany(m => m.colors32), c => Assert.InRange(c.r + c.g + c.b - c.a, 254, 255));

		// With useJobs off, the areas are meshed again within three frames by the other mesher,
		// which sets no colours but must give the same triangle positions.
		Play("set useJobs false\nframes 3");
		Dictionary<string, Mesh> onMainThread = Meshes();
		Assert.All(onMainThread.Values, m => Assert.Null(m.colors32));
		Assert.Equal(Triangles(byJob), Triangles(onMainThread));
		// each replaced mesh is destroyed
		Assert.All(byJob.Values, m => Assert.True(m == null));
	}

	[Fact]
	public void AreasStreamAndADugAreaComesBack()
	{
		// The aimed cell is fixed before digging, so the same eight voxels are summed afterwards.
		int3 aim = Aim();
		float before = BlockSum(aim);
		Play("hold mouse1\nframes 10\nrelease mouse1\nframes 2");
		float dug = BlockSum(aim);
		Assert.True(dug < before);

		// The mesh of area (1, 0, 0) is held on to, to check that it is destroyed when its area
		// leaves.
		Mesh dropped = Area(1, 0, 0).GetComponent<MeshFilter>().sharedMesh;
		// With areas 16 voxels wide, x -8 lies in area -1, so the loaded areas run from -2 to 0
		// and area 1 drops out.
		Play("at -8 10 8\nframes 3");
		Assert.Null(GameObject.Find("MCArea[1, 0, 0]"));
		// This uses the stub's Object ==, under which a destroyed object equals null while the
		// reference still exists, so Assert.Null would fail here.
		Assert.True(dropped == null);
		Assert.NotNull(GameObject.Find("MCArea[-2, 0, 0]"));
		Assert.Contains("areas active 27 kept 0 ", Play("show"));

		// At x -24 the loaded areas run from -3 to -1; "kept" becomes 1 only now, when the dug
		// area (0, 0, 0) leaves, not when area 1 left.
		Play("at -24 10 8\nframes 3");
		Assert.Null(GameObject.Find("MCArea[0, 0, 0]"));
		Assert.Contains("areas active 27 kept 1 ", Play("show"));

		// Back at x 8 area (0, 0, 0) returns, "kept" drops to 0, and the aimed cell must hold
		// exactly the dug densities.
		Play("at 8 10 8\nframes 3");
		Assert.Contains("areas active 27 kept 0 ", Play("show"));
		Assert.Equal(dug, BlockSum(aim));
	}

	[Fact]
	public void DiggingAndBuildingChangeTheDensitiesAndTheMesh()
	{
		int3 aim = Aim();
		float before = BlockSum(aim);
		Vector3[] mesh = Triangles(Meshes());
		// Holding mouse1 for ten frames digs, and the dig marker must be showing while the button
		// is held.
		Play("hold mouse1\nframes 10");
		Assert.True(game.digBlock.activeSelf);
		Play("release mouse1\nframes 2");
		Assert.True(BlockSum(aim) < before);
		Assert.NotEqual(mesh, Triangles(Meshes()));

		aim = Aim();
		before = BlockSum(aim);
		// Holding mouse0 builds, so the sum for the newly aimed cell must rise.
		Play("hold mouse0\nframes 10\nrelease mouse0\nframes 2");
		Assert.True(BlockSum(aim) > before);

		// LeftShift: the voxel nearest the aim, and no other
		int3 nearest = (int3)math.round(game.hitPoint.transform.position);
		// The index i maps to offsets (i % 3 - 1, i / 3 % 3 - 1, i / 9 - 1): i = 0 gives (-1, -1,
		// -1), i = 13 gives (0, 0, 0) and i = 26 gives (1, 1, 1).
		Dictionary<int, float> around = Enumerable.Range(0, 27).ToDictionary(i => i, i => Density(nearest + new int3(i % 3 - 1, i / 3 % 3 - 1, i / 9 - 1)));
		Play("hold leftshift\nhold mouse1\nframes 10\nrelease mouse1\nrelease leftshift\nframes 2");
		// Of the 27 voxels, exactly the centre one, index 13, must have a lower density than
		// before.
		Assert.All(around, v => Assert.Equal(v.Key == 13, Density(nearest + new int3(v.Key % 3 - 1, v.Key / 3 % 3 - 1, v.Key / 9 - 1)) < v.Value));

		// at an area's edge: the block's voxels at x 16 and 17 are also the left neighbour's
		Play("at 16 10 8\nframes 3");
		aim = Aim();
		Assert.Equal(new int3(16, 6, 8), aim);
		// GetBlockDensity on an area takes local coordinates, so area 0's x 16 and area 1's x 0
		// name the same world voxel, and both copies must end with the same lowered value.
		float shared = Area(0, 0, 0).GetBlockDensity(new int3(16, 6, 8));
		Play("hold mouse1\nframes 10\nrelease mouse1\nframes 2");
		Assert.True(Area(0, 0, 0).GetBlockDensity(new int3(16, 6, 8)) < shared);
		Assert.Equal(Area(1, 0, 0).GetBlockDensity(new int3(0, 6, 8)), Area(0, 0, 0).GetBlockDensity(new int3(16, 6, 8)));

		// aiming at nothing
		Play("at 8 10 8\nlook 0 1 0\nframes 3");
		// Looking straight up leaves no hit point, so holding mouse1 must leave every triangle as
		// it was.
		mesh = Triangles(Meshes());
		Play("hold mouse1\nframes 10\nrelease mouse1\nframes 2");
		Assert.False(game.hitPoint.activeSelf);
		Assert.Equal(mesh, Triangles(Meshes()));
	}

	[Fact]
	public void TorchesArePlacedSwitchedAndHidden()
	{
		// Each press is held for one frame and released for one, so all 25 presses count as
		// separate key-downs; the count shown afterwards is 24 placed.
		Play(string.Concat(Enumerable.Repeat("hold t\nframes 1\nrelease t\nframes 1\n", 25)));
		Assert.Contains("torches placed 24 shown 24 hand torch on", Play("show"));

		Play("hold f\nframes 1\nrelease f\nframes 1");
		Assert.Contains("torches placed 24 shown 24 hand torch off", Play("show"));

		// Rising to y 26 hides every torch, while all 24 still count as placed.
		Play("at 8 26 8\nframes 1");
		Assert.Contains("torches placed 24 shown 0 ", Play("show"));
	}

	[Fact]
	public void TheFocusDistanceIsTheDistanceToTheGround()
	{
		Assert.True(game.hitPoint.activeSelf);
		// The player's eye is at y 10, looking straight down, so the focus distance is the drop to
		// the hit point: a hit at y 7.6 gives 2.4; the check is to four decimal places.
		Assert.Equal(10 - game.hitPoint.transform.position.y, game.depthOfField.focusDistance.value, 4);
	}

	[Fact]
	public void ANewIsoLevelRemeshesTheAreasAndMakesThePlayerJump()
	{
		Dictionary<string, Mesh> meshes = Meshes();
		Vector3[] before = Triangles(meshes);
		Assert.False(game.controller.m_Jump);
		// A new iso level must replace every area's mesh, destroy the old ones, give each area 0.3
		// and set the controller's jump flag.
		Play("set isoLevel 0.3\nframes 3");
		Assert.NotEqual(before, Triangles(Meshes()));
		Assert.All(meshes.Values, m => Assert.True(m == null));
		Assert.All(Object.FindObjectsOfType<MCArea>(false), a => Assert.Equal(0.3f, a.isoLevel));
		Assert.True(game.controller.m_Jump);
	}
}

// The heightmap fill is a public call: no scene needed
public class HeightmapTest
{
	[Fact]
	public void TheHeightmapIsFullBelowTheHeightFieldAndEmptyAbove()
	{
		// 8 by 40 by 8 gives 2560 voxels, filled in one call.
		int3 size = new int3(8, 40, 8);
		NativeArray<float> map = new NativeArray<float>(size.x * size.y * size.z, Allocator.Temp);
		NoiseGenerator.GenerateVoxelHeightmap(size, new int3(0, -20, 0), 1, 1, map);
		int fractions = 0;

		for (int z = 0; z < size.z; z++)
			for (int x = 0; x < size.x; x++)
			{
				// One column, read from y 0 upward.
				float[] column = Enumerable.Range(0, size.y).Select(y => map[Utils.XYZtoIndex(x, y, z, size.x, size.y)]).ToArray();
				int top = column.Count(v => v == 1);
				// top counts the full voxels; the range 1 to 38 keeps at least one full voxel at
				// the bottom, and keeps column[top] and the voxel above it inside the 40.
				Assert.InRange(top, 1, size.y - 2);
				Assert.All(column.Take(top), v => Assert.Equal(1, v));
				// The voxel just above the full ones holds a fraction below 1, or 0.
				Assert.InRange(column[top], 0, 0.9999f);
				Assert.All(column.Skip(top + 1), v => Assert.Equal(0, v));
				fractions += column[top] > 0 ? 1 : 0;
			}
		// More than 32 of the 64 columns must have a non-zero fraction at their surface.
		Assert.True(fractions > size.x * size.z / 2);
	}
}

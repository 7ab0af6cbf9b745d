using System.IO;
using System.Linq;
using Unity.Mathematics;
using Xunit;

// The rules that the jobs rest on.
public class RuleTests
{
	[Fact]
	public void IndexConversionsRoundTrip()
	{
		// Unequal sizes per axis make a swapped axis show.
		for (int index = 0; index < 5 * 6 * 7; index++)
		{
			int3 xyz = Utils.IndexToXYZ(index, 5, 6);
			Assert.InRange(xyz.x, 0, 4);
			Assert.InRange(xyz.y, 0, 5);
			Assert.Equal(index, Utils.XYZtoIndex(xyz.x, xyz.y, xyz.z, 5, 6));
			// OffsetXYZtoIndex is the index of the voxel one further along each axis.
			Assert.Equal(Utils.XYZtoIndex(xyz.x + 1, xyz.y + 1, xyz.z + 1, 5, 6), Utils.OffsetXYZtoIndex(xyz.x, xyz.y, xyz.z, 5, 6));

			int2 xy = Utils.IndexToXY(index, 5);
			Assert.InRange(xy.x, 0, 4);
			Assert.Equal(index, Utils.XYtoIndex(xy.x, xy.y, 5));
		}
	}

	// an edge is cut where its two corners lie on either side of the iso level, and only cut edges make triangles
	[Fact]
	public void EveryLookupCaseCutsTheEdgesBetweenItsInsideAndOutsideCorners()
	{
		// The corners each of the 12 edges joins, in the usual marching-cubes numbering.
		int[,] edgeCorners = { { 0, 1 }, { 1, 2 }, { 3, 2 }, { 0, 3 }, { 4, 5 }, { 5, 6 }, { 7, 6 }, { 4, 7 }, { 0, 4 }, { 1, 5 }, { 2, 6 }, { 3, 7 } };
		Assert.Equal(256, MCLookupTables.EdgeTable.Length);
		Assert.Equal(256 * 15, MCLookupTables.TriangleTable.Length);

		for (int cube = 0; cube < 256; cube++)
		{
			int[] row = MCLookupTables.TriangleTable.Skip(cube * 15).Take(15).ToArray();
			// A row holds at most five triangles; the rest is padded with -1.
			int count = row.TakeWhile(e => e != -1).Count();
			Assert.Equal(0, count % 3);
			Assert.All(row.Skip(count), e => Assert.Equal(-1, e));

			for (int edge = 0; edge < 12; edge++)
			{
				bool cut = ((cube >> edgeCorners[edge, 0]) & 1) != ((cube >> edgeCorners[edge, 1]) & 1);
				Assert.Equal(cut, (MCLookupTables.EdgeTable[cube] & (1 << edge)) != 0);
				Assert.True(cut || !row.Contains(edge));
			}
		}
	}

	// a change is refused while any area is meshing; a relative change stays within 0 and 1
	[Fact]
	public void ModifyBlockRefusesWhileMeshingAndClampsTheDensity()
	{
		Game game = new Game();
		game.Run(new StringReader("frames 4"), TextWriter.Null);
		int3 voxel = new int3(8, 8, 8);
		float before = game.world.GetBlockDensity(voxel);

		// An area away from the changed voxel is enough to block the change.
		JobTests.Area(-1, 0, 1).isDirty = true;
		game.world.ModifyBlock(voxel, -1);
		Assert.Equal(before, game.world.GetBlockDensity(voxel));

		JobTests.Area(-1, 0, 1).isDirty = false;
		// -5 would take the density below 0, so it stops at 0.
		game.world.ModifyBlock(voxel, -5);
		Assert.Equal(0, game.world.GetBlockDensity(voxel));
		game.world.ModifyBlock(voxel, 5);
		Assert.Equal(1, game.world.GetBlockDensity(voxel));
	}
}

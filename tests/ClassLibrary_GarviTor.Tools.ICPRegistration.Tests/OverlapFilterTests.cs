/*
 * Exercises OverlapFilter on tiny clouds whose voxels, at resolution 1 over a 0..4 boundary, can
 * be worked out by hand. The tests check which source point indices are kept, in what order, and
 * which error messages are returned. Each filter test builds both octrees through the Octree
 * helper, so they share one grid unless a test changes the resolution or boundary on purpose. A
 * last test compares the distance transform with a brute-force nearest-cell search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarviTor.Spatial.DistanceTransformations;
using GarviTor.Spatial.PCL.PCL;
using GarviTor.Tools.ICPRegistration.Common;
using Xunit;

namespace GarviTor.Tools.ICPRegistration.Tests
{
    public class OverlapFilterTests
    {
        // The target occupies voxels (0,0,0) and (1,0,0); the source's points 0..4 lie at squared voxel distances 1, 1, 0, 0, 9 from it, the last on the boundary.
        private static readonly (double, double, double)[] s_Target = { (0, 0, 0), (1, 0, 0) };
        private static readonly (double, double, double)[] s_Source = { (2, 0, 0), (0, 1, 0), (1, 0, 0), (0, 0, 0), (4, 0, 0) };

        // The target occupies voxel (0,0,0) with two points; the source has three points in it and one in each of three farther voxels.
        private static readonly (double, double, double)[] s_UnevenTarget = { (0, 0, 0), (0.5, 0, 0) };
        /// <summary>
        /// At resolution 1, source points 0, 1 and 2 share voxel (0,0,0), while points 3, 4 and 5
        /// fall into voxels (1,0,0), (2,0,0) and (3,0,0).
        /// </summary>
        private static readonly (double, double, double)[] s_UnevenSource = { (0, 0, 0), (0.2, 0, 0), (0.4, 0, 0), (1, 0, 0), (2, 0, 0), (3, 0, 0) };

        /// <summary>
        /// All three axes share one boundary from 0 to max; with resolution 1 and the default max
        /// of 4, TreeDepth comes out as 3.
        /// </summary>
        private static OctreeWithSearchFunctionsWrapper Octree((double x, double y, double z)[] points, double resolution, double max = 4)
        {
            return new OctreeWithSearchFunctionsWrapper(points.Select(p => p.x).ToArray(), points.Select(p => p.y).ToArray(), points.Select(p => p.z).ToArray(), resolution, 0, 0, 0, max, max, max);
        }

        [Fact]
        public void KeepsThePercentageOfPointsClosestFirstAndEveryOverlappedVoxel()
        {
            var messages = new List<string>();
            var filter = new OverlapFilter(Octree(s_Source, 1), Octree(s_Target, 1), "scan 2");

            // 20% of the five source points is one point; messages.Add collects the progress
            // messages.
            Assert.True(filter.Run(20, out var indicesToKeep, out var errorMessage, messages.Add));

            // Point 2 alone meets the 20%, and the test also expects point 3, which lies in the
            // other overlapped voxel at distance 0, because overlapped voxels are left included
            // here.
            Assert.Equal(new[] { 2, 3 }, indicesToKeep);
            Assert.Equal(string.Empty, errorMessage);
            Assert.Contains("\"scan 2\"", messages[0]);
            Assert.Contains("Retained 2 points", messages[1]);
        }

        [Fact]
        public void PercentageCountsVoxelsWhenAsked()
        {
            // by points, 50% would keep the three points of the overlapped voxel alone
            var filter = new OverlapFilter(Octree(s_UnevenSource, 1), Octree(s_UnevenTarget, 1)) { FinalOverlapPercentageRepresentsVoxels = true };

            // Four source voxels are occupied, so 50% is two voxels: the overlapped voxel (0,0,0)
            // and its neighbour (1,0,0), which together hold points 0 to 3.
            Assert.True(filter.Run(50, out var indicesToKeep, out _));

            Assert.Equal(new[] { 0, 1, 2, 3 }, indicesToKeep);
        }

        [Fact]
        public void StopsAtThePercentageOrAddsTheVoxelsAtTheLastDistance()
        {
            var filter = new OverlapFilter(Octree(s_Source, 1), Octree(s_Target, 1)) { IncludeAllOverlappedVoxels = false };
            Assert.True(filter.Run(20, out var indicesToKeep, out _));
            // With overlapped voxels not added, only point 2 is needed to reach 20%.
            Assert.Equal(new[] { 2 }, indicesToKeep);

            filter.IncludeAdditionalVoxelsBasedOnDistance = true;
            Assert.True(filter.Run(60, out indicesToKeep, out _));
            // 60% of five is three points: points 2 and 3 at distance 0, then point 0 at squared
            // distance 1. Point 1 lies at that same distance, so the extra flag brings it in too.
            Assert.Equal(new[] { 2, 3, 0, 1 }, indicesToKeep);
        }

        [Fact]
        public void OccupiedVoxelThresholdLeavesOutSparseVoxels()
        {
            var filter = new OverlapFilter(Octree(s_UnevenSource, 1), Octree(s_UnevenTarget, 1)) { OccupiedVoxelThreshold = 2 };
            // With threshold 2, only the source's voxel (0,0,0), which holds three points, counts,
            // so just its points are kept.
            Assert.True(filter.Run(100, out var indicesToKeep, out _));
            Assert.Equal(new[] { 0, 1, 2 }, indicesToKeep);

            filter.OccupiedVoxelThreshold = 3;
            // The target's single voxel holds two points, fewer than 3, so the target octree
            // reports no occupied voxels.
            Assert.False(filter.Run(100, out indicesToKeep, out var errorMessage));
            Assert.Null(indicesToKeep);
            Assert.Equal("Failed to find octree voxels", errorMessage);
        }

        [Fact]
        public void RefusesOctreesOfAnotherGridAndReportsWhenNothingIsKept()
        {
            // Two target octrees that differ from the source's grid: one by resolution, and one
            // with max 8, which raises TreeDepth from 3 to 4.
            foreach (var target in new[] { Octree(s_Target, 0.9), Octree(s_Target, 1, 8) })
            {
                Assert.False(new OverlapFilter(Octree(s_Source, 1), target).Run(20, out var indicesToKeep, out var boundaryMessage));
                Assert.Null(indicesToKeep);
                Assert.Contains("must use a boundary that encompases both point clouds", boundaryMessage);
            }

            var filter = new OverlapFilter(Octree(s_Source, 1), Octree(s_Target, 1)) { IncludeAllOverlappedVoxels = false };
            // Keeping 0% without adding overlapped voxels leaves nothing to keep.
            Assert.False(filter.Run(0, out _, out var errorMessage));
            Assert.Equal("No points were found to overlap", errorMessage);
        }

        [Fact]
        public void DistanceTransformGivesTheSquaredDistanceToTheNearestPopulatedCell()
        {
            const int n = 8;
            var random = new Random(7);
            // A fixed seed picks five cells that may repeat; repeats do not change the expected
            // minimum.
            var populated = Enumerable.Range(0, 5).Select(_ => (x: random.Next(n), y: random.Next(n), z: random.Next(n))).ToList();
            var distanceTransform = new SaitoEuclideanDistanceTransformation(n);
            populated.ForEach(cell => distanceTransform.MarkCellAsPopulated((uint)cell.x, (uint)cell.y, (uint)cell.z));
            // Inversion turns the populated cells into the zero cells, so the transform measures
            // distances to them.
            distanceTransform.InvertBinaryImage();
            distanceTransform.PerformDistanceTransform();

            for (int x = 0; x < n; x++)
            {
                for (int y = 0; y < n; y++)
                {
                    for (int z = 0; z < n; z++)
                    {
                        // Brute force: the least squared distance from this cell to any populated
                        // cell.
                        var expected = populated.Min(cell => (x - cell.x) * (x - cell.x) + (y - cell.y) * (y - cell.y) + (z - cell.z) * (z - cell.z));
                        Assert.Equal((uint)expected, distanceTransform.GetCellValue((uint)x, (uint)y, (uint)z));
                    }
                }
            }
        }
    }
}

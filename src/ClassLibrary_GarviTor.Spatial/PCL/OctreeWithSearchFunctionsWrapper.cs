/*
 * Groups the points of one cloud into cubic voxels of side Resolution, measured from a minimum
 * corner that the caller passes, then reports which voxels hold enough points and which points lie
 * in a given voxel. The constructor fills a map from voxel index to point indices once. The two
 * query methods only read that map, so their results depend only on the constructor's arguments.
 * TreeDepth is derived from the boundary's longest side.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarviTor.Spatial.PCL.PCL
{
    /// <summary>
    /// The octree of one point cloud over a boundary given by the caller, so that clouds built over one boundary
    /// with one resolution share one voxel grid. Voxel indices run from 0 to 2^TreeDepth - 1 along each axis.
    /// </summary>
    public class OctreeWithSearchFunctionsWrapper
    {
        /// <summary>
        /// Only occupied voxels get an entry, and each list holds point indices in input order.
        /// </summary>
        private Dictionary<(uint x, uint y, uint z), List<int>> m_PointsInVoxels = new Dictionary<(uint x, uint y, uint z), List<int>>();

        public double Resolution { get; }

        public uint TreeDepth { get; }

        public uint LeafCount => (uint)m_PointsInVoxels.Count;

        public int NumberOfPoints { get; }

        public OctreeWithSearchFunctionsWrapper(double[] x, double[] y, double[] z, double resolution, double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            Resolution = resolution;
            NumberOfPoints = x.Length;
            var longestSide = Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ));
            // Finds the smallest depth whose 2^depth voxels span more than the longest side: with
            // resolution 1 and side 4, the values 1, 2 and 4 are all within 4 and 8 exceeds it, so
            // the depth is 3.
            while (resolution * Math.Pow(2, TreeDepth) <= longestSide)
            {
                TreeDepth++;
            }
            for (int i = 0; i < x.Length; i++)
            {
                // Takes the floor of the offset from the minimum corner divided by the resolution:
                // with resolution 1, x = 1.9 gets index 1, and a point exactly at the maximum of a
                // side of 4 gets index 4.
                var voxel = ((uint)Math.Floor((x[i] - minX) / resolution), (uint)Math.Floor((y[i] - minY) / resolution), (uint)Math.Floor((z[i] - minZ) / resolution));
                if (!m_PointsInVoxels.TryGetValue(voxel, out var pointIndices))
                {
                    m_PointsInVoxels[voxel] = pointIndices = new List<int>();
                }
                pointIndices.Add(i);
            }
        }

        /// <summary>
        /// Keeps voxels holding at least occupiedVoxelThreshold points. The four arrays line up by
        /// position, so entry k of each describes the same voxel. Returns false when no voxel
        /// qualifies, for example when the threshold is above every voxel's count.
        /// </summary>
        public bool GetOccupiedVoxelIndices(uint occupiedVoxelThreshold, ref uint[] voxelIndicesX, ref uint[] voxelIndicesY, ref uint[] voxelIndicesZ, ref int[] containedPointsCount, ref int totalNumberOfContainedPoints, ref int numberOfOccupiedVoxelsFound)
        {
            var voxels = m_PointsInVoxels.Where(voxel => voxel.Value.Count >= occupiedVoxelThreshold).ToList();
            numberOfOccupiedVoxelsFound = voxels.Count;
            voxelIndicesX = voxels.Select(voxel => voxel.Key.x).ToArray();
            voxelIndicesY = voxels.Select(voxel => voxel.Key.y).ToArray();
            voxelIndicesZ = voxels.Select(voxel => voxel.Key.z).ToArray();
            containedPointsCount = voxels.Select(voxel => voxel.Value.Count).ToArray();
            totalNumberOfContainedPoints = containedPointsCount.Sum();
            return numberOfOccupiedVoxelsFound > 0;
        }

        /// <summary>
        /// The caller supplies the array, which must be long enough for the voxel's indices; an
        /// unoccupied voxel yields a count of 0 and leaves the array unchanged.
        /// </summary>
        public void GetPointsInVoxel(uint x, uint y, uint z, ref int[] indicesOfPointsWithinVoxel, ref int numberOfPointsWithinVoxel)
        {
            numberOfPointsWithinVoxel = 0;
            if (m_PointsInVoxels.TryGetValue((x, y, z), out var pointIndices))
            {
                pointIndices.CopyTo(indicesOfPointsWithinVoxel);
                numberOfPointsWithinVoxel = pointIndices.Count;
            }
        }
    }
}

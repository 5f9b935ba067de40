/*
 * Selects the points of one octree-indexed cloud, the one to reduce, that lie in the voxels
 * nearest to the voxels occupied by another cloud, and stops once a requested percentage of points
 * or voxels has been gathered. Run first checks that both octrees share resolution and depth. It
 * then fetches each octree's occupied voxels, builds a Saito distance transform from the overlap
 * cloud's voxels, and reads the transform's value at every voxel of the cloud to reduce. The
 * resulting (value, array position) pairs go to GetOverlappedPointIndices, which sorts the voxels
 * by value and collects their point indices until the IOverlapCalculation chosen by
 * FinalOverlapPercentageRepresentsVoxels says to stop. Voxel coordinates, per-voxel point counts
 * and the pairs all refer to one another by position in the same parallel arrays, so those arrays
 * must stay aligned between the steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarviTor.Spatial.DistanceTransformations;
using GarviTor.Spatial.PCL.PCL;
using static GarviTor.General.Extensions.DateTimeExtensions;

namespace GarviTor.Tools.ICPRegistration.Common
{
    /// <summary>
    /// Based on a target point cloud's octree, this class selects the points of a source cloud 
    /// that reside in the voxels closest to the voxels occupied by the target. 
    /// In its most basic form: from the closest to the farthest voxel, keep adding points from the source cloud until the required overlap % is reached.    
    /// </summary>
    public class OverlapFilter
    {        
        /// <summary>
        /// Passed unchanged to both octrees' occupied-voxel queries, so it controls which voxels of
        /// either cloud take part; it is also echoed in the starting progress message.
        /// </summary>
        public uint OccupiedVoxelThreshold { get; set; }

        /// <summary>
        /// When set, once the quota is met the unvisited voxels that share the value of the last
        /// voxel taken are also taken, so a tie at the cut-off is not split.
        /// </summary>
        public bool IncludeAdditionalVoxelsBasedOnDistance { get; set; }

        /// <summary>
        /// Chooses how the percentage is counted: true counts voxels against the leaf count of the
        /// octree to reduce (CountViaVoxels), false counts points against its point count
        /// (CountViaPoints).
        /// </summary>
        public bool FinalOverlapPercentageRepresentsVoxels { get; set; }

        /// <summary>
        /// When set, every voxel of the cloud to reduce whose transform value is 0 is kept, even if
        /// the quota was met before those voxels were reached.
        /// </summary>
        public bool IncludeAllOverlappedVoxels { get; set; } = true;
        
        /// <summary>
        /// Either empty or the description in quotes with a leading space, ready to splice into
        /// progress text.
        /// </summary>
        private string m_Description = string.Empty;
        private OctreeWithSearchFunctionsWrapper m_PointsetToReduceOctree;
        private OctreeWithSearchFunctionsWrapper m_OverlapPointsetOctree;

        /// <summary>
        /// Stopping rule for the collection loop: it is asked before each voxel is taken, then told
        /// the array position of the voxel just taken.
        /// </summary>
        private interface IOverlapCalculation
        {
            bool HaveWeNotYetReachedTheOverlapPercentage();
            void Increment(int voxelIndex);
        }

        private class CountViaVoxels : IOverlapCalculation
        {
            private int m_NumberOfVoxelsToKeep;
            private int m_CumulativeSize = 0;
            public CountViaVoxels(int totalNumberOfVoxels, double overlapPercentage)
            {
                // Example: 1,000 leaves at 25% gives round(10.0 * 25) = 250 voxels to keep.
                m_NumberOfVoxelsToKeep = (int)Math.Round((totalNumberOfVoxels / 100.0) * overlapPercentage);
            }
            public bool HaveWeNotYetReachedTheOverlapPercentage()
            {
                // Checked before a voxel is added, so the loop stops only after the voxel that
                // reaches the target; a target of 0 means the main loop takes no voxel.
                return m_CumulativeSize < m_NumberOfVoxelsToKeep;
            }
            public void Increment(int voxelIndex)
            {
                m_CumulativeSize++;
            }
        }
        private class CountViaPoints : IOverlapCalculation
        {
            private int m_NumberOfPointsToKeep;
            private int m_CumulativeSize = 0;
            private int[] m_CountOfPointsWithinVoxels;
            public CountViaPoints(int totalNumberOfPoints, double overlapPercentage, int[] countOfPointsWithinVoxels)
            {
                // Example: 10,000 points at 30% gives 3,000. Whole voxels are taken, so voxels
                // holding 1,200, 1,000 and 900 points reach 3,100 before stopping, overshooting
                // the target.
                m_NumberOfPointsToKeep = (int)Math.Round((totalNumberOfPoints / 100.0) * overlapPercentage);
                m_CountOfPointsWithinVoxels = countOfPointsWithinVoxels;
            }
            public bool HaveWeNotYetReachedTheOverlapPercentage()
            {
                return m_CumulativeSize < m_NumberOfPointsToKeep;
            }
            public void Increment(int voxelIndex)
            {
                // voxelIndex is a position in the parallel voxel arrays, so the count array must
                // come from the same query that produced the coordinates being walked.
                m_CumulativeSize += m_CountOfPointsWithinVoxels[voxelIndex];
            }
        }        

        public OverlapFilter(OctreeWithSearchFunctionsWrapper pointsetToReduceOctree, OctreeWithSearchFunctionsWrapper overlapPointsetOctree)
        {
            m_PointsetToReduceOctree = pointsetToReduceOctree;
            m_OverlapPointsetOctree = overlapPointsetOctree;
        }
        
        public OverlapFilter(OctreeWithSearchFunctionsWrapper pointsetToReduceOctree, OctreeWithSearchFunctionsWrapper overlapPointsetOctree, string description) : 
            this(pointsetToReduceOctree, overlapPointsetOctree)
        {
            if(!string.IsNullOrWhiteSpace(description))
            {
                // For a description of scan A the starting message then reads: filtering "scan A".
                m_Description = " \"" + description + "\"";
            }
        }
        
        public bool Run(double finalOverlapPercentage, out List<int> indicesToKeep, out string errorMessage, Action<string> progressUpdater = null)
        {
            // Coordinates of voxels to reduce are looked up in a grid built from the overlap
            // cloud's coordinates, so both octrees must index the same cells; a difference in
            // resolution or depth is rejected before any work is done.
            if (m_OverlapPointsetOctree.Resolution != m_PointsetToReduceOctree.Resolution || m_OverlapPointsetOctree.TreeDepth != m_PointsetToReduceOctree.TreeDepth) 
            {
                indicesToKeep = null;
                errorMessage = "Overlap octree and 'to reduce' octree must use a boundary that encompases both point clouds.";
                return false; 
            }

            progressUpdater?.Invoke($"Starting final overlap filtering{m_Description}.  Overlap: {finalOverlapPercentage:F1}%, Occupied voxel threshold: {OccupiedVoxelThreshold}....");

            var start = DateTime.Now;
            if(!GetOccupiedVoxelIndices(m_OverlapPointsetOctree, out var voxelIndicesX, out var voxelIndicesY, out var voxelIndicesZ, out var containedPointsCount, out var totalNumberOfContainedPoints, out var numberOfOccupiedVoxelsFound, out errorMessage))
            {
                indicesToKeep = null;
                return false;
            }            
            if (!GetOccupiedVoxelIndices(m_PointsetToReduceOctree, out var voxelIndicesX_ptsToReduce, out var voxelIndicesY_ptsToReduce, out var voxelIndicesZ_ptsToReduce, out var containedPointsCountForPtsToReduce, out var totalNumberOfContainedPointsForPtsToReduce, out var numberOfOccupiedVoxelsFoundForPtsToReduce, out errorMessage))
            {
                indicesToKeep = null;
                return false;
            }
            
            // The transform is built only from the overlap cloud's voxels; the cloud to reduce is
            // measured against it on the next line.
            PerformSaitoDistanceTransform(m_OverlapPointsetOctree, voxelIndicesX, voxelIndicesY, voxelIndicesZ, numberOfOccupiedVoxelsFound, out var distanceTransform);
            FindVoxelDistances(m_PointsetToReduceOctree, voxelIndicesX_ptsToReduce, voxelIndicesY_ptsToReduce, voxelIndicesZ_ptsToReduce, numberOfOccupiedVoxelsFoundForPtsToReduce, distanceTransform, out var distances);

            IOverlapCalculation overlapCalculation;
            if (FinalOverlapPercentageRepresentsVoxels)
            {
                // Uses LeafCount rather than the thresholded number of occupied voxels found, so
                // the percentage is relative to all leaves of the octree.
                overlapCalculation = new CountViaVoxels((int)m_PointsetToReduceOctree.LeafCount, finalOverlapPercentage);
            }
            else
            {
                // The per-voxel counts come from the same query as the coordinates passed below,
                // keeping positions aligned.
                overlapCalculation = new CountViaPoints(m_PointsetToReduceOctree.NumberOfPoints, finalOverlapPercentage, containedPointsCountForPtsToReduce); 
            }
            if (!GetOverlappedPointIndices(m_PointsetToReduceOctree, voxelIndicesX_ptsToReduce, voxelIndicesY_ptsToReduce, voxelIndicesZ_ptsToReduce, distances, totalNumberOfContainedPointsForPtsToReduce, numberOfOccupiedVoxelsFoundForPtsToReduce, overlapCalculation, out indicesToKeep, out errorMessage))
            {
                return false;
            }

            progressUpdater?.Invoke($"Final overlap filtering complete. Retained {indicesToKeep.Count:n0} points. {start.FormatProcessingTime("Elapsed time")}");

            return true;
        }

        private bool GetOccupiedVoxelIndices(OctreeWithSearchFunctionsWrapper octree, out uint[] voxelIndicesX, out uint[] voxelIndicesY, out uint[] voxelIndicesZ, out int[] containedPointsCount, out int totalNumberOfContainedPoints, out int numberOfOccupiedVoxelsFound, out string errorMessage)
        {
            // Out parameters must be assigned before being passed by ref; resetting them here
            // means a failed query leaves nulls and zeros.
            voxelIndicesX = null; voxelIndicesY = null; voxelIndicesZ = null; containedPointsCount = null; numberOfOccupiedVoxelsFound = 0;
            totalNumberOfContainedPoints = 0;

            if (!octree.GetOccupiedVoxelIndices(OccupiedVoxelThreshold, ref voxelIndicesX, ref voxelIndicesY, ref voxelIndicesZ, ref containedPointsCount, ref totalNumberOfContainedPoints, ref numberOfOccupiedVoxelsFound))
            {
                errorMessage = "Failed to find octree voxels";
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        private void PerformSaitoDistanceTransform(OctreeWithSearchFunctionsWrapper octree, uint[] voxelIndicesX, uint[] voxelIndicesY, uint[] voxelIndicesZ, int numberOfOccupiedVoxelsFound, out SaitoEuclideanDistanceTransformation distanceTransform, Action<string> progressUpdater = null)
        {
            var start = DateTime.Now;
            // Grid edge is 2 raised to the tree depth; depth 8 gives 256 cells per axis, and every
            // voxel index must lie below that.
            var spaceDimension = (uint)Math.Pow(2, octree.TreeDepth);
            distanceTransform = new SaitoEuclideanDistanceTransformation(spaceDimension);
            for (int i = 0; i < numberOfOccupiedVoxelsFound; i++)
            {
                // Only the overlap cloud's voxels are marked; the image is inverted after marking
                // and before the transform runs.
                distanceTransform.MarkCellAsPopulated(voxelIndicesX[i], voxelIndicesY[i], voxelIndicesZ[i]);
            }
            distanceTransform.InvertBinaryImage();
            distanceTransform.PerformDistanceTransform();
            progressUpdater?.Invoke("PerformSaitoDistanceTransform. " + start.FormatProcessingTime("Elapsed time"));
        }

        private void FindVoxelDistances(OctreeWithSearchFunctionsWrapper octree, uint[] voxelIndicesX, uint[] voxelIndicesY, uint[] voxelIndicesZ, int numberOfOccupiedVoxelsFound, SaitoEuclideanDistanceTransformation distanceTransform, out List<(uint distance, int indexInVoxelInformationArrays)> distances, Action<string> progressUpdater = null)
        {
            var start = DateTime.Now;
            // Each entry pairs the transform value with the voxel's array position, so after
            // sorting the coordinates and point count can still be found.
            distances = new List<(uint distance, int indexInVoxelInformationArrays)>(numberOfOccupiedVoxelsFound);
            for (int insertionOrderIndex = 0; insertionOrderIndex < numberOfOccupiedVoxelsFound; insertionOrderIndex++)
            {
                var xIndex = voxelIndicesX[insertionOrderIndex];
                var yIndex = voxelIndicesY[insertionOrderIndex];
                var zIndex = voxelIndicesZ[insertionOrderIndex];
                distances.Add((distanceTransform.GetCellValue(xIndex, yIndex, zIndex), insertionOrderIndex));
            }
            progressUpdater?.Invoke($"{nameof(FindVoxelDistances)},  number of occupied voxels '{numberOfOccupiedVoxelsFound}. {start.FormatProcessingTime("Elapsed time")}");
        }

        private bool GetOverlappedPointIndices(OctreeWithSearchFunctionsWrapper octree, uint[] voxelIndicesX, uint[] voxelIndicesY, uint[] voxelIndicesZ, List<(uint distance, int indexInVoxelInformationArrays)> distances, int totalNumberOfContainedPoints, int numberOfOccupiedVoxelsFound, IOverlapCalculation overlapCalculation, out List<int> indicesToKeep, out string errorMessage, Action<string> progressUpdater = null)
        {
            var start = DateTime.Now;
            indicesToKeep = new List<int>();
            // OrderBy is stable, so voxels with equal values keep their query order, which decides
            // which of them are taken first.
            var distancesSorted = distances.OrderBy(x => x.distance).ToList();
            int currentIndexInDistances = 0;
            // Sized to the total contained points so it can hold any single voxel's points. It is
            // reused for every voxel, so only its first numberOfPointsWithinVoxel entries are
            // valid, hence the Take calls below.
            int[] indicesOfPointsWithinVoxel = new int[totalNumberOfContainedPoints];
            int numberOfPointsWithinVoxel = 0;
            // Also stops when the voxels run out, so a percentage that cannot be reached returns
            // every occupied voxel's points.
            while (overlapCalculation.HaveWeNotYetReachedTheOverlapPercentage() && currentIndexInDistances < numberOfOccupiedVoxelsFound)
            {
                var indexInVoxelInformationArrays = distancesSorted[currentIndexInDistances].indexInVoxelInformationArrays;
                overlapCalculation.Increment(indexInVoxelInformationArrays);
                currentIndexInDistances++;

                octree.GetPointsInVoxel(voxelIndicesX[indexInVoxelInformationArrays], voxelIndicesY[indexInVoxelInformationArrays], voxelIndicesZ[indexInVoxelInformationArrays], ref indicesOfPointsWithinVoxel, ref numberOfPointsWithinVoxel);
                indicesToKeep.AddRange(indicesOfPointsWithinVoxel.Take(numberOfPointsWithinVoxel));
            }

            if (IncludeAllOverlappedVoxels)
            {
                // The loop variable stays 0; the loop only scans the remaining sorted voxels while
                // their value is 0. If the main loop already moved past value 0, the first test
                // fails and nothing is added. Example: with 40 voxels at 0 and the quota met after
                // 25, the other 15 are added.
                for (uint distanceToIncludeSequentially = 0; currentIndexInDistances < numberOfOccupiedVoxelsFound && distancesSorted[currentIndexInDistances].distance == distanceToIncludeSequentially; currentIndexInDistances++)
                {
                    var indexInVoxelInformationArrays = distancesSorted[currentIndexInDistances].indexInVoxelInformationArrays;
                    octree.GetPointsInVoxel(voxelIndicesX[indexInVoxelInformationArrays], voxelIndicesY[indexInVoxelInformationArrays], voxelIndicesZ[indexInVoxelInformationArrays], ref indicesOfPointsWithinVoxel, ref numberOfPointsWithinVoxel);
                    indicesToKeep.AddRange(indicesOfPointsWithinVoxel.Take(numberOfPointsWithinVoxel));
                }
            }
            // The check currentIndexInDistances > 0 makes sure a previous voxel exists, so index
            // -1 is never read. Because this runs after the value-0 pass, the cut-off value comes
            // from the last voxel taken by either earlier pass.
            if (IncludeAdditionalVoxelsBasedOnDistance && currentIndexInDistances > 0)
            {
                for (uint distanceToIncludeSequentially = distancesSorted[currentIndexInDistances - 1].distance; currentIndexInDistances < numberOfOccupiedVoxelsFound && distancesSorted[currentIndexInDistances].distance == distanceToIncludeSequentially; currentIndexInDistances++)
                {
                    var indexInVoxelInformationArrays = distancesSorted[currentIndexInDistances].indexInVoxelInformationArrays;
                    octree.GetPointsInVoxel(voxelIndicesX[indexInVoxelInformationArrays], voxelIndicesY[indexInVoxelInformationArrays], voxelIndicesZ[indexInVoxelInformationArrays], ref indicesOfPointsWithinVoxel, ref numberOfPointsWithinVoxel);
                    indicesToKeep.AddRange(indicesOfPointsWithinVoxel.Take(numberOfPointsWithinVoxel));
                }
            }

            // An empty result is reported as failure, for example when no voxel was found, or when
            // the quota is 0 and no voxel has value 0.
            if (indicesToKeep.Count == 0)
            {
                errorMessage = "No points were found to overlap";
                return false;
            }
            progressUpdater?.Invoke($"{nameof(GetOverlappedPointIndices)},  number of points returned: {indicesToKeep.Count:n0}. {start.FormatProcessingTime("Elapsed time")}");            
            errorMessage = string.Empty;
            return true;
        }
    }
}

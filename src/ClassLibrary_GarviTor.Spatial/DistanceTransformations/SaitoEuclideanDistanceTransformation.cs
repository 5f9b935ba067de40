using System;

namespace GarviTor.Spatial.DistanceTransformations
{
    /// <summary>
    /// A binary image of spaceDimension^3 cells and its squared Euclidean distance transform, by Saito and Toriwaki's
    /// separable algorithm: one pass along each axis, after which each non-zero cell holds the squared distance, in cells, to its nearest zero cell.
    /// </summary>
    public class SaitoEuclideanDistanceTransformation
    {
        private uint m_SpaceDimension;
        private uint[] m_Cells;

        /// <summary>
        /// All cells start at zero. spaceDimension^3 must fit in a uint.
        /// </summary>
        public SaitoEuclideanDistanceTransformation(uint spaceDimension)
        {
            m_SpaceDimension = spaceDimension;
            m_Cells = new uint[spaceDimension * spaceDimension * spaceDimension];
        }

        public void MarkCellAsPopulated(uint x, uint y, uint z)
        {
            // x varies fastest, then y, then z. Each coordinate must be below spaceDimension, or
            // another cell is hit or the index falls out of range.
            m_Cells[x + m_SpaceDimension * (y + m_SpaceDimension * z)] = 1;
        }

        public uint GetCellValue(uint x, uint y, uint z)
        {
            return m_Cells[x + m_SpaceDimension * (y + m_SpaceDimension * z)];
        }

        public void InvertBinaryImage()
        {
            for (int i = 0; i < m_Cells.Length; i++)
            {
                // Turns the marked cells into the zero cells that distances are measured to.
                m_Cells[i] = m_Cells[i] == 0 ? 1u : 0u;
            }
        }

        public void PerformDistanceTransform()
        {
            uint n = m_SpaceDimension;
            uint infinity = 3 * n * n; // above any squared distance within the image
            var line = new uint[n];
            // The stride is 1, n and n*n for x, y and z.
            for (uint axis = 0, stride = 1; axis < 3; axis++, stride *= n)
            {
                for (uint first = 0; first < m_Cells.Length; first++)
                {
                    // first / stride % n is the coordinate along this axis, so each line is
                    // handled once, from its start.
                    if (first / stride % n != 0)
                    {
                        continue; // not the first cell of a line along this axis
                    }
                    for (uint i = 0; i < n; i++)
                    {
                        line[i] = m_Cells[first + i * stride];
                    }
                    if (axis == 0)
                    {
                        // distance to the nearest zero cell of the line, n standing for none: forward scan, then backward
                        for (uint i = 0; i < n; i++)
                        {
                            line[i] = line[i] == 0 ? 0 : i == 0 ? n : Math.Min(line[i - 1] + 1, n);
                        }
                        // Counting down to i > 0 avoids wrapping the unsigned index below zero.
                        for (uint i = n - 1; i > 0; i--)
                        {
                            line[i - 1] = Math.Min(line[i - 1], line[i] + 1);
                        }
                        for (uint i = 0; i < n; i++)
                        {
                            // A line with no zero cell gets infinity, so that later passes can
                            // still lower it.
                            m_Cells[first + i * stride] = line[i] == n ? infinity : line[i] * line[i];
                        }
                        continue;
                    }
                    // the minimum over the line of the previous passes' value plus the squared offset, searched only as far as it can still shrink
                    for (uint i = 0; i < n; i++)
                    {
                        // The minimum is read from the copy in line, so values already written
                        // this pass never feed back into it.
                        uint minimum = line[i];
                        // Once offset^2 reaches the minimum, every farther candidate is at least
                        // that large.
                        for (uint offset = 1; offset < n && offset * offset < minimum; offset++)
                        {
                            if (i >= offset)
                            {
                                minimum = Math.Min(minimum, line[i - offset] + offset * offset);
                            }
                            if (i + offset < n)
                            {
                                minimum = Math.Min(minimum, line[i + offset] + offset * offset);
                            }
                        }
                        m_Cells[first + i * stride] = minimum;
                    }
                }
            }
        }
    }
}

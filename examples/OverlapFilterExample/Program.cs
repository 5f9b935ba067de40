/*
 * Reads a source and a target point cloud from text files, builds an octree for each over one
 * boundary computed from both clouds, and runs the overlap filter on them. On success it writes
 * the kept source point indices to the console, separated by spaces, and exits with 0. On failure
 * it writes the error message and exits with 1. The filter's progress messages also go to the
 * console.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GarviTor.Spatial.PCL.PCL;
using GarviTor.Tools.ICPRegistration.Common;

namespace GarviTor.Tools.ICPRegistration.Examples
{
    /// <summary>
    /// Runs the overlap filter on two point files, one "x y z" point a line:
    /// OverlapFilterExample source.xyz target.xyz resolution overlapPercentage
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var source = ReadPoints(args[0]);
            var target = ReadPoints(args[1]);
            var resolution = double.Parse(args[2], CultureInfo.InvariantCulture);
            var overlapPercentage = double.Parse(args[3], CultureInfo.InvariantCulture);

            // one boundary encompassing both clouds, so that both octrees share one voxel grid
            var all = source.Concat(target).ToList();
            // Per-axis minimum over every point of both clouds; with the matching maximum it gives
            // the boundary that both octrees are built over.
            var min = Enumerable.Range(0, 3).Select(axis => all.Min(point => point[axis])).ToArray();
            var max = Enumerable.Range(0, 3).Select(axis => all.Max(point => point[axis])).ToArray();
            // Splits the rows into x, y and z columns for the octree constructor; both calls pass
            // the same resolution and boundary.
            OctreeWithSearchFunctionsWrapper BuildOctree(double[][] points) => new OctreeWithSearchFunctionsWrapper(points.Select(point => point[0]).ToArray(), points.Select(point => point[1]).ToArray(), points.Select(point => point[2]).ToArray(), resolution, min[0], min[1], min[2], max[0], max[1], max[2]);

            // The source file's name labels the run, and Console.WriteLine receives the filter's
            // progress messages.
            if (!new OverlapFilter(BuildOctree(source), BuildOctree(target), Path.GetFileName(args[0])).Run(overlapPercentage, out var indicesToKeep, out var errorMessage, Console.WriteLine))
            {
                Console.WriteLine(errorMessage);
                return 1;
            }
            Console.WriteLine(string.Join(" ", indicesToKeep));
            return 0;
        }

        private static double[][] ReadPoints(string path)
        {
            // Blank lines are skipped, and every other line is split on whitespace and parsed with
            // the invariant culture, so a decimal point is expected whatever the machine's locale.
            return File.ReadLines(path).Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray())
                .ToArray();
        }
    }
}

using System.Collections.Generic;
using ClipperLib;
using Geometry;
using ML.NeuralNetwork;

namespace Yolo
{
    public static class Raster
    {
        // grid has shape [columns (x), rows (y), channels]; cell (i, j) spans offset + [i, i + 1) * gridSize in x, likewise in y.
        public static void Fill2D(Matrix grid, int gridSize, int offset, PFPolygon polygon, int channel)
        {
            // Each cell is sampled at its centre and only ever set to 1, so several polygons on
            // one channel add up to their union. For shape [4, 3, 2], cell (1, 2) on channel 1 is
            // value (1·3 + 2)·2 + 1 = 11.
            for (int i = 0; i < grid.Shape[0]; i++)
                for (int j = 0; j < grid.Shape[1]; j++)
                    if (polygon.Contains(new IntPoint(offset + (i + 0.5) * gridSize, offset + (j + 0.5) * gridSize)))
                        grid.Values[(i * grid.Shape[1] + j) * grid.Shape[2] + channel] = 1;
        }

        public static void Fill2D(Matrix grid, int gridSize, int offset, IEnumerable<PFPolygon> polygons, int channel)
        {
            foreach (PFPolygon polygon in polygons)
                Fill2D(grid, gridSize, offset, polygon, channel);
        }
    }
}

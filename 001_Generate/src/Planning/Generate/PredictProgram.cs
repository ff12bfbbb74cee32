/*
 * Predicts a room program from a unit's geometry using a neural network loaded from
 * program_prediction.json. Run centres the boundary in a 40 by 40 grid with four channels, then
 * rasterizes the interior, the facade lines, the lines from the boundary-facade difference and an
 * entrance rectangle into separate channels. It pairs that image with a one-hot country vector and
 * passes both to the model. ResultToProgram turns the output vector into rounded room counts keyed
 * by function name.
 */
using System.Collections.Generic;
using System.Linq;
using Geometry.Float;
using Yolo.PlanLibrary.Meta;
using Utils;
using static Yolo.Settings.HP;
using ML.NeuralNetwork;
using Geometry;
using Yolo;
using ClipperLib;

namespace Planning.Generate
{
    public class PredictProgram
    {
        private const int channelIndexBackWall = 0;
        private const int channelIndexFacade = 1;
        private const int channelIndexEntrance = 2;
        private const int channelIndexInside = 3;
        /// <summary>
        /// Being static readonly, the model is read once when the class is first used and is shared
        /// by all calls.
        /// </summary>
        static readonly NeuralNetwork model = Utils.IO.DeserializedObjectFromFilePath<NeuralNetwork>(modelDirectory + "program_prediction.json", true);

        public static Dictionary<string, int> Run(PFPolygon boundary,
            List<PFPolyline> facades, PFPoint entrancePoint,
            Country country)
        {
            Matrix grid = new Matrix(new int[] { Settings.dim, Settings.dim, 4 });
            // With dim 40 and gridSize 500 the grid spans 20000 units, so center is 10000 and the
            // bounding-box centroid is moved onto (10000, 10000).
            int center = Settings.dim * Settings.gridSize / 2;
            IntPoint boundingBoxCenter = boundary.MakeBoundingBox().Centroid();
            IntPoint boundaryTranslation = new IntPoint(center - boundingBoxCenter.X, center - boundingBoxCenter.Y);

            PFPolygon boundaryCopy = boundary.DeepCopy();
            boundaryCopy.Translate(boundaryTranslation);

            // These lines come from the untranslated boundary and facades, so they are shifted
            // afterwards by the same translation as everything else.
            List<PFPolyline> retainingFacades = boundary.AxisAlignedDifferenceLineLevel(facades).ToList();
            for (int i = 0; i < retainingFacades.Count; i++)
                retainingFacades[i].Translate(boundaryTranslation);

            // Facades and entrance are copied before translating, so the caller's geometry stays
            // where it was.
            List<PFPolyline> readyFacades = facades.Select(f => f.DeepCopy()).ToList();
            for (int i = 0; i < readyFacades.Count; i++)
                readyFacades[i].Translate(boundaryTranslation);

            PFPoint entrance = entrancePoint.DeepCopy();
            entrance.Translate(boundaryTranslation);

            // The entrance channel gets the rectangle that PerpRectangleFromCenterline builds on
            // the translated boundary at the entrance point, with arguments 250, 750 and 500.
            PFPolygon PerpEntrance = boundaryCopy.PerpRectangleFromCenterline(entrance.ToIntPoint(), 250, 750, 500);

            Raster.Fill2D(grid, Settings.gridSize, 0, boundaryCopy, channelIndexInside);
            // Facade and back-wall polylines are split into single segments, and each segment is
            // thickened and extended by 500, the size of one grid cell, before filling.
            Raster.Fill2D(grid, Settings.gridSize, 0, readyFacades.SelectMany(f => f.ExplodeToLines()).Select(f => f.ThickenAndExtend(500)), channelIndexFacade);
            Raster.Fill2D(grid, Settings.gridSize, 0, retainingFacades.SelectMany(f => f.ExplodeToLines()).Select(f => f.ThickenAndExtend(500)), channelIndexBackWall);
            Raster.Fill2D(grid, Settings.gridSize, 0, PerpEntrance, channelIndexEntrance);
            // A one-hot vector of 13 entries in a fixed order; a country outside this list yields
            // all zeros.
            Matrix metaMatrix = new Matrix(new double[]
              {
                country == Country.Kazakhstan? 1: 0,
                country == Country.France? 1: 0,
                country == Country.Indonesia? 1: 0,
                country == Country.Japan? 1: 0,
                country == Country.Colombia? 1: 0,
                country == Country.Italy? 1: 0,
                country == Country.Dubai? 1: 0,
                country == Country.Hungary? 1: 0,
                country == Country.SouthAfrica? 1: 0,
                country == Country.UnitedStates? 1: 0,
                country == Country.Philippines? 1: 0,
                country == Country.SaudiArabia? 1: 0,
                country == Country.Singapore? 1: 0
              });
            Dictionary<string, Matrix> inputDict = new Dictionary<string, Matrix>
              {
                { "image",   grid },
                { "meta", metaMatrix }
              };
            // Only the first output of the model is read.
            double[] result = model.PassForward(inputDict).First().Value.Values;
            return ResultToProgram(result);
        }

        /// <summary>
        /// Needs at least 15 values. Index 0 is circulation, 1 is living, 2–5 are summed as beds,
        /// 6–9 are summed as baths, and 10–14 are WC, storage, kitchen, walk-in closet and fuse
        /// box. Each value is rounded before summing, so bed outputs 0.8, 0.6, 0.2 and 0.0 give 2,
        /// while three outputs of 0.4 give 0. Shaft gets no entry.
        /// </summary>
        private static Dictionary<string, int> ResultToProgram(double[] result)
        {
            Dictionary<string, int> program = new Dictionary<string, int>();
            program.Add("Circulation", result[0].ToRoundedInt());
            program.Add("Living", result[1].ToRoundedInt());
            program.Add("Bed", 0);
            for (int i = 2; i < 6; i++)
                program["Bed"] += result[i].ToRoundedInt();
            program.Add("Bath", 0);
            for (int i = 6; i < 10; i++)
                program["Bath"] += result[i].ToRoundedInt();
            program["WC"] = result[10].ToRoundedInt();
            program["Storage"] = result[11].ToRoundedInt();
            program["Kitchen"] = result[12].ToRoundedInt();
            program["WalkInCloset"] = result[13].ToRoundedInt();
            program["FuseBox"] = result[14].ToRoundedInt();
            return program;
        }
    }
}

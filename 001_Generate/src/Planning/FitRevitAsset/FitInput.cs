/*
 * Holds a unit's fit geometry together with a rotated copy, which is the one Fit scores assets
 * against; the angle comes from the boundary's main rotation.
 */
using Yolo.RevitAsset.Asset;

namespace Planning.FitRevitAsset
{
    public class Input
    {
        public FitGeometry FitGeometry { get; set; }
        public FitGeometry RotatedFitGeometry { get; set; }

        public double Rotation { get; set; }

        public Input(FitGeometry fitGeometry)
        {
            FitGeometry = fitGeometry;
            SetRotation();
            RotatedFitGeometry = FitGeometry.DeepCopy();
            RotatedFitGeometry.Rotate(Rotation);
        }

        private void SetRotation()
        {
            double mainRotation = FitGeometry.Boundary.MainRotation();
            // A main rotation above π/4 is shifted by a quarter turn: π/3 becomes −π/6, so
            // Rotation is π/6. The unrotated FitGeometry is kept as given.
            if (mainRotation > System.Math.PI / 4)
                mainRotation = -(System.Math.PI / 2 - mainRotation);
            Rotation = -mainRotation;
        }
    }
}

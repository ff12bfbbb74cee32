/*
 * A tensor held as a shape plus a flat value array. The shape constructor allocates zeros sized by
 * the product of the dimensions, and the array constructor wraps the given array, one-dimensional,
 * without copying it.
 */
using System.Linq;

namespace ML.NeuralNetwork
{
    public class Matrix
    {
        public Matrix(int[] shape)
        {
            Shape = shape;
            Values = new double[shape.Aggregate(1, (a, b) => a * b)];
        }

        public Matrix(double[] values)
        {
            Shape = new[] { values.Length };
            Values = values;
        }

        public int[] Shape { get; }
        public double[] Values { get; }
    }
}

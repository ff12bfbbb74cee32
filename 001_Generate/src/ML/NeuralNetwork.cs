/*
 * Runs a small layer graph. PassForward seeds a name-to-matrix map with the named inputs and
 * evaluates the layers in list order; each layer reads earlier entries by name and stores its
 * result under its own name, and the named outputs are returned. A layer may only read inputs or
 * layers listed before it, or the lookup throws KeyNotFoundException.
 */
using System.Collections.Generic;
using System.Linq;

namespace ML.NeuralNetwork
{
    public class NeuralNetwork
    {
        public List<string> Inputs { get; set; }
        public List<Layer> Layers { get; set; }
        public List<string> Outputs { get; set; }

        public Dictionary<string, Matrix> PassForward(Dictionary<string, Matrix> inputs)
        {
            Dictionary<string, Matrix> values = Inputs.ToDictionary(name => name, name => inputs[name]);
            foreach (Layer layer in Layers)
                values[layer.Name] = layer.Apply(layer.Inputs.Select(name => values[name]).ToList());
            return Outputs.ToDictionary(name => name, name => values[name]);
        }
    }

    public class Layer
    {
        public string Kind { get; set; }
        public string Name { get; set; }
        public List<string> Inputs { get; set; }
        public double[][] Weights { get; set; }
        public double[] Bias { get; set; }

        public Matrix Apply(List<Matrix> inputs)
        {
            switch (Kind)
            {
                case "channel_mean":
                    // Mean over every axis but the last (the channels).
                    int channels = inputs[0].Shape.Last();
                    double[] values = inputs[0].Values;
                    // Values are taken with the channel as the fastest axis: shape [2, 3] with
                    // values [a0, a1, a2, b0, b1, b2] gives [(a0+b0)/2, (a1+b1)/2, (a2+b2)/2].
                    return new Matrix(Enumerable.Range(0, channels)
                        .Select(c => Enumerable.Range(0, values.Length / channels).Average(i => values[i * channels + c])).ToArray());
                case "concat":
                    return new Matrix(inputs.SelectMany(m => m.Values).ToArray());
                case "dense":
                    double[] x = inputs[0].Values;
                    // Each row of Weights is one output: output o is the sum of row[i]·x[i] plus
                    // Bias[o].
                    return new Matrix(Weights.Select((row, o) => row.Select((w, i) => w * x[i]).Sum() + Bias[o]).ToArray());
                default:
                    throw new System.NotSupportedException("Layer kind " + Kind);
            }
        }
    }
}

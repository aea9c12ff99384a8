/*
 * Exposes the sum and average of a double array to Coherent UI through its binding attributes;
 * with LINQ an empty array sums to 0 and Average throws InvalidOperationException.
 */
using Coherent.UI.Binding;
using System.Linq;

[CoherentType]
public class MyMath
{
    [CoherentProperty]
    public double Sum(double[] numbers)
    {
        return numbers.Sum();
    }

    [CoherentProperty]
    public double Average(double[] numbers)
    {
        return numbers.Average();
    }
}

using System;
using System.IO;
using System.Linq;
using Xunit;

// The simulated instruments read one process-wide variable, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Points COLORIMETER_SAMPLE at a sample file the test writes, or at none.</summary>
    public static class SampleFile
    {
        public static double[] Flat(double value)
        {
            return Enumerable.Repeat(value, 43).ToArray();
        }

        public static void Use(double[] sci, double[] sce = null)
        {
            string path = Path.Combine(Path.GetTempPath(), "colorimeter-sample-" + Guid.NewGuid() + ".txt");
            string text = string.Join(" ", sci);
            if (sce != null) text += "\n" + string.Join(",", sce);
            File.WriteAllText(path, text);
            Environment.SetEnvironmentVariable("COLORIMETER_SAMPLE", path);
        }

        public static void None()
        {
            Environment.SetEnvironmentVariable("COLORIMETER_SAMPLE", null);
        }
    }
}

// Stand-in helper shared by every simulated instrument SDK in stubs/: it reads the sample that
// COLORIMETER_SAMPLE names and computes what an instrument reports beside the curve.
// Reflectance 0..1, 360 to 780 nm every 10 nm (43 values); CIE 1931 2-degree observer, D65.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

internal static class ColorimeterSample
{
    public const int Count = 43;

    /// <summary>Reads the sample: false when the variable is unset or the file unreadable (no instrument).</summary>
    public static bool TryRead(out double[] sci, out double[] sce)
    {
        sci = sce = null;
        try
        {
            string[] lines = File.ReadAllLines(Environment.GetEnvironmentVariable("COLORIMETER_SAMPLE"))
                .Where(l => l.Trim().Length > 0).ToArray();
            sci = Parse(lines[0]);
            sce = lines.Length > 1 ? Parse(lines[1]) : sci;
            return true;
        }
        catch (Exception)
        {
            sci = sce = null;
            return false;
        }
    }

    /// <summary>Whether an instrument is attached: the sample can be read.</summary>
    public static bool Attached()
    {
        double[] sci, sce;
        return TryRead(out sci, out sce);
    }

    private static double[] Parse(string line)
    {
        double[] values = line.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        if (values.Length != Count) throw new FormatException("expected " + Count + " values");
        return values;
    }

    /// <summary>The part of a curve from start to end nm.</summary>
    public static double[] Range(double[] curve, int start, int end)
    {
        return curve.Skip((start - 360) / 10).Take((end - start) / 10 + 1).ToArray();
    }

    /// <summary>X, Y, Z, L*, a*, b* of a 43-value curve; a perfect white gives Y = 100 and L* = 100.</summary>
    public static double[] Colorimetry(double[] curve)
    {
        double x = 0, y = 0, z = 0, xn = 0, yn = 0, zn = 0;
        for (int i = 0; i < Count; i++)
        {
            x += D65[i] * Cmf[i, 0] * curve[i];
            y += D65[i] * Cmf[i, 1] * curve[i];
            z += D65[i] * Cmf[i, 2] * curve[i];
            xn += D65[i] * Cmf[i, 0];
            yn += D65[i] * Cmf[i, 1];
            zn += D65[i] * Cmf[i, 2];
        }
        double k = 100 / yn;
        x *= k; y *= k; z *= k; xn *= k; zn *= k;
        double fx = F(x / xn), fy = F(y / 100), fz = F(z / zn);
        return new[] { x, y, z, 116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz) };
    }

    private static double F(double t)
    {
        return t > 216.0 / 24389 ? Math.Cbrt(t) : (24389.0 / 27 * t + 16) / 116;
    }

    /// <summary>CIE standard illuminant D65, relative spectral power, 360 to 780 nm.</summary>
    private static readonly double[] D65 =
    {
        46.6383, 52.0891, 49.9755, 54.6482, 82.7549, 91.486, 93.4318, 86.6823, 104.865, 117.008,
        117.812, 114.861, 115.923, 108.811, 109.354, 107.802, 104.790, 107.689, 104.405, 104.046,
        100.000, 96.3342, 95.788, 88.6856, 90.0062, 89.5991, 87.6987, 83.2886, 83.6992, 80.0268,
        80.2146, 82.2778, 78.2842, 69.7213, 71.6091, 74.349, 61.604, 69.8856, 75.087, 63.5927,
        46.4182, 66.8054, 63.3828,
    };

    /// <summary>CIE 1931 2-degree colour-matching functions x̄, ȳ, z̄, 360 to 780 nm.</summary>
    private static readonly double[,] Cmf =
    {
        { 0.0001299, 0.000003917, 0.0006061 }, { 0.0004149, 0.00001239, 0.001946 },
        { 0.001368, 0.000039, 0.00645 }, { 0.004243, 0.00012, 0.02005 }, { 0.01431, 0.000396, 0.06785 },
        { 0.04351, 0.00121, 0.2074 }, { 0.13438, 0.004, 0.6456 }, { 0.2839, 0.0116, 1.3856 },
        { 0.34828, 0.023, 1.74706 }, { 0.3362, 0.038, 1.77211 }, { 0.2908, 0.06, 1.6692 },
        { 0.19536, 0.09098, 1.28764 }, { 0.09564, 0.13902, 0.81295 }, { 0.03201, 0.20802, 0.46518 },
        { 0.0049, 0.323, 0.272 }, { 0.0093, 0.503, 0.1582 }, { 0.06327, 0.71, 0.07825 },
        { 0.1655, 0.862, 0.04216 }, { 0.2904, 0.954, 0.0203 }, { 0.43345, 0.99495, 0.00875 },
        { 0.5945, 0.995, 0.0039 }, { 0.7621, 0.952, 0.0021 }, { 0.9163, 0.87, 0.00165 },
        { 1.0263, 0.757, 0.0011 }, { 1.0622, 0.631, 0.0008 }, { 1.0026, 0.503, 0.00034 },
        { 0.85445, 0.381, 0.00019 }, { 0.6424, 0.265, 0.00005 }, { 0.4479, 0.175, 0.00002 },
        { 0.2835, 0.107, 0 }, { 0.1649, 0.061, 0 }, { 0.0874, 0.032, 0 }, { 0.04677, 0.017, 0 },
        { 0.0227, 0.00821, 0 }, { 0.011359, 0.004102, 0 }, { 0.00579, 0.002091, 0 },
        { 0.002899, 0.001047, 0 }, { 0.00144, 0.00052, 0 }, { 0.00069, 0.000249, 0 },
        { 0.000332, 0.00012, 0 }, { 0.000166, 0.00006, 0 }, { 0.0000831, 0.00003, 0 },
        { 0.0000415, 0.000015, 0 },
    };
}

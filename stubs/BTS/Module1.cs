// Stand-in for the native half of BtsComm (the YS60 instrument and its native SDK), which cannot
// be had here. It simulates one instrument on the sample that COLORIMETER_SAMPLE names
// (see stubs/ColorimeterSample.cs) and answers with the numbers of BtsComm.ErrorCode.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BTS
{
    /// <summary>The native instrument object: 4 bytes, a handle into Module1's table.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct Spectrophotometer
    {
        public int Handle;
    }

    /// <summary>Same member order as BtsComm.MeasurementParameter.</summary>
    internal enum MeasurementParameter
    {
        TransmissionFlag,
        ScMode,
        LensSwitchMode,
        LensPosition,
        MeasurementAperture,
        UvMode,
        StandardIlluminant,
        StandardObserver,
        ColorSpace,
        ColorDiffFormula,
        ColorIndex,
    }
}

internal static unsafe class Module1
{
    private const int NoError = 0, DeviceNotFound = 1, DeviceNotOpen = 3, StorageIsFull = 13, InvalidArgument = 16;
    private const int Capacity = 100;

    /// <summary>How many values each MeasurementParameter takes (its enum's member count).</summary>
    private static readonly int[] ParameterValues = { 2, 4, 2, 4, 4, 4, 18, 2, 10, 8, 12 };

    private class Device
    {
        public bool Open;
        public uint NextId = 1;
        public readonly List<uint> Standards = new List<uint>();
    }

    private static readonly Dictionary<int, Device> devices = new Dictionary<int, Device>();
    private static int lastHandle;

    public static void* @new(uint size)
    {
        return NativeMemory.AllocZeroed(size);
    }

    public static void delete(void* p, uint size)
    {
        NativeMemory.Free(p);
    }

    /// <summary>Constructs the object in place.</summary>
    public static void Construct(BTS.Spectrophotometer* p)
    {
        lock (devices)
        {
            p->Handle = ++lastHandle;
            devices[p->Handle] = new Device();
        }
    }

    /// <summary>Destroys the object in place.</summary>
    public static void Dispose(BTS.Spectrophotometer* p)
    {
        lock (devices) devices.Remove(p->Handle);
    }

    private static Device Get(BTS.Spectrophotometer* p)
    {
        lock (devices) return devices[p->Handle];
    }

    public static int open(BTS.Spectrophotometer* p)
    {
        if (!ColorimeterSample.Attached()) return DeviceNotFound;
        Get(p).Open = true;
        return NoError;
    }

    public static void Close(BTS.Spectrophotometer* p)
    {
        Get(p).Open = false;
    }

    public static bool IsOpen(BTS.Spectrophotometer* p)
    {
        return Get(p).Open;
    }

    public static int getDeviceInfo(BTS.Spectrophotometer* p, out string model, out string optical, out string sn,
        out string softwareVersion, out string hardwareVersion, out string whiteBoardNumber, out string blackBucketNumber)
    {
        model = "YS60";
        optical = "D/8";
        sn = "SIM00001";
        softwareVersion = "1.0";
        hardwareVersion = "1.0";
        whiteBoardNumber = "WB00001";
        blackBucketNumber = "BB00001";
        return Get(p).Open ? NoError : DeviceNotOpen;
    }

    public static int calibrate(BTS.Spectrophotometer* p, bool white)
    {
        return ColorimeterSample.Attached() ? NoError : DeviceNotFound;
    }

    /// <summary>
    /// Measures the sample as a new standard. Each of sci and sce receives 43 reflectances
    /// followed by X, Y, Z, L*, a*, b*.
    /// </summary>
    public static int measureStandard(BTS.Spectrophotometer* p, uint* id, double* sci, double* sce)
    {
        Device device = Get(p);
        double[] sciCurve, sceCurve;
        if (!ColorimeterSample.TryRead(out sciCurve, out sceCurve)) return DeviceNotFound;
        if (device.Standards.Count >= Capacity) return StorageIsFull;
        Fill(sci, sciCurve);
        Fill(sce, sceCurve);
        *id = device.NextId++;
        device.Standards.Add(*id);
        return NoError;
    }

    private static void Fill(double* target, double[] curve)
    {
        double[] colorimetry = ColorimeterSample.Colorimetry(curve);
        for (int i = 0; i < curve.Length; i++) target[i] = curve[i];
        for (int i = 0; i < colorimetry.Length; i++) target[curve.Length + i] = colorimetry[i];
    }

    /// <summary>uint.MaxValue deletes every record.</summary>
    public static int deleteStandard(BTS.Spectrophotometer* p, uint standardId)
    {
        List<uint> standards = Get(p).Standards;
        if (standardId == uint.MaxValue) standards.Clear();
        else if (!standards.Remove(standardId)) return InvalidArgument;
        return NoError;
    }

    public static int deleteStandardByIndex(BTS.Spectrophotometer* p, uint standardIndex)
    {
        List<uint> standards = Get(p).Standards;
        if (standardIndex >= standards.Count) return InvalidArgument;
        standards.RemoveAt((int)standardIndex);
        return NoError;
    }

    /// <summary>The simulated instrument measures no samples, so only "delete all" succeeds.</summary>
    public static int deleteSample(BTS.Spectrophotometer* p, uint standardId, uint sampleIndex)
    {
        return standardId == uint.MaxValue && sampleIndex == uint.MaxValue ? NoError : InvalidArgument;
    }

    public static int setMeasurementParameter(BTS.Spectrophotometer* p, BTS.MeasurementParameter param, byte value)
    {
        return value < ParameterValues[(int)param] ? NoError : InvalidArgument;
    }

    public static void __ExceptionPtrCopy(void* dest, void* src)
    {
        *(long*)dest = src == null ? 0 : *(long*)src;
    }

    public static void __ExceptionPtrDestroy(void* p)
    {
        *(long*)p = 0;
    }
}

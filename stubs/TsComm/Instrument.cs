// Stand-in for the TsComm SDK (ST60/ST70 series), which no registry serves: it simulates the
// instrument on the sample that COLORIMETER_SAMPLE names (stubs/ColorimeterSample.cs). While it is
// open, a rewrite of the sample file counts as a press of the instrument's measure key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace TsComm
{
    public enum ErrorCode
    {
        Success,
        DeviceNotFound,
        Busy,
        DeviceStorageFull,
        InvalidArgument,
    }

    public enum MeasurementParameter
    {
        SpecularComponentIncluded,
    }

    public enum ScMode
    {
        SCIAndSCE,
    }

    public class DeviceInfo
    {
        public string Model { get; set; }
        public string Sn { get; set; }
    }

    public class ColorData
    {
        public double L { get; set; }
        public double a { get; set; }
        public double b { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        /// <summary>360 to 780 nm every 10 nm, 0 to 1.</summary>
        public double[] SpectralData { get; set; }
    }

    /// <summary>A reading; a trial when the measure key was pressed on the instrument.</summary>
    public class Record
    {
        public uint Id { get; set; }
        public ColorData Sci { get; set; }
        public ColorData Sce { get; set; }
    }

    public class StandardRecord : Record
    {
    }

    public class Instrument
    {
        /// <summary>How many standards the instrument stores.</summary>
        public const int Capacity = 100;

        private readonly List<StandardRecord> standards = new List<StandardRecord>();
        private uint nextId = 1;
        private Timer keyWatch;
        private DateTime sampleWritten;

        public event Action<Record> MeasurementResultReceived;

        public bool IsOpen { get; private set; }

        public ErrorCode Open()
        {
            Close();
            if (!ColorimeterSample.Attached()) return ErrorCode.DeviceNotFound;
            IsOpen = true;
            sampleWritten = SampleWritten();
            keyWatch = new Timer(_ => WatchKey(), null, 200, 200);
            return ErrorCode.Success;
        }

        public ErrorCode OpenByBleDongle()
        {
            return OpenByBleDongle(null, null);
        }

        /// <summary>null port or MAC: find them.</summary>
        public ErrorCode OpenByBleDongle(string port, string mac)
        {
            // port and mac are ignored and Open is called instead, so any values connect while the
            // sample is readable, unlike the TsComm SDK, which connects through the given dongle
            // port to the given device.
            return Open();
        }

        public void Close()
        {
            IsOpen = false;
            keyWatch?.Dispose();
            keyWatch = null;
        }

        public ErrorCode GetDeviceInfo(out DeviceInfo info)
        {
            info = null;
            if (!IsOpen || !ColorimeterSample.Attached()) return ErrorCode.DeviceNotFound;
            info = new DeviceInfo { Model = "ST70", Sn = "SIM00001" };
            return ErrorCode.Success;
        }

        public ErrorCode SetMeasurementParameter(MeasurementParameter param, object value)
        {
            return IsOpen ? ErrorCode.Success : ErrorCode.DeviceNotFound;
        }

        public ErrorCode MeasureStandard(out StandardRecord record)
        {
            record = null;
            if (!IsOpen) return ErrorCode.DeviceNotFound;
            lock (standards)
            {
                if (standards.Count >= Capacity) return ErrorCode.DeviceStorageFull;
                record = Measure<StandardRecord>();
                if (record == null) return ErrorCode.DeviceNotFound;
                standards.Add(record);
            }
            return ErrorCode.Success;
        }

        /// <summary>count stored standards from start, oldest first.</summary>
        public ErrorCode UploadStandards(out StandardRecord[] records, int start, int count)
        {
            records = null;
            if (!IsOpen) return ErrorCode.DeviceNotFound;
            lock (standards) records = standards.Skip(start).Take(count).ToArray();
            return ErrorCode.Success;
        }

        public ErrorCode DeleteStandard(uint id)
        {
            if (!IsOpen) return ErrorCode.DeviceNotFound;
            lock (standards)
                return standards.RemoveAll(s => s.Id == id) > 0 ? ErrorCode.Success : ErrorCode.InvalidArgument;
        }

        private T Measure<T>() where T : Record, new()
        {
            double[] sci, sce;
            if (!ColorimeterSample.TryRead(out sci, out sce)) return null;
            return new T { Id = nextId++, Sci = ToColorData(sci), Sce = ToColorData(sce) };
        }

        private static ColorData ToColorData(double[] curve)
        {
            double[] c = ColorimeterSample.Colorimetry(curve);
            return new ColorData { X = c[0], Y = c[1], Z = c[2], L = c[3], a = c[4], b = c[5], SpectralData = curve };
        }

        private static DateTime SampleWritten()
        {
            try { return File.GetLastWriteTimeUtc(Environment.GetEnvironmentVariable("COLORIMETER_SAMPLE")); }
            catch (Exception) { return DateTime.MinValue; }
        }

        private void WatchKey()
        {
            DateTime written = SampleWritten();
            if (written == sampleWritten) return;
            sampleWritten = written;
            Record trial;
            lock (standards) trial = Measure<Record>();
            if (trial != null && IsOpen) MeasurementResultReceived?.Invoke(trial);
        }
    }
}

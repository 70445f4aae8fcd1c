// Stand-in for Konica Minolta's colour management SDK (the CM-23d), which no registry serves: it
// simulates the instrument on port 3 measuring the sample that COLORIMETER_SAMPLE names
// (stubs/ColorimeterSample.cs). It wants a zero and then a white calibration before its first
// measurement, and reports 400 to 700 nm every 10 nm in percent.
using System.Collections.Generic;
using System.Linq;

namespace Konicaminolta
{
    public enum MeasCondMode
    {
        SCI,
    }

    public enum MeasCondScie
    {
        SCI_SCE_Both,
    }

    public enum CalStatus
    {
        Completed,
        NotPerformed,
        ReplacedWhiteTable,
        UserSingleCalibration,
    }

    public enum MeasStatus
    {
        NoMeas,
    }

    public enum MeasDataType
    {
        SCI,
        SCE,
    }

    public enum ColorSpace
    {
        L_a_b,
    }

    public class ReturnMessage
    {
        public const int Normal = 0, NotConnected = 1, NotCalibrated = 2, NoData = 3;

        public int errorCode;

        public bool IsNormalCode()
        {
            return errorCode == Normal;
        }
    }

    public class InstrumentInfoEx
    {
        public string Name;
        public int WaveLengthStart;
        public int WaveLengthEnd;
        public int WaveLengthPitch;
    }

    public class MeasDataColor
    {
        public ColorSpace color;
        /// <summary>L*, a*, b* per specular component.</summary>
        public Dictionary<MeasDataType, double[]> data = new Dictionary<MeasDataType, double[]>();
    }

    public class ColorManagementMISDK
    {
        /// <summary>The port the simulated CM-23d answers on.</summary>
        public const int InstrumentPort = 3;

        private static readonly ColorManagementMISDK instance = new ColorManagementMISDK();
        private bool connected;
        private CalStatus calibration = CalStatus.NotPerformed;
        private double[] sci, sce;

        public static ColorManagementMISDK GetInstance()
        {
            return instance;
        }

        private static ReturnMessage Reply(int errorCode)
        {
            return new ReturnMessage { errorCode = errorCode };
        }

        private ReturnMessage Check(int port)
        {
            return Reply(connected && port == InstrumentPort ? ReturnMessage.Normal : ReturnMessage.NotConnected);
        }

        public ReturnMessage Connect(int port)
        {
            connected = port == InstrumentPort && ColorimeterSample.Attached();
            return Check(port);
        }

        public ReturnMessage DisConnect(int port)
        {
            ReturnMessage ret = Check(port);
            if (ret.IsNormalCode()) connected = false;
            return ret;
        }

        public ReturnMessage GetInstrumentInfo(out InstrumentInfoEx info, int port)
        {
            info = new InstrumentInfoEx { Name = "CM-23d", WaveLengthStart = 400, WaveLengthEnd = 700, WaveLengthPitch = 10 };
            return Check(port);
        }

        public ReturnMessage SetMeasurementMode(MeasCondMode mode, int port)
        {
            // The mode is ignored and only the port and connection are checked here, unlike the
            // vendor SDK, which applies the measurement mode to the instrument.
            return Check(port);
        }

        public ReturnMessage SetSpecularComponent(MeasCondScie scie, int port)
        {
            return Check(port);
        }

        public ReturnMessage GetCalibrationStatus(ref CalStatus status, int port)
        {
            status = calibration;
            return Check(port);
        }

        public ReturnMessage PerformZeroCalibration(int port)
        {
            ReturnMessage ret = Check(port);
            if (ret.IsNormalCode()) calibration = CalStatus.ReplacedWhiteTable;
            return ret;
        }

        public ReturnMessage PerformWhiteCalibration(int port)
        {
            ReturnMessage ret = Check(port);
            if (!ret.IsNormalCode()) return ret;
            if (calibration == CalStatus.NotPerformed) return Reply(ReturnMessage.NotCalibrated);
            calibration = CalStatus.Completed;
            return ret;
        }

        public ReturnMessage PerformUserCalibration(int port)
        {
            return Check(port);
        }

        public ReturnMessage PerformMeasurement(int port)
        {
            ReturnMessage ret = Check(port);
            if (!ret.IsNormalCode()) return ret;
            if (calibration != CalStatus.Completed) return Reply(ReturnMessage.NotCalibrated);
            if (!ColorimeterSample.TryRead(out sci, out sce)) return Reply(ReturnMessage.NotConnected);
            return ret;
        }

        public ReturnMessage PollingMeasurement(ref MeasStatus status, int port)
        {
            status = MeasStatus.NoMeas;
            return Check(port);
        }

        public ReturnMessage ReadAllLatestData(MeasDataColor data, int port)
        {
            ReturnMessage ret = Check(port);
            if (!ret.IsNormalCode()) return ret;
            if (sci == null) return Reply(ReturnMessage.NoData);
            data.data[MeasDataType.SCI] = ColorimeterSample.Colorimetry(sci).Skip(3).ToArray();
            data.data[MeasDataType.SCE] = ColorimeterSample.Colorimetry(sce).Skip(3).ToArray();
            return ret;
        }

        public ReturnMessage ReadAllLatestData(ref Dictionary<MeasDataType, List<double>> data, int port)
        {
            ReturnMessage ret = Check(port);
            if (!ret.IsNormalCode()) return ret;
            if (sci == null) return Reply(ReturnMessage.NoData);
            data[MeasDataType.SCI] = ColorimeterSample.Range(sci, 400, 700).Select(v => v * 100).ToList();
            data[MeasDataType.SCE] = ColorimeterSample.Range(sce, 400, 700).Select(v => v * 100).ToList();
            return ret;
        }
    }
}

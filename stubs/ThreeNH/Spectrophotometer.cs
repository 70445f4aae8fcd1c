// Stand-in for the ThreeNH SDK (YS30 series), which no registry serves: it simulates the instrument
// on the sample that COLORIMETER_SAMPLE names (stubs/ColorimeterSample.cs). Its enums and result
// structs are the project's own, in bradelio/src/ThreeNH/ThreeNH.cs.
namespace ThreeNH
{
    public class BleSlaveDevice
    {
        public string MAC;
        public string Name;
    }

    public class Reflectance
    {
        /// <summary>360 to 780 nm every 10 nm, 0 to 1.</summary>
        public double[] reflectances;
    }

    public class MeasureResult
    {
        public Reflectance sci;
        public Reflectance sce;
    }

    public class Spectrophotometer
    {
        private const string SimulatedMac = "00:00:00:00:00:01";
        private bool open;

        public ErrorCode Open()
        {
            if (!ColorimeterSample.Attached()) return ErrorCode.DeviceNotFound;
            open = true;
            return ErrorCode.Success;
        }

        public ErrorCode OpenDeviceByBleDongle(string port, string mac)
        {
            if (!ColorimeterSample.Attached() || mac != SimulatedMac) return ErrorCode.DeviceNotFound;
            open = true;
            return ErrorCode.Success;
        }

        public static ErrorCode ScanBleSlaves(string port, out BleSlaveDevice[] devices)
        {
            devices = ColorimeterSample.Attached()
                ? new[] { new BleSlaveDevice { MAC = SimulatedMac, Name = "YS3060" } }
                : new BleSlaveDevice[0];
            return ErrorCode.Success;
        }

        public void Close()
        {
            open = false;
        }

        public bool IsOpen()
        {
            return open;
        }

        /// <summary>
        /// uvFlag is ignored here and specularComponent only decides which of sci and sce is null,
        /// unlike the ThreeNH SDK, which passes the UV setting to the instrument.
        /// </summary>
        public ErrorCode Measure(out MeasureResult result, UVFlag uvFlag, SpecularComponent specularComponent)
        {
            result = null;
            if (!open) return ErrorCode.DeviceClosed;
            double[] sci, sce;
            if (!ColorimeterSample.TryRead(out sci, out sce)) return ErrorCode.DeviceNotFound;
            result = new MeasureResult
            {
                sci = specularComponent == SpecularComponent.SCE ? null : new Reflectance { reflectances = sci },
                sce = specularComponent == SpecularComponent.SCI ? null : new Reflectance { reflectances = sce },
            };
            return ErrorCode.Success;
        }

        /// <summary>Computes L*a*b* for D65 and the 2-degree observer, the only pair simulated.</summary>
        public static CIELab CalculateCIELab(Reflectance data, StandardIlluminant illuminant, StandardObserver observer)
        {
            if (illuminant != StandardIlluminant.D65 || observer != StandardObserver.Degree2)
                throw new System.NotSupportedException("only D65 and the 2-degree observer are simulated");
            double[] c = ColorimeterSample.Colorimetry(data.reflectances);
            return new CIELab { L = c[3], a = c[4], b = c[5] };
        }
    }
}

/*
 * Wraps one native spectrophotometer object, reached through a raw pointer, and returns each
 * native status as an ErrorCode. Open first calls Close on any earlier object, then allocates and
 * constructs a new one and keeps it only if opening succeeds. Close closes, disposes and frees
 * that object, then nulls the pointer. Every other operation returns DeviceNotOpen unless IsOpen
 * is true, makes one Module1 call, then calls GC.KeepAlive(this) so the finalizer cannot run Close
 * while native code still uses the pointer. Dispose and the finalizer both end in Close.
 */
using System;
using System.Runtime.InteropServices;

namespace BtsComm
{
    /// <summary>
    /// 测色仪器
    /// </summary>
    public class Instrument : IDisposable
    {
        /// <summary>
        /// Null means no native object is held. Every public call but Close checks IsOpen before
        /// this pointer reaches native code; Close only checks that it is set.
        /// </summary>
        unsafe BTS.Spectrophotometer* spectrophotometer_;

        /// <summary>
        /// 波长的最小值
        /// </summary>
        public static int WaveLengthMin = 360;

        /// <summary>
        /// 波长的最大值
        /// </summary>
        public static int WaveLengthMax = 780;

        /// <summary>
        /// 波长的步长
        /// </summary>
        public static int WaveLengthInterval = 10;

        /// <summary>
        /// 光谱数据的个数
        /// </summary>
        /// <remarks>(780 - 360)/ 10 + 1 = 43</remarks>
        public static int SpectralDataCount = (WaveLengthMax - WaveLengthMin) / WaveLengthInterval + 1;

        /// <summary>
        /// 构造
        /// </summary>
        public unsafe Instrument()
        {
            // A null pointer makes IsOpen false and makes Close and the finalizer do nothing until
            // Open succeeds.
            this.spectrophotometer_ = null;
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization. It
        /// releases a native object that is still held.
        /// </summary>
        ~Instrument()
        {
            OnFinalize();
        }

        /// <summary>
        /// 析构
        /// </summary>
        private unsafe void OnFinalize()
        {
            // Acts only while a native object is held, so a repeated call does nothing.
            if (spectrophotometer_ != default(BTS.Spectrophotometer*))
            {
                Close();
            }
        }

        /// <summary>
        /// 关闭测色仪器
        /// </summary>
        public unsafe void Close()
        {
            // A native object whose connection was lost is released too, not only an open one.
            if (spectrophotometer_ != default(BTS.Spectrophotometer*))
            {
                // The steps run in order: close the connection, dispose the object, free its
                // memory. Nulling the pointer afterwards makes any later Close, Dispose or
                // finalizer pass skip this block.
                Module1.Close(spectrophotometer_);
                Module1.Dispose(spectrophotometer_);
                Module1.delete(spectrophotometer_, 4u);

                spectrophotometer_ = null;
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// 是否打开了测色仪器
        /// </summary>
        public unsafe bool IsOpen
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool result;
                BTS.Spectrophotometer* pBts = spectrophotometer_;
                // The null test comes first, so Module1.IsOpen never receives a null pointer. A
                // native object whose connection dropped counts as not open.
                if (pBts != default(BTS.Spectrophotometer*) && Module1.IsOpen(pBts))
                {
                    result = true;
                }
                else
                {
                    result = false;
                }

                GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// 打开测色仪器
        /// </summary>
        public unsafe ErrorCode Open()
        {
            // A second Open first releases the earlier object, so at most one native object is
            // held at a time.
            Close();
            BTS.Spectrophotometer* pBts = (BTS.Spectrophotometer*)Module1.@new(4u);
            Module1.Construct(pBts);
            // The native code is cast straight to ErrorCode. A value that no member names keeps
            // its number.
            ErrorCode result = (ErrorCode)Module1.open(pBts);
            if (result == ErrorCode.NoError)
            {
                // The pointer is stored only on success, so IsOpen stays false after a failed
                // open.
                spectrophotometer_ = pBts;
            }
            else
            {
                // A failed open leaves no native object behind.
                Module1.Dispose(pBts);
                Module1.delete(pBts, 4u);
            }

            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// 获取设备详细信息
        /// </summary>
        public unsafe ErrorCode GetDeviceInfo(out DeviceInfo deviceInfo)
        {
            // Null is assigned first so the out value is defined on every failure path, including
            // DeviceNotOpen.
            deviceInfo = null;
            if (!IsOpen)
            {
                return ErrorCode.DeviceNotOpen;
            }

            string model, optical, sn, softwareVersion, hardwareVersion, whiteBoardNumber, blackBucketNumber;
            ErrorCode result = (ErrorCode)Module1.getDeviceInfo(spectrophotometer_, out model, out optical, out sn,
                out softwareVersion, out hardwareVersion, out whiteBoardNumber, out blackBucketNumber);
            if (result == ErrorCode.NoError)
            {
                // Built only on NoError. The seven strings returned by the native call are copied
                // in unchanged.
                deviceInfo = new DeviceInfo
                {
                    Model = model,
                    Optical = optical,
                    Sn = sn,
                    SoftwareVersion = softwareVersion,
                    HardwareVersion = hardwareVersion,
                    WhiteBoardNumber = whiteBoardNumber,
                    BlackBucketNumber = blackBucketNumber
                };
            }

            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// 测量标样
        /// </summary>
        public unsafe ErrorCode MeasureStandard(out StandardRecord record)
        {
            record = null;
            if (!IsOpen)
            {
                return ErrorCode.DeviceNotOpen;
            }

            // Each buffer takes the spectral data followed by X, Y, Z, L, a, b.
            uint id;
            // Each buffer holds 43 + 6 = 49 doubles on the stack and is freed when the method
            // returns, so ToColorData has to copy the values out, as it does, before the record is
            // returned.
            double* sci = stackalloc double[SpectralDataCount + 6];
            double* sce = stackalloc double[SpectralDataCount + 6];
            ErrorCode result = (ErrorCode)Module1.measureStandard(spectrophotometer_, &id, sci, sce);
            if (result == ErrorCode.NoError)
            {
                record = new StandardRecord
                {
                    Id = id,
                    DateTime = DateTime.Now,
                    Sci = ToColorData(sci),
                    Sce = ToColorData(sce)
                };
            }

            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Copies the first SpectralDataCount values into a new array, then reads the next six as
        /// X, Y, Z, L, a, b. With 43 points, c starts at index 43, so X = values[43] and b =
        /// values[48].
        /// </summary>
        private static unsafe ColorData ToColorData(double* values)
        {
            double[] spectralData = new double[SpectralDataCount];
            for (int i = 0; i < SpectralDataCount; i++)
            {
                spectralData[i] = values[i];
            }

            double* c = values + SpectralDataCount;
            return new ColorData { SpectralData = spectralData, X = c[0], Y = c[1], Z = c[2], L = c[3], a = c[4], b = c[5] };
        }

        public unsafe ErrorCode CalibrateWhite()
        {
            if (!IsOpen)
            {
                return ErrorCode.DeviceNotOpen;
            }

            // The flag chooses the reference: true calibrates white and false, in CalibrateBlack,
            // calibrates black.
            ErrorCode result = (ErrorCode)Module1.calibrate(spectrophotometer_, true);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe ErrorCode CalibrateBlack()
        {
            if (!IsOpen)
            {
                return ErrorCode.DeviceNotOpen;
            }

            ErrorCode result = (ErrorCode)Module1.calibrate(spectrophotometer_, false);
            GC.KeepAlive(this);
            return result;
        }


        public unsafe ErrorCode DeleteStandard(uint standardId)
        {
            if (!IsOpen)
            {
                return ErrorCode.DeviceNotOpen;
            }

            ErrorCode result = (ErrorCode)Module1.deleteStandard(spectrophotometer_, standardId);
            GC.KeepAlive(this);
            return result;
        }


        public unsafe ErrorCode DeleteStandardByIndex(uint standardIndex)
        {
            if (!IsOpen)
            {
                return ErrorCode.DeviceNotOpen;
            }

            ErrorCode result = (ErrorCode)Module1.deleteStandardByIndex(spectrophotometer_, standardIndex);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe ErrorCode DeleteAllRecords()
        {
            if (!IsOpen)
            {
                return ErrorCode.DeviceNotOpen;
            }

            // Makes the same native call as DeleteStandard, with uint.MaxValue as the id, so
            // DeleteStandard(uint.MaxValue) does exactly the same thing.
            ErrorCode result = (ErrorCode)Module1.deleteStandard(spectrophotometer_, uint.MaxValue);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe ErrorCode DeleteAllSamples()
        {
            if (!IsOpen)
            {
                return ErrorCode.DeviceNotOpen;
            }

            // Both the standard id and the sample index are uint.MaxValue here, the same call
            // DeleteSample makes with those two values.
            ErrorCode result = (ErrorCode)Module1.deleteSample(spectrophotometer_, uint.MaxValue,
                uint.MaxValue);
            GC.KeepAlive(this);
            return result;
        }


        public unsafe ErrorCode DeleteSample(uint standardId, uint sampleIndex)
        {
            if (!IsOpen)
            {
                return ErrorCode.DeviceNotOpen;
            }

            ErrorCode result = (ErrorCode)Module1.deleteSample(spectrophotometer_, standardId, sampleIndex);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// The value is converted before IsOpen is checked, so an unknown param throws
        /// ArgumentOutOfRangeException even while closed. A null value fails on unboxing, and a
        /// value of another type such as a string throws InvalidCastException. Each enum is sent as
        /// its ordinal in one byte: ScMode.SCE gives 1, StandardIlluminant.F12 gives 17, and
        /// TransmissionFlag true gives 1.
        /// </summary>
        public unsafe ErrorCode SetMeasurementParameter(MeasurementParameter param, object value)
        {
            byte byteValue;
            switch (param)
            {
                case MeasurementParameter.TransmissionFlag:
                    byteValue = ((bool)value ? (byte) 1 : (byte) 0);
                    break;
                case MeasurementParameter.ScMode:
                    byteValue = (byte) ((ScMode) value);
                    break;
                case MeasurementParameter.LensSwitchMode:
                    byteValue = (byte) ((LensSwitchMode) value);
                    break;
                case MeasurementParameter.LensPosition:
                    byteValue = (byte) ((LensPos) value);
                    break;
                case MeasurementParameter.MeasurementAperture:
                    byteValue = (byte) ((Aperture) value);
                    break;
                case MeasurementParameter.UvMode:
                    byteValue = (byte) ((UvMode) value);
                    break;
                case MeasurementParameter.StandardIlluminant:
                    byteValue = (byte) ((StandardIlluminant) value);
                    break;
                case MeasurementParameter.StandardObserver:
                    byteValue = (byte) ((StandardObserver) value);
                    break;
                case MeasurementParameter.ColorSpace:
                    byteValue = (byte) ((ColorSpace) value);
                    break;
                case MeasurementParameter.ColorDiffFormula:
                    byteValue = (byte) ((ColorDiffFormula) value);
                    break;
                case MeasurementParameter.ColorIndex:
                    byteValue = (byte) ((ColorIndex) value);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("param");
            }

            if (!IsOpen)
            {
                return ErrorCode.DeviceNotOpen;
            }

            // The parameter is cast to the native enum by numeric value, so the member order of
            // MeasurementParameter decides which native parameter is set.
            ErrorCode result = (ErrorCode)Module1.setMeasurementParameter(spectrophotometer_,
                (BTS.MeasurementParameter)param, byteValue);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Releases only when disposing is true. The finalizer path goes through OnFinalize
        /// instead.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                if (spectrophotometer_ != default(BTS.Spectrophotometer*))
                {
                    Close();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Close has already run, so finalization is suppressed and the finalizer will not
            // repeat it.
            GC.SuppressFinalize(this);
        }
    }
}

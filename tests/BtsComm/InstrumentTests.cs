/*
 * Tests for BtsComm.Instrument, which reads the sample file that SampleFile points it at. A
 * measured standard carries the file's SCI and SCE spectra and their colorimetry. A closed
 * instrument refuses each call with DeviceNotOpen and null out values. Open with no sample gives
 * DeviceNotFound. A parameter value of the wrong type throws before the open check. A standard can
 * be deleted only once, by id or by index.
 */
using System;
using BtsComm;
using Xunit;

namespace Tests.BtsComm
{
    public class InstrumentTests
    {
        [Fact]
        public void MeasureStandard_ReadsTheSample()
        {
            // The SCE spectrum is kept apart from the SCI one (0.5 against 1.0), so the test can
            // tell which record got which line of the file.
            double[] sce = SampleFile.Flat(0.5);
            SampleFile.Use(SampleFile.Flat(1.0), sce);
            using var instrument = new Instrument();
            Assert.Equal(ErrorCode.NoError, instrument.Open());

            Assert.Equal(ErrorCode.NoError, instrument.MeasureStandard(out StandardRecord record));

            Assert.Equal(SampleFile.Flat(1.0), record.Sci.SpectralData);
            Assert.Equal(sce, record.Sce.SpectralData);
            // A flat reflectance of 1.0 is a perfect white: Y = 100, L* = 100 and a* = b* = 0, to
            // two decimals.
            Assert.Equal(100, record.Sci.Y, 2);
            Assert.Equal(100, record.Sci.L, 2);
            Assert.Equal(0, record.Sci.a, 2);
            Assert.Equal(0, record.Sci.b, 2);
            // At half the reflectance, SCE comes out darker than the SCI white.
            Assert.True(record.Sce.L < record.Sci.L);
        }

        [Fact]
        public void EveryCall_OnAClosedInstrument_ReturnsDeviceNotOpen()
        {
            SampleFile.Use(SampleFile.Flat(0.5));
            var instrument = new Instrument();

            Assert.False(instrument.IsOpen);
            Assert.Equal(ErrorCode.DeviceNotOpen, instrument.GetDeviceInfo(out DeviceInfo info));
            // Refused calls also set their out values to null, not to an empty record.
            Assert.Null(info);
            Assert.Equal(ErrorCode.DeviceNotOpen, instrument.MeasureStandard(out StandardRecord record));
            Assert.Null(record);
            Assert.Equal(ErrorCode.DeviceNotOpen, instrument.CalibrateWhite());
            Assert.Equal(ErrorCode.DeviceNotOpen, instrument.CalibrateBlack());
            Assert.Equal(ErrorCode.DeviceNotOpen, instrument.DeleteStandard(1));
            Assert.Equal(ErrorCode.DeviceNotOpen, instrument.DeleteStandardByIndex(0));
            Assert.Equal(ErrorCode.DeviceNotOpen, instrument.DeleteAllRecords());
            Assert.Equal(ErrorCode.DeviceNotOpen, instrument.DeleteAllSamples());
            Assert.Equal(ErrorCode.DeviceNotOpen, instrument.DeleteSample(1, 0));
            Assert.Equal(ErrorCode.DeviceNotOpen,
                instrument.SetMeasurementParameter(MeasurementParameter.ScMode, ScMode.SCE));

            // After an open and a close, the calls are refused again.
            Assert.Equal(ErrorCode.NoError, instrument.Open());
            instrument.Close();
            Assert.Equal(ErrorCode.DeviceNotOpen, instrument.MeasureStandard(out record));
        }

        [Fact]
        public void Open_WithNoSample_ReturnsDeviceNotFound()
        {
            SampleFile.None();
            using var instrument = new Instrument();

            Assert.Equal(ErrorCode.DeviceNotFound, instrument.Open());
            Assert.False(instrument.IsOpen);
        }

        [Fact]
        public void SetMeasurementParameter_WithAValueOfTheWrongType_ThrowsEvenWhileClosed()
        {
            var instrument = new Instrument();

            // The instrument is never opened here, so the type checks must come before the
            // DeviceNotOpen check. A string for ScMode and an ScMode for TransmissionFlag both
            // give InvalidCastException. An undefined parameter number gives
            // ArgumentOutOfRangeException.
            Assert.Throws<InvalidCastException>(() =>
                instrument.SetMeasurementParameter(MeasurementParameter.ScMode, "SCE"));
            Assert.Throws<InvalidCastException>(() =>
                instrument.SetMeasurementParameter(MeasurementParameter.TransmissionFlag, ScMode.SCE));
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                instrument.SetMeasurementParameter((MeasurementParameter)99, true));
        }

        [Fact]
        public void DeleteStandard_RemovesAMeasuredStandardOnlyOnce()
        {
            SampleFile.Use(SampleFile.Flat(0.5));
            using var instrument = new Instrument();
            Assert.Equal(ErrorCode.NoError, instrument.Open());
            // There are two standards. After first is deleted by id, index 0 is second. Once that
            // is deleted, index 0 is out of range and second's id is gone too, so both give
            // InvalidArgument.
            instrument.MeasureStandard(out StandardRecord first);
            instrument.MeasureStandard(out StandardRecord second);

            Assert.Equal(ErrorCode.NoError, instrument.DeleteStandard(first.Id));
            Assert.Equal(ErrorCode.InvalidArgument, instrument.DeleteStandard(first.Id));
            Assert.Equal(ErrorCode.NoError, instrument.DeleteStandardByIndex(0));
            Assert.Equal(ErrorCode.InvalidArgument, instrument.DeleteStandardByIndex(0));
            Assert.Equal(ErrorCode.InvalidArgument, instrument.DeleteStandard(second.Id));
        }
    }
}

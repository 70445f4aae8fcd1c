/*
 * Runs one session against a BtsComm Instrument and prints the ErrorCode of each call. Only a
 * failed Open ends the run early. Every later call runs even if an earlier one failed, and
 * disposal follows Close when the using block ends.
 */
using System;
using BtsComm;

// Opens the YS60, calibrates, measures a standard and prints its L*a*b*, then cleans up.
using (var instrument = new Instrument())
{
    ErrorCode ec = instrument.Open();
    Console.WriteLine("Open: " + ec);
    if (ec != ErrorCode.NoError) return;

    DeviceInfo info;
    Console.WriteLine("GetDeviceInfo: " + instrument.GetDeviceInfo(out info));
    Console.WriteLine("  Model " + info.Model + ", Optical " + info.Optical + ", Sn " + info.Sn
        + ", Software " + info.SoftwareVersion + ", Hardware " + info.HardwareVersion);
    Console.WriteLine("CalibrateWhite: " + instrument.CalibrateWhite());
    Console.WriteLine("CalibrateBlack: " + instrument.CalibrateBlack());
    Console.WriteLine("SetMeasurementParameter(ScMode, SCI_AND_SCE): "
        + instrument.SetMeasurementParameter(MeasurementParameter.ScMode, ScMode.SCI_AND_SCE));

    StandardRecord record;
    Console.WriteLine("MeasureStandard: " + instrument.MeasureStandard(out record));
    // The ErrorCode of MeasureStandard is printed but not checked, so the null test on the record
    // is what keeps the SCI and SCE lines from running when no measurement came back.
    if (record != null)
    {
        Console.WriteLine("  SCI L* {0:F2} a* {1:F2} b* {2:F2}", record.Sci.L, record.Sci.a, record.Sci.b);
        Console.WriteLine("  SCE L* {0:F2} a* {1:F2} b* {2:F2}", record.Sce.L, record.Sce.a, record.Sce.b);
    }

    Console.WriteLine("DeleteAllRecords: " + instrument.DeleteAllRecords());
    instrument.Close();
    Console.WriteLine("Closed");
}

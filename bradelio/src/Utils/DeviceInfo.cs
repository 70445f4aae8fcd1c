/*
 * Device details read through Topazer.GetDeviceInfo; Angles names each measurement geometry in
 * index order.
 */
namespace bradelio.Utils
{
    public class DeviceInfo
    {
        public string? SerialNumber { get; set; }
        public string? WhiteTile { get; set; }
        public string? CalibrationDate { get; set; }
        public string? InstrumentType { get; set; }
        public string[]? Angles { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace bradelio.Models
{
    /// <summary>
    /// Upload body: the device, plus its measurement sets.
    /// </summary>
    public class SyncProductInfoByDeviceParameter
    {
        public DeviceInfo? Device { get; set; }
        public List<MeasurementSet>? MeasurementSets { get; set; }
    }
    /// <summary>
    /// This type shares its name with bradelio.Utils.DeviceInfo but belongs to a different
    /// namespace, so each file's usings decide which one is used.
    /// </summary>
    public class DeviceInfo {

        public string? Type { get; set; }
        public string? Sku { get; set; }
        public string? SerialNumber { get; set; }
        /// <summary>
        /// Presumably Unix seconds, like the measurement timestamps.
        /// </summary>
        public long CurrentTimestamp { get; set; }
        public string? FirmwareVersion { get; set; }
    }

    public class MeasurementSet
    {

        public string? Id { get; set; }
        public string? Name { get; set; }
        public long CreationTimestamp { get; set; }
        public string? AverageMode { get; set; }
        public List<MeasurementItem>? Measurements { get; set; }

    }
    /// <summary>
    /// One reading. Timestamp is in Unix seconds, and Ma9x holds one result per geometry angle.
    /// </summary>
    public class MeasurementItem
    {
        public string? Id { get; set; }
        public long Timestamp { get; set; }
        public string? Temperature { get; set; }
        public List<GeometryResult>? Ma9x { get; set; }
    }

}

using System.Collections.Generic;
using ThreeNH;

using bradelio.Models;
using bradelio.Utils;

namespace bradelio.Models
{
    /// <summary>
    /// Groups results by instrument, and each list holds one GeometryResult per measuring geometry.
    /// </summary>
    public class ColorValue
    {
        /// <summary>
        /// The response data from Ma35.
        /// </summary>
        public List<GeometryResult> Ma3_5 { get; set; }

        /// <summary>
        /// The response data from Byk.
        /// </summary>
        public List<GeometryResult> Byk { get; set; }
    }

    public class GeometryResult
    {
        /// <summary>
        /// The geometry. 0D-45D, 45D-0D.
        /// </summary>
        public string Geometry { get; set; }
        /// <summary>
        /// Lab is used as it stands. Only SpectralValues is nullable here, so a result can carry
        /// Lab values without a spectrum.
        /// </summary>
        public Lab Lab { get; set; }

        /// <summary>
        /// The raw spectral values.
        /// </summary>
        public float[]? SpectralValues { get; set; }
    }

    /// <summary>
    /// Request body for a product sync. Job names the inspection type and Measurements carries the
    /// data taken under it.
    /// </summary>
    public class SyncProductInfoParameter
    {
        /// <summary>
        /// The job. It is the type of the inspection.
        /// </summary>
        public string Job { get; set; }

        /// <summary>
        /// The list of the measurement data.
        /// </summary>
        public List<MeasurementItem> Measurements { get; set; }
    }

    /// <summary>
    /// Wavelengths follow from the first two fields. With start 400 and interval 10, the nth value
    /// sits at 400 + 10n nm, so 31 values span 400 to 700 nm.
    /// </summary>
    public class Spectral
    {
        /// <summary>
        /// The starting wavelength of the spectrum, in nanometers.
        /// </summary>
        public int WavelengthStart { get; set; }

        /// <summary>
        /// The spacing between each wavelength in the spectrum, in nanometers
        /// </summary>
        public int WavelengthInterval { get; set; }

        /// <summary>
        /// The spectral reflectance or transmittance values for each wavelength, in percent or 0 to 1  
        /// </summary>
        public string Values { get; set; }
    }

    
    /// <summary>
    /// Reply to a product sync. Code and Message are kept as the strings received.
    /// </summary>
    public class SyncProductInfoByDeviceResult
    {
        public string Message { get; set; }
        public string Code { get; set; }
    }

    /// <summary>
    /// Token is kept next to the user's Id and NickName after login.
    /// </summary>
    public class UserInfo
    {
        public long Id { get; set; }
        public string NickName { get; set; }
        public string Token { get; set; }
    }
}

namespace ThreeNH
{
    /// <summary>
    /// Defines the tolerance structure.
    /// </summary>
    public struct Tolerance
    {
        /// <summary>
        /// Total color change tolerance.
        /// </summary>
        private double dE;

        /// <summary>
        /// Lightness tolerance.
        /// </summary>
        private double dL_Upper;
        /// <summary>
        /// Each axis has a separate upper and lower bound, so a tolerance band need not be
        /// symmetric around the standard.
        /// </summary>
        private double dL_Lower;

        /// <summary>
        /// Upper and lower bounds for the a axis.
        /// </summary>
        private double da_Upper;
        private double da_Lower;

        /// <summary>
        /// Upper and lower bounds for the b axis.
        /// </summary>
        private double db_Upper;
        private double db_Lower;
    }

    /// <summary>
    ///  Defines the measurement caliber.
    /// </summary>
    public enum MeasurementCaliber
    {
        /// <summary>
        /// Diameter as 4mm
        /// </summary>
        Phi4 = 1,

        /// <summary>
        /// Diameter as 8mm
        /// </summary>
        Phi8,

        /// <summary>
        /// User define the measurement caliber.
        /// </summary>
        Customized,
    }

    /// <summary>
    /// Defines the specular component mode.
    /// </summary>
    public enum SpecularComponent
    {
        /// <summary>
        /// Numbering starts at 1, so default(SpecularComponent), which is 0, is not a named member.
        /// SCIAndSCE requests both modes.
        /// </summary>
        SCI = 1,
        SCE,
        SCIAndSCE,
    }

    /// <summary>
    /// Defines the standard illuminant for tristimulus calculation.
    /// </summary>
    public enum StandardIlluminant : byte
    {
        /// <summary>
        /// CIE standard illuminant A.
        /// </summary>
        A = 1,

        /// <summary>
        /// CIE standard illuminant D65.
        /// </summary>
        D65,

        /// <summary>
        /// CIE standard illuminant C.
        /// </summary>
        C,

        /// <summary>
        /// CIE standard illuminant D50.
        /// </summary>
        D50,

        /// <summary>
        /// CIE standard illuminant D55.
        /// </summary>
        D55,

        /// <summary>
        /// CIE standard illuminant D75.
        /// </summary>
        D75,

        /// <summary>
        /// CIE standard illuminant F1.
        /// </summary>
        F1,

        /// <summary>
        /// CIE standard illuminant F2.
        /// </summary>
        F2,

        /// <summary>
        /// CIE standard illuminant F3.
        /// </summary>
        F3,

        /// <summary>
        /// CIE standard illuminant F4.
        /// </summary>
        F4,

        /// <summary>
        /// CIE standard illuminant F5.
        /// </summary>
        F5,

        /// <summary>
        /// CIE standard illuminant F6.
        /// </summary>
        F6,

        /// <summary>
        /// CIE standard illuminant F7.
        /// </summary>
        F7,

        /// <summary>
        /// CIE standard illuminant F8.
        /// </summary>
        F8,

        /// <summary>
        /// CIE standard illuminant F9.
        /// </summary>
        F9,

        /// <summary>
        /// CIE standard illuminant F10.
        /// </summary>
        F10,

        /// <summary>
        /// CIE standard illuminant F11.
        /// </summary>
        F11,

        /// <summary>
        /// CIE standard illuminant F12.
        /// </summary>
        F12,
    }

    /// <summary>
    /// Defines the standard observer for tristimulus calculation.
    /// </summary>
    public enum StandardObserver
    {
        /// <summary>
        /// CIE 1931 standard colorimetric observer, 2 degree.
        /// </summary>
        Degree2 = 0,

        /// <summary>
        /// CIE 1964 standard colorimetric observer, 10 degree.
        /// </summary>
        Degree10 = 1,
    }

    /// <summary>
    /// Define error code.
    /// </summary>
    public enum ErrorCode : byte
    {
        /// <summary>
        ///  Success, no error.
        /// </summary>
        Success = 0,

        /// <summary>
        /// Open device failed.
        /// </summary>
        OpenDeviceFailed = 1,

        /// <summary>
        /// Invalid device.
        /// </summary>
        DeviceNotFound = 2,

        /// <summary>
        /// Device has not open yet.
        /// </summary>
        DeviceClosed = 3,

        /// <summary>
        /// Receive timeout.
        /// </summary>
        ReceiveTimeout = 4,

        /// <summary>
        /// Send timeout.
        /// </summary>
        SendTimeout = 5,

        /// <summary>
        /// No command waiting.
        /// </summary>
        NoCommandWaiting = 6,

        /// <summary>
        /// Device is busy.
        /// </summary>
        DeviceBusy = 7,

        /// <summary>
        /// Packet data is error.
        /// </summary>
        PacketDataContentErrror = 8,

        /// <summary>
        /// Invalid argument.
        /// </summary>
        InvalidArgument = 9,

        /// <summary>
        /// Out of range when uploading standard.
        /// </summary>
        UploadStandardOutOfRange = 10,

        /// <summary>
        /// Out of range when uploading test.
        /// </summary>
        UploadTestOutOfRange = 11,

        /// <summary>
        /// System call error.
        /// </summary>
        SystemCallError = 12,

        /// <summary>
        /// Execute command failed.
        /// </summary>
        ExecuteCommandFailed = 13,

        /// <summary>
        /// No transfering data.
        /// </summary>
        NoTransfering = 14,

        /// <summary>
        /// User abort the transfering data.
        /// </summary>
        TransportAbortedByUser = 15,

        /// <summary>
        /// Invalid device name.
        /// </summary>
        InvalidDeviceName = 16,

        /// <summary>
        /// Device has open.
        /// </summary>
        DeviceHasOpened = 17,

        /// <summary>
        /// Invalid handle.
        /// </summary>
        InvalidHandle = 18,

        /// <summary>
        /// Codes run from 0 to 19 and fit the byte base type. Any value the SDK sends outside this
        /// range has no named member.
        /// </summary>
        UnknownError = 19,
    }


    /// <summary>
    /// Defines the result of CIE XYZ color space.
    /// </summary>
    public struct CIEXYZ
    {
        /// <summary>
        ///  Red component.
        /// </summary>
        public double X;

        /// <summary>
        /// Green component.
        /// </summary>
        public double Y;

        /// <summary>
        /// Blue component.
        /// </summary>
        public double Z;
    };

    /// <summary>
    /// Y carries the luminance, and x and y are the chromaticity coordinates.
    /// </summary>
    public struct CIEYxy
    {
        /// <summary>
        /// Luminosity.
        /// </summary>
        public double Y;

        /// <summary>
        /// x chromatisity
        /// x色度坐标
        /// </summary>
        public double x;

        /// <summary>
        /// y chromatisity
        /// y色度坐标
        /// </summary>
        public double y;
    };

    /// <summary>
    /// Defines the result of CIE Lab color space.
    /// </summary>
    public struct CIELab
    {
        /// <summary>
        /// The value of lightness [0, 100]
        /// </summary>
        public double L;
        /// <summary>
        /// a and b are the two chroma axes. Unlike L, they carry no range here.
        /// </summary>
        public double a;
        public double b;
    };

    /// <summary>
    /// Defines the result of CIE LCh color space.
    /// </summary>
    public struct CIELCh
    {
        /// <summary>
        /// Polar form of CIE Lab, with C = sqrt(a² + b²) and h as the hue angle. For example, a = 3
        /// and b = 4 give C = 5.
        /// </summary>
        public double L;
        public double C;
        public double h;
    };

    /// <summary>
    /// Defines the result of Hunter Lab color space.
    /// </summary>
    public struct HunterLab
    {
        /// <summary>
        ///The value of lightness [0, 100]
        /// </summary>
        public double L;
        /// <summary>
        /// a and b are Hunter's chroma axes. They are not interchangeable with the CIELab a and b.
        /// </summary>
        public double a;
        public double b;
    };

    /// <summary>
    /// Defines the flag of UV filter.
    /// </summary>
    public enum UVFlag : byte
    {
        /// <summary>
        /// Starts at 1 like the other SDK enums, so 0 is not a valid flag.
        /// </summary>
        Off = 1,
        On,
    }
}

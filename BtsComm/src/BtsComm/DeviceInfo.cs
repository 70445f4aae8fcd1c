/*
 * Holds the seven descriptive strings of one spectrophotometer: model, optical unit, serial
 * number, software and hardware versions, and the serials of the white board and black bucket.
 * Instrument.GetDeviceInfo fills every property from a single native call and hands back an
 * instance only when that call reports NoError. Each property is a plain get and set over its own
 * field.
 */
using System.Runtime.CompilerServices;
namespace BtsComm
{
    /// <summary>
    /// 设备详细信息
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// Every backing field is null until assigned, and nothing here checks the format, length
        /// or emptiness of a value, so a caller must be ready for null or empty strings.
        /// </summary>
        private string model_;
        private string optical_;
        private string sn_;
        private string softwareVersion_;
        private string hardwareVersion_;
        private string whiteBoardNumber_;
        private string blackBucketNumber_;

        /// <summary>
        /// 分光测色计型号
        /// </summary>
        public string Model
        {
            get { return model_; }
            set { model_ = value; }
        }

        /// <summary>
        /// 分光器型号
        /// </summary>
        public string Optical
        {
            get { return optical_; }
            set { optical_ = value; }
        }

        /// <summary>
        /// 序列号
        /// </summary>
        public string Sn
        {
            get { return sn_; }
            set { sn_ = value; }
        }

        /// <summary>
        /// 软件版本号
        /// </summary>
        public string SoftwareVersion
        {
            get { return softwareVersion_; }
            set { softwareVersion_ = value; }
        }

        /// <summary>
        /// 硬件版本号
        /// </summary>
        public string HardwareVersion
        {
            get { return hardwareVersion_; }
            set { hardwareVersion_ = value; }
        }

        /// <summary>
        /// 白板瓷砖（校准反射白率基准）的序列号
        /// </summary>
        public string WhiteBoardNumber
        {
            get { return whiteBoardNumber_; }
            set { whiteBoardNumber_ = value; }
        }

        /// <summary>
        /// 黑筒（校准黑基准）的序列号
        /// </summary>
        public string BlackBucketNumber
        {
            get { return blackBucketNumber_; }
            set { blackBucketNumber_ = value; }
        }
    }
}

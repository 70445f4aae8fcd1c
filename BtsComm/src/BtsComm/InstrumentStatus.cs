/*
 * Holds a snapshot of a spectrophotometer's measurement settings, together with standard and trial
 * counts and a calibration flag. Each property is a plain get and set over its own field, with no
 * validation and no link between fields. Combinations that the enum remarks call invalid, such as
 * UV correction with an aperture other than 4 mm, are stored without error.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace BtsComm
{
    /// <summary>
    /// 仪器的测量状态
    /// </summary>
    public class InstrumentStatus
    {
        /// <summary>
        /// On a new instance each enum field holds its first member, value 0: Phi4, Pos4, SCI,
        /// CutNone, CIE1931, D65, CIELAB, CIEDE, INVALID and Auto. The bools start false and the
        /// counts start at 0.
        /// </summary>
        private Aperture aperture_;
        private LensPos lensPos_;
        private bool isTransitive_;
        private ScMode scMode_;
        private UvMode uvMode_;
        private StandardObserver observer_;
        private StandardIlluminant illuminant_;
        private ColorSpace colorSpace_;
        private ColorDiffFormula colorDiffFormula_;
        private ColorIndex colorIndex_;
        /// <summary>
        /// Both counts are plain ints with no lower bound, so negative values are accepted.
        /// </summary>
        private int standardCount_;
        private int trialCount_;
        private bool isCalibrated_;
        private LensSwitchMode lensSwitchMode_;

        /// <summary>
        /// 光圈
        /// </summary>
        public Aperture Aperture
        {
            get { return aperture_; }
            set { aperture_ = value; }
        }

        /// <summary>
        /// 光圈位
        /// </summary>
        /// <remarks>@attention 调用AutoDetect时，尽管没有对其设置有效值，但还是有有效的数值被返回，手动模式下应该再次设置。calibrate和measure之前再次设置也是安全的。</remarks>
        public LensPos LensPos
        {
            get { return lensPos_; }
            set { lensPos_ = value; }
        }

        /// <summary>
        /// 透射测量标志
        /// </summary>
        /// <remarks>
        /// 该标志影响分光计的内部参数，设定后内部不再校正夹杂的环境光影响；
        /// @p 分光计的 io 状态是以本值与本值读取时 IsTransitive 的值进行对比；
        /// 当两者发生变化时，分光计自动发送读取命令以获取最新状态。
        /// </remarks>
        public bool IsTransitive
        {
            // MarshalAs U1 makes this bool cross into native code as a single byte instead of the
            // default four-byte form. IsCalibrated uses the same attribute.
            [return: MarshalAs(UnmanagedType.U1)]
            get { return isTransitive_; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { isTransitive_ = value; }
        }

        /// <summary>
        /// 测量模式
        /// </summary>
        public ScMode ScMode
        {
            get { return scMode_; }
            set { scMode_ = value; }
        }

        /// <summary>
        /// UV补正模式
        /// </summary>
        public UvMode UvMode
        {
            get { return uvMode_; }
            set { uvMode_ = value; }
        }

        /// <summary>
        /// 标准观察者
        /// </summary>
        public StandardObserver Observer
        {
            get { return observer_; }
            set { observer_ = value; }
        }

        /// <summary>
        /// 标准照明体
        /// </summary>
        public StandardIlluminant Illuminant
        {
            get { return illuminant_; }
            set { illuminant_ = value; }
        }

        /// <summary>
        /// 色彩空间
        /// </summary>
        public ColorSpace ColorSpace
        {
            get { return colorSpace_; }
            set { colorSpace_ = value; }
        }

        /// <summary>
        /// 色差计算方式
        /// </summary>
        public ColorDiffFormula ColorDiffFormula
        {
            get { return colorDiffFormula_; }
            set { colorDiffFormula_ = value; }
        }

        /// <summary>
        /// 颜色特殊指标
        /// </summary>
        public ColorIndex ColorIndex
        {
            get { return colorIndex_; }
            set { colorIndex_ = value; }
        }

        public int StandardCount
        {
            get { return standardCount_; }
            set { standardCount_ = value; }
        }

        public int TrialCount
        {
            get { return trialCount_; }
            set { trialCount_ = value; }
        }

        /// <summary>
        /// {read-only}已经校准
        /// </summary>
        public bool IsCalibrated
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return isCalibrated_; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { isCalibrated_ = value; }
        }

        public LensSwitchMode LensSwitchMode
        {
            get { return lensSwitchMode_; }
            set { lensSwitchMode_ = value; }
        }
    }
}

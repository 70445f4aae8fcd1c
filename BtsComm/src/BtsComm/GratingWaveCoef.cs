/*
 * Pairs two serial strings with two arrays of correction coefficients, one pair for the white
 * board and one for the black bucket. The class is a plain holder with no logic. Its remarks give
 * the coefficient range as 360 to 780 nm in 10 nm steps, the same 43 points as
 * Instrument.SpectralDataCount.
 */
using System.Runtime.CompilerServices;
namespace BtsComm
{
    /// <summary>
    /// 曲线校正系数
    /// </summary>
    public class GratingWaveCoef
    {
        private string majorSn_;
        private string minorSn_;
        /// <summary>
        /// Both setters store the caller's array reference, so later edits to that array show
        /// through here, and no length check enforces the 43-point range.
        /// </summary>
        private double[] majorCoefficients_;
        private double[] minorCoefficients_;

        /// <summary>
        /// 白板序列号 
        /// </summary>
        /// <remarks>可直接赋值</remarks>
        public string MajorSn
        {
            get { return majorSn_; }
            set { majorSn_ = value; }
        }

        /// <summary>
        /// 黑筒序列号
        /// </summary>
        /// <remarks>可直接赋值</remarks>
        public string MinorSn
        {
            get { return minorSn_; }
            set { minorSn_ = value; }
        }

        /// <summary>
        /// 白板曲线的校正系数
        /// </summary>
        /// <remarks>0 - 2科，波长360 - 780，步长10</remarks>
        public double[] MajorCoefficients
        {
            get { return majorCoefficients_; }
            set { majorCoefficients_ = value; }
        }

        /// <summary>
        /// 黑筒曲线的校正系数
        /// </summary>
        /// <remarks>0 - 2科，波长360 - 780，步长10</remarks>
        public double[] MinorCoefficients
        {
            get { return minorCoefficients_; }
            set { minorCoefficients_ = value; }
        }
    }
}

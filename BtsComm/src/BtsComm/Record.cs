/*
 * Defines the data classes for measurements. ColorData holds a spectrum plus XYZ and Lab values
 * for one geometry. Record combines an id, name, time, standard id, flags and temperature with SCI
 * and SCE ColorData, and StandardRecord adds a Tolerance. WhiteBoardParameter pairs a board serial
 * with two reflectance arrays. Instrument.MeasureStandard fills only Id, DateTime, Sci and Sce of
 * a StandardRecord and leaves Name, StandardId, Flags, Temperature and Tolerance at their
 * defaults.
 */
using System;
using System.Runtime.CompilerServices;
namespace BtsComm
{
    #region 结构定义

    /// <summary>
    /// 存放在标样的tag文件中的颜色数据内容
    /// </summary>
    public class ColorData
    {
        /// <summary>
        /// X, Y, Z, L, a, b are in the same order as the six values Instrument.ToColorData reads
        /// after the spectrum.
        /// </summary>
        private double x_;
        private double y_;
        private double z_;
        private double l_;
        private double a_;
        private double b_;

        /// <summary>
        /// 光谱数据
        /// </summary>
        /// <remarks>必须是360 - 780，步长10，个数43</remarks>
        public double[] SpectralData;

        /// <summary>
        /// XYZ色彩空间数据
        /// </summary>
        public double X
        {
            get { return x_; }
            set { x_ = value; }
        }

        public double Y
        {
            get { return y_; }
            set { y_ = value; }
        }

        public double Z
        {
            get { return z_; }
            set { z_ = value; }
        }

        /// <summary>
        /// Lab色彩空间数据
        /// </summary>
        public double L
        {
            get { return l_; }
            set { l_ = value; }
        }

        public double a
        {
            get { return a_; }
            set { a_ = value; }
        }

        public double b
        {
            get { return b_; }
            set { b_ = value; }
        }
    }

    /// <summary>
    /// 一组公差上下限
    /// </summary>
    /// <remarks>可直接赋值</remarks>
    public class Tolerance
    {
        /// <summary>
        /// A single upper bound exists for the total difference, while L, a and b each have a lower
        /// and an upper bound. Nothing in this class checks that a lower bound is below its upper
        /// bound.
        /// </summary>
        private double de_;
        private double lowerDL_;
        private double upperDL_;
        private double lowerDA_;
        private double upperDA_;
        private double lowerDB_;
        private double upperDB_;

        /// <summary>
        /// 色差上限
        /// </summary>
        public double DE
        {
            get { return de_; }
            set { de_ = value; }
        }

        /// <summary>
        /// 亮度差下限
        /// </summary>
        public double LowerDL
        {
            get { return lowerDL_; }
            set { lowerDL_ = value; }
        }

        /// <summary>
        /// 亮度差上限
        /// </summary>
        public double UpperDL
        {
            get { return upperDL_; }
            set { upperDL_ = value; }
        }

        /// <summary>
        /// 饱和度A差下限
        /// </summary>
        public double LowerDA
        {
            get { return lowerDA_; }
            set { lowerDA_ = value; }
        }

        /// <summary>
        /// 饱和度A差上限
        /// </summary>
        public double UpperDA
        {
            get { return upperDA_; }
            set { upperDA_ = value; }
        }

        /// <summary>
        /// 饱和度B差下限
        /// </summary>
        public double LowerDB
        {
            get { return lowerDB_; }
            set { lowerDB_ = value; }
        }

        /// <summary>
        /// 饱和度B差上限
        /// </summary>
        public double UpperDB
        {
            get { return upperDB_; }
            set { upperDB_ = value; }
        }
    }

    /// <summary>
    /// 记录
    /// </summary>
    public class Record
    {
        private RecordFlags flags_;
        /// <summary>
        /// MeasureStandard copies into this the id that the native call wrote.
        /// </summary>
        private uint id_;
        private string name_;
        /// <summary>
        /// Stays DateTime.MinValue until set. MeasureStandard sets it to local time.
        /// </summary>
        private DateTime dateTime_;
        private uint standardId_;
        /// <summary>
        /// Both ColorData references are null on a new Record until they are assigned.
        /// </summary>
        private ColorData sci_;
        private ColorData sce_;
        private double temperature_;

        /// <summary>
        /// 记录标识
        /// </summary>
        public RecordFlags Flags
        {
            get { return flags_; }
            set { flags_ = value; }
        }

        /// <summary>
        /// 记录的序号（一次测量有4条记录：9xSCI、9xSCE、PxSCI、PxSCE。前两个x相同）
        /// </summary>
        public uint Id
        {
            get { return id_; }
            set { id_ = value; }
        }

        /// <summary>
        /// 样标号或标样号
        /// </summary>
        /// <remarks>
        /// @p 从设备上传的样标号和标样号是字符串。
        /// 可直接赋值
        /// </remarks>
        public string Name
        {
            get { return name_; }
            set { name_ = value; }
        }

        /// <summary>
        /// 测量日时
        /// </summary>
        public DateTime DateTime
        {
            get { return dateTime_; }
            set { dateTime_ = value; }
        }

        /// <summary>
        /// 标准图表号
        /// </summary>
        /// <remarks>只有一个标准图表的研究程序可以不设置这个值</remarks>
        public uint StandardId
        {
            get { return standardId_; }
            set { standardId_ = value; }
        }

        /// <summary>
        /// 包含反射功能时，反射率亮度数据
        /// </summary>
        /// <remarks>SCI</remarks>
        public ColorData Sci
        {
            get { return sci_; }
            set { sci_ = value; }
        }

        /// <summary>
        /// 包含反射功能时，反射率亮度数据
        /// </summary>
        /// <remarks>SCE</remarks>
        public ColorData Sce
        {
            get { return sce_; }
            set { sce_ = value; }
        }

        /// <summary>
        /// 温度（摄氏度）
        /// </summary>
        public double Temperature
        {
            get { return temperature_; }
            set { temperature_ = value; }
        }
    }

    /// <summary>
    /// 标准数据Tag文件内容
    /// </summary>
    public class StandardRecord : Record
    {
        /// <summary>
        /// Null until assigned. MeasureStandard never sets it, so callers must check before reading
        /// bounds.
        /// </summary>
        private Tolerance tolerance_;

        /// <summary>
        /// 公差
        /// </summary>
        public Tolerance Tolerance
        {
            get
            {
                return tolerance_;
            }
            set
            {
                tolerance_ = value;
            }
        }
    }

    /// <summary>
    /// 校准白基准结果
    /// </summary>
    public class WhiteBoardParameter
    {
        /// <summary>
        /// The arrays are stored by reference and their length is not checked.
        /// </summary>
        private string sn_;
        private double[] sci_;
        private double[] sce_;

        /// <summary>
        /// 白板序列号
        /// </summary>
        /// <remarks>可直接赋值</remarks>
        public string Sn
        {
            get { return sn_; }
            set { sn_ = value; }
        }

        /// <summary>
        /// 白板的SCI数据
        /// </summary>
        /// <remarks>可直接赋值</remarks>
        public double[] Sci
        {
            get { return sci_; }
            set { sci_ = value; }
        }

        /// <summary>
        /// 白板的SCE数据
        /// </summary>
        /// <remarks>可直接赋值</remarks>
        public double[] Sce
        {
            get { return sce_; }
            set { sce_ = value; }
        }
    }
    #endregion
}

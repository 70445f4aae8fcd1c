using System;
using System.Runtime.CompilerServices;
namespace BtsComm
{
    #region Enums
    /// <summary>
    /// 光圈
    /// </summary>
    /// <remarks>
    /// 大气中为了避免对SCE测量值的影响，光圈 > 15mm时，需用密封盖盖住光圈
    /// 当光圈为4mm时，选择UV补正模式否则无效
    /// 当光圈为25mm时，选择SCE模式否则无效
    /// </remarks>
    public enum Aperture
    {
        /// <summary>
        /// Members take their declaration order as values, from Phi4 = 0 to Phi25 = 3.
        /// SetMeasurementParameter sends that number as a byte, so reordering or inserting members
        /// changes what reaches the device.
        /// </summary>
        Phi4,
        Phi8,
        Phi15,
        Phi25
    }

    /// <summary>
    /// 仪器的光圈位
    /// </summary>
    public enum LensPos
    {
        /// <summary>
        /// Also sent as its ordinal byte, so member order decides the value passed on. Pos4 is 0
        /// and is what an unset LensPos field holds.
        /// </summary>
        Pos4,
        Pos8,
        Pos15,
        Pos25,
    }

    /// <summary>
    /// 样品类型
    /// </summary>
    public enum OpticalMode
    {
        Reflectance,
        Transitive,
    }

    /// <summary>
    /// 测试模式
    /// </summary>
    public enum ScMode
    {
        /// <summary>
        /// SCI is member 0, so a ScMode field that was never set reads as SCI.
        /// </summary>
        SCI,
        SCE,
        SCI_AND_SCE,
        /// <summary>
        /// Declared last, so its value, 3, equals the number of modes above it. It still converts
        /// to byte 3 like any other member.
        /// </summary>
        SC_MODE_NUM,
    }

    /// <summary>
    /// UV补正
    /// </summary>
    /// <remarks>光圈需要选择4mm</remarks>
    public enum UvMode
    {
        /// <summary>
        /// CutNone is member 0 and is the default for an unset UvMode field.
        /// </summary>
        CutNone,
        Cut400,
        Cut420,
        Cut460,
    }

    /// <remarks>
    /// 在IT80器件上部使用密封罩时
    /// 1、请在储存样本的密封箱中使用
    /// 2、请在有荧光增白剂的样品测定时选用过滤UV选项。灵敏度有32 度（4.0 毫米）选用
    /// LAMDL有4种过滤器
    /// no 没有全部禁用
    /// L400 400NM截止过滤器
    /// L420 420NM截止过滤器
    /// L460 460NM截止过滤器
    /// </remarks>
    public enum LensSwitchMode
    {
        /// <summary>
        /// Auto is member 0, so an unset LensSwitchMode field reads as Auto.
        /// </summary>
        Auto,
        Manual,
    }
    /// <summary>
    /// 标准照明体。从分光反射率求三刺激值时用
    /// </summary>
    public enum StandardIlluminant
    {
        /// <summary>
        /// D65 is member 0, so a StandardIlluminant field that was never set holds D65. F12 is 17,
        /// which fits in the byte sent to the device.
        /// </summary>
        D65,
        D50,
        A,
        C,
        D55,
        D75,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12
    }

    /// <summary>
    /// 标准观察者
    /// </summary>
    public enum StandardObserver
    {
        CIE1931,
        CIE1964,
    }

    /// <summary>
    /// 色彩空间（色度空间）
    /// </summary>
    public enum ColorSpace
    {
        CIELAB,
        CIEXYZ,
        CIEYxy,
        CIELCH,
        CIELUV,
        HUNTERLAB,
        SRGB,
        MUNSELL,
        BETA_XY,
        DIN_LAB99,
    }

    /// <summary>
    /// 色差计算式
    /// </summary>
    public enum ColorDiffFormula
    {
        CIEDE,
        CIEDE94,
        CIEDE2000,
        DECMC11,
        DECMC21,
        DECMC,
        DIN_E99,
        DEHUNTER,
    }

    /// <summary>
    /// 特殊颜色指标
    /// </summary>
    public enum ColorIndex
    {
        /// <summary>
        /// INVALID is member 0, so a ColorIndex field that was never set reads as INVALID.
        /// </summary>
        INVALID,
        YELLOWNESS,
        WHITENESS,
        STRENGTH,
        METAMERISM_INDIEX,
        OPACITY,
        HUE_CLASSIFY_555,
        STAINING_FASTNESS,
        GARDNER_INDEX,
        COLOR_FASTNESS,
        PT_CO_INDEX,
        GLOSS_8,
    }

    public enum ColorDataType
    {
        SpectalData,
        CieXyz,
    }

    /// <summary>
    /// 记录标识
    /// </summary>
    [Flags]
    public enum RecordFlags
    {
    }

    public enum MeasurementParameter
    {
        /// <summary>
        /// Instrument converts this enum by number to BTS.MeasurementParameter. The member order
        /// here must stay the same as that type's order, or a setting reaches the wrong parameter.
        /// </summary>
        TransmissionFlag,
        ScMode,
        LensSwitchMode,
        LensPosition,
        MeasurementAperture,
        UvMode,
        StandardIlluminant,
        StandardObserver,
        ColorSpace,
        ColorDiffFormula,
        ColorIndex,
    }

    /// <remarks>WF→BTS的ErrorCode</remarks>
    public enum ErrorCode
    {
        /// <summary>
        /// 无错误
        /// </summary>
        NoError = 0,

        /// <summary>
        /// 【BT_ERR_NO_DEVICE】在type setting中设置的RS-232C端口找不到接続中的设备
        /// </summary>
        DeviceNotFound = 1,

        /// <remarks>WF没有</remarks>
        OpenDeviceFailed = 2,

        /// <summary>
        /// 【BT_ERR_NO_EQUIPMENT】尚未进行BT_Connect调用
        /// </summary>
        DeviceNotOpen = 3,

        /// <summary>
        /// 【BT_ERR_NO_SESSION】无法通过网络进行通信
        /// </summary>
        /// <remarks>WF没有TCPIP，没有。</remarks>
        NoSession = 4,

        /// <summary>
        /// 【BT_ERR_DEVICE_BUSY】分光测色计处于某种操作状态
        /// </summary>
        DeviceBusy = 5,

        /// <summary>
        /// 【BT_ERR_NO_SEND】分光分光測色计和电脑之间的通信中发生超时（发送）
        /// </summary>
        SendTimeout = 6,

        /// <summary>
        /// 【BT_ERR_NO_RECV】无确定通信格式的回应
        /// </summary>
        RecvTimeout = 7,

        /// <summary>
        /// 【BT_ERR_RECV_FAIL】BTS设备返回负应答
        /// </summary>
        RemoteError = 8,

        /// <summary>
        /// 【BT_ERR_EQP_FAIL】BTS设备返回未知状态信息
        /// </summary>
        DeviceError = 9,

        /// <summary>
        /// 【BT_ERR_FRAME】接收的包无效（格式错误等）
        /// </summary>
        InvalidPacket = 10,

        /// <summary>
        /// 【BT_ERR_INVALID_CMD】交换包的命令
        /// </summary>
        UnexpectCommand = 11,

        /// <summary>
        /// 【BT_ERR_NO_CALIBRATION】进行测量之前，没有执行校准白板操作
        /// </summary>
        Uncalibrated = 12,

        /// <summary>
        /// 【BT_ERR_OVERFLOW】没有空白的记录空间
        /// </summary>
        StorageIsFull = 13,

        /// <summary>
        /// 【BT_ERR_CALIBRATION】校准白板失败
        /// </summary>
        CalibrationFailed = 14,

        /// <summary>
        /// 【BT_ERR_FILE_SIZE】需要的空间超过了存储介质中的剩余空间
        /// </summary>
        NotEnoughStorage = 15,

        /// <summary>
        /// 【BT_ERR_INVALID_ARGUMENT】函数的参数无效
        /// </summary>
        InvalidArgument = 16,
    }


    #endregion
}

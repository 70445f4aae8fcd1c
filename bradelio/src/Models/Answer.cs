/*
 * Defines the UInt32 result codes for device exchanges. The 0x20xx values name connection and
 * response failures. The 0x33xx to 0x35xx values pair with the status numbers given in their
 * trailing comments.
 */
using System;

namespace bradelio.Models
{
    public enum Answer : UInt32
    {
        /// <summary>
        /// These codes step by 0x10 from 0x2000, so none of them overlaps the 0x33xx range below.
        /// </summary>
        NotConnected = 0x2000,
        NoResponse = 0x2010,
        WrongResponse = 0x2020,
        ResponseFormatError = 0x2030,
        UnknownError = 0x2040,
        ContentError = 0x2050,
        UnknownDeviceTypeForLegacyCalculation = 0x2060,

        /// <summary>
        /// From OK through WHITE_CAL, each value equals 0x3301 plus the number in its comment; for
        /// example, FILE_READ is 0x3301 + 17 = 0x3312. Numbers missing here, such as 6 and 7, have
        /// no member.
        /// </summary>
        OK = 0x3301,                 // 0
        UNKNOWN_CMD = 0x3302,        // 1 
        NOT_ALL_READ = 0x3303,       // 2 
        TEMP_SENSOR = 0x3304,        // 3
        PARAM_OUT_OF_RANGE = 0x3305,  // 4
        NAND_FLASH = 0x3306,         // 5
        MAX_SIZE = 0x3309,           // 8
        FILE_OPEN = 0x330B,          // 10
        FILE_DELETE = 0x3310,        // 15
        FILE_WRITE = 0x3311,         // 16
        FILE_READ = 0x3312,          // 17
        FILE_CLOSE = 0x3313,         // 18
        FILE_DIR = 0x3314,           // 19
        DATA_NOT_AVAILABLE = 0x3318, // 23
        UNDEFINED = 0x3319,          // 24
        NO_LIGHT_DETECTED = 0x331B,  // 26
        AMBIENT_LIGHT = 0x331D,      // 28
        CALIBRATION_EXPIRED = 0x331E, // 29
        RECOVER_USB = 0x331F,        // 30
        CALIB_DATA = 0x3320,         // 31
        OLD_CALIB_DATA = 0x3321,     // 32
        FILE_SYSTEM = 0x3322,        // 33
        SYSTEM_BUSY = 0x3323,        // 34
        SHUTTER_PROBABLY_NOT_CLOSED = 0x3324, // 35
        NOT_CALIBRATED = 0x3326,     // 37
        UNKNOWN_CALIB_FORMAT = 0x3327, // 38
        CRC32 = 0x3328,              // 39
        DATA_FLASH = 0x3329,         // 40
        ZERO_SIZE = 0x332A,          // 41
        NO_ACCESS = 0x332B,          // 42
        BLUETOOTH_CONFIG = 0x332D,   // 44
        CHIP_ID_CRC = 0x332E,        // 45
        NOT_IMPLEMENTED_YET = 0x332F, // 46
        JOB_ALREADY_DEFINED = 0x3330, // 47
        JOB_NOT_CREATED = 0x3331,    // 48
        JOB_NOT_FOUND = 0x3332,      // 49
        JOB_NOT_DELETED = 0x3333,    // 50
        JOB_LIST_FULL = 0x3334,      // 51
        SHUTTER = 0x3335,            // 52
        NOT_INITIALIZED = 0x3336,    // 53
        WHITE_CAL = 0x3337,          // 54

        /// <summary>
        /// These members do not follow the 0x3301 offset: DEVICE_LOCKED is 0x3410, yet its comment
        /// reads 65, so match them by exact value.
        /// </summary>
        DEVICE_LOCKED = 0x3410,      // 65
        WIFI_POWER_OFF = 0x3500,     // 128
        WIFI_INACTIVE = 0x3501,      // 129
        NO_WIFI_CMD = 0x3502,        // 130
        WIFI_BUSY = 0x3503,          // 131
    }


}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELRAVIK.USI
{
    //
    // Struct: tUsiString
    //
    [StructLayoutAttribute(LayoutKind.Sequential)]
    internal struct tUsiString
    {
        /// <summary>
        /// Marshalled as a pointer to a UTF-16 string, so begin must stay the first field to keep
        /// the native layout.
        /// </summary>
        [MarshalAsAttribute(UnmanagedType.LPWStr)]
        internal String begin;

        /// <summary>
        /// Kept as raw pointers because only their size and position matter to the sequential
        /// layout; the managed side never reads them.
        /// </summary>
        internal IntPtr end;
        internal IntPtr storage_end;
    }

    //
    //  Struct: tUsiTime
    //
    [StructLayoutAttribute(LayoutKind.Sequential)]
    internal struct tUsiTime
    {
        /// <summary>
        /// Two 64-bit fields laid out sequentially give a 16-byte struct that must match the native
        /// time value field for field.
        /// </summary>
        internal Int64 sec;
        /// <summary>
        /// Holds the fraction of a second; the type comment below puts the time resolution at
        /// 1/2^64 sec.
        /// </summary>
        internal Int64 subsec;
    }

    //
    //  Struct: DataPlugin
    //
    internal struct DataPlugin
    {
        /// <summary>
        /// Plain managed struct with no layout attribute, so it is never passed across the native
        /// boundary as is.
        /// </summary>
        internal String name;
        internal String description;
        internal List<string> extensions;
    }

    //
    // Enum tUsiOpenMode
    //
    internal enum tUsiOpenMode
    {
        /// <summary>
        /// Read-only is the only open mode declared, and Root opens every store with it.
        /// </summary>
        eUSI_OPENMODE_READONLY = 0,
    }

    //
    // Enum tUsiStatus
    //
    internal enum tUsiStatus
    {
        /// <summary>
        /// Zero means success and every error code is negative, so a sign test separates the two.
        /// </summary>
        eUSI_SUCCESS = 0,
        eUSI_NOVALUE_ACCESSED = -500,
        eUSI_NO_DATA_AVAILABLE = -501,
        eUSI_DATATYPE_DOES_NOT_SUPPORT_FLAGS = -502,
        eUSI_ILLEGAL_DATATYPE = -503,
        /// <summary>
        /// Shares -503 with eUSI_ILLEGAL_DATATYPE, so converting the number back to a name can give
        /// either member.
        /// </summary>
        eUSI_ILLEGAL_USE_OF_ENUM = -503,
        eUSI_ILLEGAL_USE_OF_FLAG = -504,
        eUSI_OUT_OF_MEMORY = -800,
        eUSI_INCOMPATIBEL_CLIENT_VERSION = -1000,
        eUSI_IS_IN_MALIGN_STATE = -1001,
        eUSI_ILLEGAL_TYPE_CONVERSION = -1002,
        eUSI_NOTIMPLEMENTED = -1003,
        eUSI_CANNOT_CREATE_ABS = -1004,
        eUSI_CANNOT_EVALUATE_ABS = -1005,
        eUSI_CANNOT_LOAD_USI_COMPONENT = -1006,
        eUSI_ILLEGAL_PARAMETER_VALUE = -1007,
        eUSI_TIMEOUT = -1008,
        eUSI_INVALID_OBJECT = -1010,
        eUSI_INVALID_STORE = -1011,
        eUSI_INVALID_INSTANCE = -1012,
        eUSI_INVALID_CONTAINER = -1013,
        eUSI_INVALID_ENTITY = -1014,
        eUSI_CONTAINER_NOT_CORRECT_DATATYPE = -1100,
        eUSI_CONTAINER_CONVERSION_FAILED = -1101,
        eUSI_CONTAINER_ILLEGAL_INDEX = -1102,
        eUSI_INSTLIST_ILLEGAL_INDEX = -1200,
        eUSI_STORE_ILLEGAL_INDEX = -1300,
        eUSI_STORE_HAS_NO_SHORT_DESCRIPTION = -1301,
        eUSI_STORE_IS_READONLY = -1302,
        eUSI_STORE_INSTANCE_DOES_NOT_EXIST = -1303,
        eUSI_STORE_ENTITY_DOES_NOT_EXIST = -1304,
        eUSI_STORE_CANNOT_CHANGE_PARAMETER = -1305,
        eUSI_CACHED_STORE = -1306,
        eUSI_STORE_INVALID_PROPERTY = -1307,
        eUSI_STORE_INVALID_PROPERTY_OPERATION = -1308,
        eUSI_STORE_NOT_MY_FILE = -1309,
        eUSI_STORE_DEFAULT_ERROR = -1333,
        eUSI_TRANSACTION_CANNOT_BEGIN = -1400,
        eUSI_TRANSACTION_CANNOT_ROLLBACK = -1401,
        eUSI_TRANSACTION_CANNOT_COMMIT = -1402,
        /// <summary>
        /// Shares -1402 with eUSI_TRANSACTION_CANNOT_COMMIT; the two cannot be told apart by value.
        /// </summary>
        eUSI_TRANSACTION_ILLEGAL_NR = -1402,
        eUSI_INITIALIZE_UNDO_ERROR = -1403,
        eUSI_UNDO_STATE_ERROR = -1404,
        eUSI_PATH_INVALID = -1500,
        eUSI_PATH_NOT_AN_LVALUE = -1501,
        eUSI_PATH_WRITE_FAILED = -1502,
        eUSI_PATH_NOT_A_VALID_STORE = -1503,
        eUSI_PATH_MALIGN_INSTANCES = -1504,
        eUSI_PATH_ILLEGAL_FILTER = -1505,
        eUSI_PATH_FILTERING_FAILED = -1506,
        eUSI_INSTANCE_DOES_NOT_EXIST_ANYMORE = -1600,
        eUSI_INSTANCE_ATTRIBUTE_DOES_NOT_EXIST = -1601,
        eUSI_INSTANCE_CANNOT_CREATE_MATRIX = -1602,
        eUSI_INSTANCE_IS_NOT_A_MEASUREMENT = -1603,
        eUSI_ENTITY_LIST_ILLEGAL_INDEX = -1700,
        eUSI_ENTITY_NO_BASETYPE = -1800,
        eUSI_ENTITY_NO_SUPERTYPE = -1801,
        eUSI_ENTITY_NO_BASEATTRIBUTE = -1802,
        eUSI_ENTITY_ATTRIBUTE_DOES_NOT_EXIST = -1803,
        /// <summary>
        /// Same value as eUSI_ENTITY_ATTRIBUTE_DOES_NOT_EXIST, so both names stand for one status.
        /// </summary>
        eUSI_ATTRIBUTE_DOES_NOT_EXIST = -1803,
        eUSI_ATTRIBUTE_IS_NOT_AN_ENUMERATION = -1804,
        eUSI_ATTRIBUTE_ILLEGAL_TYPE = -1805,
        eUSI_ENVIRONMENT_CANNOT_OPEN_STORE = -1900,
        eUSI_ENVIRONMENT_HAVE_OPEN_STORES = -1901,
        eUSI_ENVIRONMENT_NO_NOVALUE_FOR_TYPE = -1902,
        eUSI_ENVIRONMENT_UNKNOWN_STORENAME = -1903,
        eUSI_ENVIRONMENT_HAS_NO_PERSISTENT_KEY = -1904,
        eUSI_ENVIRONMENT_INVALID_IMPORT = -1905,
        eUSI_ENVIRONMENT_UNKNOWN_STORETYPE = -1906,
        eUSI_ENVIRONMENT_INVALID_STOREPARAM = -1907,
        eUSI_PERMISSION_DENIED = -1908,
        eUSI_MATRIX_IS_NOT_A_MEASUREMENT = -2000,
        eUSI_MATRIX_CHANNELNAME_IS_AMBIGUOUS = -2001,
        eUSI_BULK_SIZE_OVERFLOW = -2100,
        eUSI_BULK_CANNOT_GET_LENGTH = -2101,
        eUSI_BULK_CANNOT_DEDUCE_DATATYPE = -2102,
        eUSI_BULK_DOES_NOT_HAVE_A_UNIT = -2103,
        eUSI_BULK_CANNOT_SET_UNIT = -2104,
        eUSI_BULK_READ_FAILED = -2105,
        eUSI_BULK_WRITE_FAILED = -2106,
        eUSI_BULK_NO_DATA_AVAILABLE = -2107,
        eUSI_DIALOG_CANCELED = -3001,
        eUSI_DIALOG_ERROR = -3002,
        eUSI_PLUGIN_OCX_IS_MALIGN = -3100,
        /// <summary>
        /// The UDS codes run from -4000 downward, below all the other groups.
        /// </summary>
        eUSI_UDS_ERROR_BASE = -4000,  // base error
        eUSI_UDS_GLOBAL_ERROR = -4100,  // global uds error without detailed information
        eUSI_UDS_ILLEGAL_HANDLE = -4101,  // illegal handle -> see eUSI_UDS_ILLEGAL_PARAM
        eUSI_UDS_ILLEGAL_INDEX = -4102,  // illegal index -> see eUSI_UDS_ILLEGAL_PARAM
        eUSI_UDS_MODEL_MISMATCH = -4103,  // model mismatch
        eUSI_UDS_SERVER_ERROR = -4104,  // server error
        eUSI_UDS_UNKNOWN_USER = -4105,  // unknown user
        eUSI_UDS_ROLLBACK_ERROR = -4106,  // roll back error
        eUSI_UDS_ILLEGAL_KEY = -4107,  // illegal entity key -> see eUSI_UDS_ILLEGAL_PARAM
        eUSI_UDS_ATTRIB_NOT_FOUND = -4108,  // model attribute not found -> see eUSI_UDS_ILLEGAL_PARAM
        eUSI_UDS_NOT_NUMERIC = -4109,  // invalid datatype for operation -> see eUSI_UDS_ILLEGAL_TYPE
        eUSI_UDS_ILLEGAL_TYPE = -4110,  // invalid model datatype -> see eUSI_UDS_ILLEGAL_TYPE
        eUSI_UDS_VAR_NOT_FOUND = -4111,  // not implemented yet
        eUSI_UDS_ENTITY_NOT_FOUND = -4112,  // not implemented yet
        eUSI_UDS_ILLEGAL_CONFIG = -4113,  // invalid store handle  -> see eUSI_UDS_ILLEGAL_PARAM
        eUSI_UDS_ILLEGAL_TRANSNR = -4114,  // invalid transaction handle -> see eUSI_UDS_ILLEGAL_PARAM
        eUSI_UDS_ILLEGAL_UNIT = -4115,  // illegal unit
        eUSI_UDS_ILLEGAL_ERROR_NR = -4116,  // illegal UDS error number
        eUSI_UDS_CANCELED_BY_USER = -4117,  // operation has been cancelled by the user
        eUSI_UDS_NO_MEASUREMENT = -4118,  // channel has no valid measurement -> see eUSI_UDS_ILLEGAL_PARAM
        eUSI_UDS_NO_MEAQUANTITY = -4119,  // channel has no valid measurement quantity -> see eUSI_UDS_ILLEGAL_PARAM
        eUSI_UDS_NO_DIADEM_CHANNEL = -4120,  // there is no diadem channel function available for this channel
        eUSI_UDS_NO_INSTANCE = -4121,  // instance is not available
        eUSI_UDS_NOT_IMPLEMENTED = -4122,  // a call is not implemented
        eUSI_UDS_NAME_TOO_LONG = -4123,  // a name is too long
        eUSI_UDS_STORE_ERROR = -4124,  // store error
        eUSI_UDS_INTERFACE_ERROR = -4125,  // interface error
        eUSI_UDS_PMAT_ERROR = -4126,  // no valid PMAT found for operation
        eUSI_UDS_ILLEGAL_QUANTITY = -4127,  // illegal quantity -> see eUSI_UDS_ILLEGAL_PARAM
        eUSI_UDS_MISSING_OPTION = -4128,  // mission optional information
        eUSI_UDS_READONLY = -4129,  // readonly status 
        eUSI_UDS_ILLEGAL_FILTER = -4130,  // illegal test object (i.E. diadem test )-> see eUSI_UDS_ILLEGAL_PARAM
        eUSI_UDS_NO_INDEPENDENT_QUANTITY = -4131,  // independent quantity not found -> see eUSI_UDS_ILLEGAL_PARAM
        eUSI_UDS_ILLEGAL_ATTRIB_NAME = -4133,  // name of the attribute is read only -> see eUSI_UDS_READONLY
        eUSI_UDS_FILE_ERROR = -4200,  // File is damaged or it is not a valid file
        /// <summary>
        /// Has the same value as eUSI_UDS_NO_INDEPENDENT_QUANTITY, so a switch cannot list both as
        /// separate cases.
        /// </summary>
        eUSI_UDS_ILLEGAL_PARAM = -4131,  // illegal parameter

        /// <summary>
        /// Pins the enum to the full 32-bit signed range.
        /// </summary>
        eUSI_UNKNOWN = -2147483647,  // this avoids a VC++ warning
    }

    //
    // Enum tUsiType
    //
    internal enum tUsiType
    {
        /// <summary>
        /// Numbers are fixed and have gaps (10 to 23, 24 to 30), so new members must not renumber
        /// the existing ones.
        /// </summary>
        eNoTypeUsi = 0,  // NoneType, only for cleanup
        eInt8Usi = 1,  // 1 Byte integer	(any value, no NaN)
        eInt16Usi = 2,  // 2 Byte integer	(any value, no NaN)
        eInt32Usi = 3,  // 4 Byte integer	(any value, no NaN)
        eInt64Usi = 4,  // 8 Byte integer	(any value, no NaN)
        eUInt8Usi = 5,  // 1 Byte unsigned integer	(any value, no NaN)
        eUInt16Usi = 6,  // 2 Byte unsigned integer (any value, no NaN)
        eUInt32Usi = 7,  // 4 Byte unsigned integer (any value, no NaN)
        eUInt64Usi = 8,  // 8 Byte unsigned integer (any value, no NaN)
        eFloat32Usi = 9,  // 4 Byte float, size is +/-3.4E-38 .. +/-3.4E+38, accuracy is 7 decimals (range of number may vary for spe-cial FLOATs) (NaN is a permitted value)
        eFloat64Usi = 10, // 8 Byte float,  size is +/-1.7E-308 .. +/-1.7E+308, accuracy is 15 decimals (range of number may vary for special FLOATs) (NaN is a permitted value)
        eStringUsi = 23, // String, all printable unicode kind of characters are allowed			
        eEnumUsi = 24, // Enumeration: Distinct set of value labels with one-to-one corresponding integer value, the value labels  are case sensitive
        eTimeUsi = 30, // Time, resolution is 1/2^64 sec, typically stores time of a measurement, (do not use Wrappers)
        eInstanceUsi = 40, // Store instance
        eStoreUsi = 41, // Store
        eClientType01Usi = 101,  // client specific value, no automation interface support
        eClientType02Usi = 102,  // client specific value, no automation interface support
        eClientType03Usi = 103,  // client specific value, no automation interface support
        eClientType04Usi = 104,  // client specific value, no automation interface support
    }
}

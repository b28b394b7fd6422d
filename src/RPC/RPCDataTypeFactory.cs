/*
 * Maps named protocol data types to field objects that encode them. RPCDataTypeList is the single
 * table: each DataType row pairs a name with a signed id and a BasicType storage code, and every
 * lookup walks it in list order and stops at the first match. GetByBasicType is where every
 * field-producing lookup ends, turning a storage code into a fresh RPCField subclass. The private
 * flag rpcUseStorageType decides which numeric key the id-based lookups compare and return: the
 * BasicType code while it is true, the row id otherwise. GetIdByDataTypeName and
 * GetDataTypeNameById therefore only agree while both run under the same setting.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCDataTypeFactory
    {
        /// <summary>
        /// While true, the numeric lookups use BasicType codes; when false, they use DataType.id. A
        /// number produced under one setting does not resolve under the other:
        /// GetIdByDataTypeName("Temperature") gives 7 when true and -37 when false.
        /// </summary>
        private static bool rpcUseStorageType = true;

        /// <summary>
        /// One row of RPCDataTypeList. The name lookups match name exactly and case-sensitively, id
        /// is the row's own number, and basicType selects the field class built by GetByBasicType.
        /// The properties are settable and the rows sit in a shared static list, so changing a row
        /// affects every later lookup.
        /// </summary>
        public class DataType
        {
            public string name { get; set; }
            public short id { get; set; }
            public BasicType basicType { get; set; }

            public DataType(string name, short id, BasicType basicType)
            {
                this.name = name;
                this.id = id;
                this.basicType = basicType;
            }
        }

        /// <summary>
        /// These are storage codes: their integer values are the numbers compared and returned by
        /// the lookups while rpcUseStorageType is true, so they must stay distinct. Declaration
        /// order is not numeric order.
        /// </summary>
        public enum BasicType
        {
            Bool = 13,
            Int8 = 12,
            UInt8 = 1,
            Int16 = 4,
            UInt16 = 2,
            Int32 = 5,
            UInt32 = 3,
            Int64 = 6,
            UInt64 = 96,
            Real32 = 7,

            String3 = 99,
            String8 = 97,
            String16 = 98,
            String20 = 9,
            String32 = 10,
            String64 = 11,
            Unknown = 255,
        }

        /// <summary>
        /// Lookups return the first match in this order, which matters where keys repeat.
        /// "String32" and "Unknown" share id -2, so an id search for -2 finds "String32". Many rows
        /// share a BasicType, so a storage-code search for 7 (Real32) finds "Float". No row carries
        /// Bool, UInt64, String3, String8 or String16, so storage-code lookups for those codes find
        /// nothing, even though GetByBasicType handles them. Only the reference is readonly; rows
        /// can still be added or changed.
        /// </summary>
        public static readonly List<DataType> RPCDataTypeList = new List<DataType>()
        {
            new DataType("Int8", -102, BasicType.Int8),
            new DataType("Uint8", -101, BasicType.UInt8),
            new DataType("Int16", -104, BasicType.Int16),
            new DataType("Uint16", -103, BasicType.UInt16),
            new DataType("Int32", -106, BasicType.Int32),
            new DataType("Uint32", -105, BasicType.UInt32),
            new DataType("Float", -5, BasicType.Real32),
            new DataType("String", -4, BasicType.String64),
            new DataType("String64", -3, BasicType.String64),
            new DataType("String32", -2, BasicType.String32),
            new DataType("String20", -1, BasicType.String20),
            new DataType("Unknown", -2, BasicType.Unknown),

            new DataType("Ss", -43, BasicType.UInt16),
            new DataType("Mm", -42, BasicType.UInt16),
            new DataType("Volumetricflow", -41, BasicType.Real32),
            new DataType("Volume", -40, BasicType.Real32),
            new DataType("Voltage", -39, BasicType.Real32),
            new DataType("Tempdiff", -38, BasicType.Real32),
            new DataType("Temperature", -37, BasicType.Real32),
            new DataType("Speed", -36, BasicType.Real32),
            new DataType("Resistance", -35, BasicType.Real32),
            new DataType("Relativehumidity", -34, BasicType.Real32),
            new DataType("Pressdiff", -33, BasicType.Real32),
            new DataType("Pressure", -32, BasicType.Real32),
            new DataType("Power", -31, BasicType.Real32),
            new DataType("Percentage", -30, BasicType.Int16),
            new DataType("Massflow", -29, BasicType.Real32),
            new DataType("Mass", -28, BasicType.Real32),
            new DataType("Illuminance", -27, BasicType.Real32),
            new DataType("Frequency", -26, BasicType.Real32),
            new DataType("Energy", -25, BasicType.Real32),
            new DataType("Electricfield", -24, BasicType.Real32),
            new DataType("Distance", -23, BasicType.Real32),
            new DataType("Length", -22, BasicType.Real32),
            new DataType("Current", -21, BasicType.Real32),
            new DataType("Count", -20, BasicType.Int64),
            new DataType("Area", -19, BasicType.Real32),
            new DataType("Angle", -18, BasicType.Real32),
            new DataType("Acceleration", -17, BasicType.Real32),
            new DataType("Password", -16, BasicType.String32),
            new DataType("Hh", -15, BasicType.UInt16),
            new DataType("Hhmm", -14, BasicType.UInt16),
            new DataType("Mmss", -13, BasicType.UInt16),
            new DataType("Datetimeinyear", -12, BasicType.UInt32),
            new DataType("Dateinyear", -11, BasicType.UInt32),
            new DataType("Datetime", -10, BasicType.UInt32),
            new DataType("Date", -9, BasicType.UInt32),
            new DataType("Weeknumber", -8, BasicType.UInt32),
            new DataType("Month", -7, BasicType.UInt32),
            new DataType("Integer", -6, BasicType.Int32),

            new DataType("Typereference", 1, BasicType.Int16),
            new DataType("Refrigerant", 2, BasicType.Int16),
            new DataType("Inputsignal", 3, BasicType.Int16),
            new DataType("Pressinputsignal", 4, BasicType.Int16),
            new DataType("Tempinputsignal", 5, BasicType.Int16),
            new DataType("Io_Hardwaretype", 6, BasicType.Int16),
            new DataType("Iomodule", 7, BasicType.Int16),
            new DataType("Pointmode", 8, BasicType.Int16),
            new DataType("Functionquicksetup", 9, BasicType.Int16),
            new DataType("Funclevelset", 10, BasicType.Int16),
            new DataType("Casemainswitch", 11, BasicType.Int16),
            new DataType("Mainswitch", 12, BasicType.Int16),
            new DataType("Offon", 13, BasicType.Int16),
            new DataType("Offontoggle", 14, BasicType.Int16),
            new DataType("Closeopen", 15, BasicType.Int16),
            new DataType("Noyes", 16, BasicType.Int16),
            new DataType("Measurementtypeenumtype", 17, BasicType.Int16),
            new DataType("Unittypetemp", 18, BasicType.Int16),
            new DataType("Unittypepressure", 19, BasicType.Int16),
            new DataType("Unittype", 20, BasicType.Int16),
            new DataType("Hwerrortype", 21, BasicType.Int16),
            new DataType("Okfail", 22, BasicType.Int16),
            new DataType("Compressortype", 23, BasicType.Int16),
            new DataType("Packappltype", 24, BasicType.Int16),
            new DataType("Compressorapplication", 25, BasicType.Int16),
            new DataType("Compressorshift", 26, BasicType.Int16),
            new DataType("Condensercontroltype", 27, BasicType.Int16),
            new DataType("Thermostatmode", 28, BasicType.Int16),
            new DataType("Foodtype", 29, BasicType.Int16),
            new DataType("Defrostmethod", 30, BasicType.Int16),
            new DataType("Fanduringdefrost", 31, BasicType.Int16),
            new DataType("Defroststopmethod", 32, BasicType.Int16),
            new DataType("Daylightsaving", 33, BasicType.Int16),
            new DataType("Lightconfig", 34, BasicType.Int16),
            new DataType("Tempstep", 35, BasicType.Int16),
            new DataType("Usertype", 36, BasicType.Int16),
            new DataType("Adaptivedefrostmode", 37, BasicType.Int16),
            new DataType("Railheatduringdefrost", 38, BasicType.Int16),
            new DataType("Shmode", 39, BasicType.Int16),
            new DataType("Humidityinputsignal", 40, BasicType.Int16),
            new DataType("Caseapplmode", 41, BasicType.Int16),
            new DataType("Weekdaystart", 42, BasicType.Int16),
            new DataType("Language", 43, BasicType.Int16),
            new DataType("Railheatcontrolmode", 44, BasicType.Int16),
            new DataType("Fanatforcedclosing", 45, BasicType.Int16),
            new DataType("Lightatmainswoff", 46, BasicType.Int16),
            new DataType("Alarmstatus", 47, BasicType.Int16),
            new DataType("Heatrecoverselection", 48, BasicType.Int16),
            new DataType("Devicetype", 49, BasicType.Int16),
            new DataType("Regulationconditioncase", 51, BasicType.Int16),
            new DataType("Diconfigcase", 52, BasicType.Int16),
            new DataType("Casecleaning", 53, BasicType.Int16),
            new DataType("Displayreadoutselect", 54, BasicType.Int16),
            new DataType("Controlstate", 55, BasicType.Int16),
            new DataType("Thermostatbandselect", 56, BasicType.Int16),
            new DataType("Adaptivedefroststate", 57, BasicType.Int16),
            new DataType("Alarmrelaypriority", 58, BasicType.Int16),
            new DataType("Do_Caseconfig", 59, BasicType.Int16),
            new DataType("Ao_Caseconfig", 60, BasicType.Int16),
            new DataType("Ai_Caseconfig", 61, BasicType.Int16),
            new DataType("Casetype", 62, BasicType.Int16),
            new DataType("Ao_Voltage_Signaltype", 63, BasicType.Int16),
            new DataType("Fanpulsingmode", 64, BasicType.Int16),
            new DataType("Displayreadoutstep", 65, BasicType.Int16),
            new DataType("Casecompstepmode", 66, BasicType.Int16),
            new DataType("Foodsensorselection", 67, BasicType.Int16),
            new DataType("Alarmpriority", 68, BasicType.Int16),
            new DataType("Boolean", 69, BasicType.Int16),
            new DataType("Unittypepercentage", 70, BasicType.Int16),
            new DataType("Io_Hardwaretypeinput", 71, BasicType.Int16),
            new DataType("Io_Hardwaretypeoutput", 72, BasicType.Int16),
            new DataType("Outputsignal", 73, BasicType.Int16),
            new DataType("Inputoutputsignal", 74, BasicType.Int16),
            new DataType("Do_Output_Signaltype", 75, BasicType.Int16),

            new DataType("Segment", 100, BasicType.Int16),
            new DataType("Weekday", 101, BasicType.Int16),
            new DataType("Sw_Suffix", 102, BasicType.Int16),
            new DataType("Man_Offon", 103, BasicType.Int16),
            new DataType("Thermostattoggle", 104, BasicType.Int16),
            new DataType("Fieldbustype", 105, BasicType.Int16),
            new DataType("Bauterate", 106, BasicType.Int16),
            new DataType("Parityandstopbit", 107, BasicType.Int16),
            new DataType("Tempinputsignal_temp", 108, BasicType.Int16),
            new DataType("Unittypetemp_2", 109, BasicType.Int16),
            new DataType("VIO_total_list_case", 115, BasicType.Int16),
        };

        /// <summary>
        /// Turns a numeric key into a new field object. The result depends only on the matched
        /// row's basicType, so in storage mode every row with that code gives the same kind of
        /// field; for example, 2 matches "Uint16" and yields an RPCUInt16.
        /// </summary>
        public static RPCField GetByDataType(short dataType)
        {

            if (rpcUseStorageType)
            {
                foreach (DataType type in RPCDataTypeList)
                {
                    if ((short)type.basicType == dataType)
                    {
                        return GetByBasicType(type.basicType);
                    }
                }
            } else
            {
                // Id mode: -37 matches "Temperature" and yields an RPCReal32.
                foreach (DataType type in RPCDataTypeList)
                {
                    if (type.id == dataType)
                    {
                        return GetByBasicType(type.basicType);
                    }
                }
            }
            
            // No row matched, for example code 13 (Bool) in storage mode; callers get null rather
            // than a default field.
            return null;
        }

        /// <summary>
        /// Routes through GetByDataType, so the cast code is treated as a storage code only while
        /// rpcUseStorageType is true; in id mode it is compared with row ids.
        /// GetByStorageType(BasicType.String8) returns null because no row carries String8.
        /// </summary>
        public static RPCField GetByStorageType(BasicType storageType)
        {
            return GetByDataType((short)storageType);
        }

        /// <summary>
        /// The name match is exact and case-sensitive: "uint8" finds nothing, "Uint8" does. In
        /// storage mode the answer is the row's code; for example, "Temperature" gives 7, and
        /// GetDataTypeNameById turns 7 back into "Float", not "Temperature".
        /// </summary>
        public static short GetIdByDataTypeName(string dataTypeName)
        {
            foreach (DataType type in RPCDataTypeList)
            {
                if (type.name == dataTypeName)
                {
                    if (rpcUseStorageType)
                    {
                        return (short) type.basicType;
                    } else
                    {
                        return type.id;
                    }
                }
            }
            // 0 is neither a row id nor a BasicType code, so it marks an unknown name.
            return 0;
        }

        /// <summary>
        /// Reverse of GetIdByDataTypeName, returning the first row in list order whose key equals
        /// id. In storage mode, 11 (String64) gives "String" and 4 gives "Int16".
        /// </summary>
        public static string GetDataTypeNameById(short id)
        {
            foreach (DataType type in RPCDataTypeList)
            {
                if (rpcUseStorageType)
                {
                    if ((short)type.basicType == id)
                    {
                        return type.name;
                    }
                } else
                {
                    if (type.id == id)
                    {
                        return type.name;
                    }
                }
            }
            // No row matched the key under the current mode.
            return "";
        }

        /// <summary>
        /// Unlike the numeric lookups, this ignores rpcUseStorageType and resolves every listed
        /// name; for example, "Percentage" gives an RPCInt16 and "Count" an RPCInt64. An unlisted
        /// name gives null.
        /// </summary>
        public static RPCField GetByDataTypeName(string dataTypeName)
        {
            foreach (DataType type in RPCDataTypeList)
            {
                if (type.name == dataTypeName)
                {
                    return GetByBasicType(type.basicType);
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a new field on every call, so each caller gets its own payload buffer. Numbers
        /// cast to BasicType that are outside the enum reach the default branch.
        /// </summary>
        public static RPCField GetByBasicType(BasicType basicType)
        {
            switch (basicType)
            {
                // Bool shares the one-byte signed RPCInt8 encoding.
                case BasicType.Bool: return new RPCInt8();

                case BasicType.Int8: return new RPCInt8();
                case BasicType.UInt8: return new RPCUInt8();

                case BasicType.Int16: return new RPCInt16();
                case BasicType.UInt16: return new RPCUInt16();

                case BasicType.Int32: return new RPCInt32();
                case BasicType.UInt32: return new RPCUInt32();

                case BasicType.Int64: return new RPCInt64();
                case BasicType.UInt64: return new RPCUInt64();

                case BasicType.Real32: return new RPCReal32();

                case BasicType.String3: return new RPCString3();
                case BasicType.String8: return new RPCString8();
                case BasicType.String16: return new RPCString16();
                case BasicType.String20: return new RPCString20();
                case BasicType.String32: return new RPCString32();
                case BasicType.String64: return new RPCString64();
                // Unknown is decoded as an RPCString32.
                case BasicType.Unknown: return new RPCString32();

                default: return null;
            }
        }
    }
}

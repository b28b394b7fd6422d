using System.Collections.Generic;

namespace RPC
{
    /// <summary>
    /// Maps named controller data types to wire ids and to the RPCField class that stores them. All
    /// lookups scan RPCDataTypeList in order, so the first matching entry wins.
    /// </summary>
    public class RPCDataTypeFactory
    {
        /// <summary>
        /// Selects which number identifies a type on the wire: true uses the BasicType storage
        /// code, false uses the per-name id from the table.
        /// </summary>
        private static bool rpcUseStorageType = true;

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
        /// Storage codes sent on the wire when rpcUseStorageType is set. Bool, UInt64, String3,
        /// String8 and String16 appear in no table entry, so GetByDataType cannot return them.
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
        /// Several names share one BasicType (every enum type maps to Int16), so lookups by storage
        /// code return the first entry with that code; "Unknown" also reuses id -2 from "String32".
        /// </summary>
        public static readonly List<DataType> RPCDataTypeList = new List<DataType>()
        {
            new DataType("Int8", ((short)-102), BasicType.Int8),
            new DataType("Uint8", ((short)-101), BasicType.UInt8),
            new DataType("Int16", ((short)-104), BasicType.Int16),
            new DataType("Uint16", ((short)-103), BasicType.UInt16),
            new DataType("Int32", ((short)-106), BasicType.Int32),
            new DataType("Uint32", ((short)-105), BasicType.UInt32),
            new DataType("Float", ((short)-5), BasicType.Real32),
            new DataType("String", ((short)-4), BasicType.String64),
            new DataType("String64", ((short)-3), BasicType.String64),
            new DataType("String32", ((short)-2), BasicType.String32),
            new DataType("String20", ((short)-1), BasicType.String20),
            new DataType("Unknown", ((short)-2), BasicType.Unknown),

            new DataType("Ss", ((short)-43), BasicType.UInt16),
            new DataType("Mm", ((short)-42), BasicType.UInt16),
            new DataType("Volumetricflow", ((short)-41), BasicType.Real32),
            new DataType("Volume", ((short)-40), BasicType.Real32),
            new DataType("Voltage", ((short)-39), BasicType.Real32),
            new DataType("Tempdiff", ((short)-38), BasicType.Real32),
            new DataType("Temperature", ((short)-37), BasicType.Real32),
            new DataType("Speed", ((short)-36), BasicType.Real32),
            new DataType("Resistance", ((short)-35), BasicType.Real32),
            new DataType("Relativehumidity", ((short)-34), BasicType.Real32),
            new DataType("Pressdiff", ((short)-33), BasicType.Real32),
            new DataType("Pressure", ((short)-32), BasicType.Real32),
            new DataType("Power", ((short)-31), BasicType.Real32),
            new DataType("Percentage", ((short)-30), BasicType.Int16),
            new DataType("Massflow", ((short)-29), BasicType.Real32),
            new DataType("Mass", ((short)-28), BasicType.Real32),
            new DataType("Illuminance", ((short)-27), BasicType.Real32),
            new DataType("Frequency", ((short)-26), BasicType.Real32),
            new DataType("Energy", ((short)-25), BasicType.Real32),
            new DataType("Electricfield", ((short)-24), BasicType.Real32),
            new DataType("Distance", ((short)-23), BasicType.Real32),
            new DataType("Length", ((short)-22), BasicType.Real32),
            new DataType("Current", ((short)-21), BasicType.Real32),
            new DataType("Count", ((short)-20), BasicType.Int64),
            new DataType("Area", ((short)-19), BasicType.Real32),
            new DataType("Angle", ((short)-18), BasicType.Real32),
            new DataType("Acceleration", ((short)-17), BasicType.Real32),
            new DataType("Password", ((short)-16), BasicType.String32),
            new DataType("Hh", ((short)-15), BasicType.UInt16),
            new DataType("Hhmm", ((short)-14), BasicType.UInt16),
            new DataType("Mmss", ((short)-13), BasicType.UInt16),
            new DataType("Datetimeinyear", ((short)-12), BasicType.UInt32),
            new DataType("Dateinyear", ((short)-11), BasicType.UInt32),
            new DataType("Datetime", ((short)-10), BasicType.UInt32),
            new DataType("Date", ((short)-9), BasicType.UInt32),
            new DataType("Weeknumber", ((short)-8), BasicType.UInt32),
            new DataType("Month", ((short)-7), BasicType.UInt32),
            new DataType("Integer", ((short)-6), BasicType.Int32),

            new DataType("Typereference", ((short)1), BasicType.Int16),
            new DataType("Refrigerant", ((short)2), BasicType.Int16),
            new DataType("Inputsignal", ((short)3), BasicType.Int16),
            new DataType("Pressinputsignal", ((short)4), BasicType.Int16),
            new DataType("Tempinputsignal", ((short)5), BasicType.Int16),
            new DataType("Io_Hardwaretype", ((short)6), BasicType.Int16),
            new DataType("Iomodule", ((short)7), BasicType.Int16),
            new DataType("Pointmode", ((short)8), BasicType.Int16),
            new DataType("Functionquicksetup", ((short)9), BasicType.Int16),
            new DataType("Funclevelset", ((short)10), BasicType.Int16),
            new DataType("Casemainswitch", ((short)11), BasicType.Int16),
            new DataType("Mainswitch", ((short)12), BasicType.Int16),
            new DataType("Offon", ((short)13), BasicType.Int16),
            new DataType("Offontoggle", ((short)14), BasicType.Int16),
            new DataType("Closeopen", ((short)15), BasicType.Int16),
            new DataType("Noyes", ((short)16), BasicType.Int16),
            new DataType("Measurementtypeenumtype", ((short)17), BasicType.Int16),
            new DataType("Unittypetemp", ((short)18), BasicType.Int16),
            new DataType("Unittypepressure", ((short)19), BasicType.Int16),
            new DataType("Unittype", ((short)20), BasicType.Int16),
            new DataType("Hwerrortype", ((short)21), BasicType.Int16),
            new DataType("Okfail", ((short)22), BasicType.Int16),
            new DataType("Compressortype", ((short)23), BasicType.Int16),
            new DataType("Packappltype", ((short)24), BasicType.Int16),
            new DataType("Compressorapplication", ((short)25), BasicType.Int16),
            new DataType("Compressorshift", ((short)26), BasicType.Int16),
            new DataType("Condensercontroltype", ((short)27), BasicType.Int16),
            new DataType("Thermostatmode", ((short)28), BasicType.Int16),
            new DataType("Foodtype", ((short)29), BasicType.Int16),
            new DataType("Defrostmethod", ((short)30), BasicType.Int16),
            new DataType("Fanduringdefrost", ((short)31), BasicType.Int16),
            new DataType("Defroststopmethod", ((short)32), BasicType.Int16),
            new DataType("Daylightsaving", ((short)33), BasicType.Int16),
            new DataType("Lightconfig", ((short)34), BasicType.Int16),
            new DataType("Tempstep", ((short)35), BasicType.Int16),
            new DataType("Usertype", ((short)36), BasicType.Int16),
            new DataType("Adaptivedefrostmode", ((short)37), BasicType.Int16),
            new DataType("Railheatduringdefrost", ((short)38), BasicType.Int16),
            new DataType("Shmode", ((short)39), BasicType.Int16),
            new DataType("Humidityinputsignal", ((short)40), BasicType.Int16),
            new DataType("Caseapplmode", ((short)41), BasicType.Int16),
            new DataType("Weekdaystart", ((short)42), BasicType.Int16),
            new DataType("Language", ((short)43), BasicType.Int16),
            new DataType("Railheatcontrolmode", ((short)44), BasicType.Int16),
            new DataType("Fanatforcedclosing", ((short)45), BasicType.Int16),
            new DataType("Lightatmainswoff", ((short)46), BasicType.Int16),
            new DataType("Alarmstatus", ((short)47), BasicType.Int16),
            new DataType("Heatrecoverselection", ((short)48), BasicType.Int16),
            new DataType("Devicetype", ((short)49), BasicType.Int16),
            new DataType("Regulationconditioncase", ((short)51), BasicType.Int16),
            new DataType("Diconfigcase", ((short)52), BasicType.Int16),
            new DataType("Casecleaning", ((short)53), BasicType.Int16),
            new DataType("Displayreadoutselect", ((short)54), BasicType.Int16),
            new DataType("Controlstate", ((short)55), BasicType.Int16),
            new DataType("Thermostatbandselect", ((short)56), BasicType.Int16),
            new DataType("Adaptivedefroststate", ((short)57), BasicType.Int16),
            new DataType("Alarmrelaypriority", ((short)58), BasicType.Int16),
            new DataType("Do_Caseconfig", ((short)59), BasicType.Int16),
            new DataType("Ao_Caseconfig", ((short)60), BasicType.Int16),
            new DataType("Ai_Caseconfig", ((short)61), BasicType.Int16),
            new DataType("Casetype", ((short)62), BasicType.Int16),
            new DataType("Ao_Voltage_Signaltype", ((short)63), BasicType.Int16),
            new DataType("Fanpulsingmode", ((short)64), BasicType.Int16),
            new DataType("Displayreadoutstep", ((short)65), BasicType.Int16),
            new DataType("Casecompstepmode", ((short)66), BasicType.Int16),
            new DataType("Foodsensorselection", ((short)67), BasicType.Int16),
            new DataType("Alarmpriority", ((short)68), BasicType.Int16),
            new DataType("Boolean", ((short)69), BasicType.Int16),
            new DataType("Unittypepercentage", ((short)70), BasicType.Int16),
            new DataType("Io_Hardwaretypeinput", ((short)71), BasicType.Int16),
            new DataType("Io_Hardwaretypeoutput", ((short)72), BasicType.Int16),
            new DataType("Outputsignal", ((short)73), BasicType.Int16),
            new DataType("Inputoutputsignal", ((short)74), BasicType.Int16),
            new DataType("Do_Output_Signaltype", ((short)75), BasicType.Int16),

            new DataType("Segment", ((short)100), BasicType.Int16),
            new DataType("Weekday", ((short)101), BasicType.Int16),
            new DataType("Sw_Suffix", ((short)102), BasicType.Int16),
            new DataType("Man_Offon", ((short)103), BasicType.Int16),
            new DataType("Thermostattoggle", ((short)104), BasicType.Int16),
            new DataType("Fieldbustype", ((short)105), BasicType.Int16),
            new DataType("Bauterate", ((short)106), BasicType.Int16),
            new DataType("Parityandstopbit", ((short)107), BasicType.Int16),
            new DataType("Tempinputsignal_temp", ((short)108), BasicType.Int16),
            new DataType("Unittypetemp_2", ((short)109), BasicType.Int16),
            new DataType("VIO_total_list_case", ((short)115), BasicType.Int16),
        };

        /// <summary>
        /// Returns a fresh field for a wire type code, or null when no table entry matches.
        /// </summary>
        public static RPCField GetByDataType(short dataType)
        {

            // With storage types, the code is matched against BasicType, so Temperature and Float
            // both resolve to RPCReal32.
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
                foreach (DataType type in RPCDataTypeList)
                {
                    if (type.id == dataType)
                    {
                        return GetByBasicType(type.basicType);
                    }
                }
            }
            
            // Reached for codes present in neither column, for example BasicType.Bool (13).
            return null;
        }

        /// <summary>
        /// Goes through the table rather than straight to GetByBasicType, so a storage type with no
        /// table entry yields null.
        /// </summary>
        public static RPCField GetByStorageType(BasicType storageType)
        {
            return GetByDataType((short)storageType);
        }

        /// <summary>
        /// Returns 0 for an unknown name; 0 is neither a table id nor a storage code.
        /// </summary>
        public static short GetIdByDataTypeName(string dataTypeName)
        {
            foreach (DataType type in RPCDataTypeList)
            {
                if (type.name == dataTypeName)
                {
                    // With storage types on, "Percentage" returns 4 (Int16), not its table id -30.
                    if (rpcUseStorageType)
                    {
                        return (short) type.basicType;
                    } else
                    {
                        return type.id;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// With storage types on, the first name holding that code wins, so 4 returns "Int16",
        /// never "Percentage"; 7 returns "Float".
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
            // An empty string means no entry matched.
            return "";
        }

        /// <summary>
        /// Name matching is exact and case-sensitive, so "UInt8" misses the "Uint8" entry and
        /// returns null.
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
        /// Each call returns a new instance, so callers may fill it without sharing state.
        /// </summary>
        public static RPCField GetByBasicType(BasicType basicType)
        {
            switch (basicType)
            {
                // Bool is carried in one signed byte.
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
                // Unknown types are decoded as 32-character strings.
                case BasicType.Unknown: return new RPCString32();

                // Reached only for enum values not listed above.
                default: return null;
            }
        }
    }
}

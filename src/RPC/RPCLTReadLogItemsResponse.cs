/*
 * Decodes and encodes a reply to a log-items query: a status, an entry count, then that many log
 * point records. Decoding reads each field from the shared buffer in turn and stops with false at
 * the first one that fails. Encoding writes the same sequence, driven by the count rather than by
 * the list.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCLTReadLogItemsResponse : RPCBasic
    {
        public RPCUInt8 status;
        /// <summary>
        /// Number of log point records that follow on the wire; both decoding and encoding loop on
        /// this value.
        /// </summary>
        public RPCUInt8 numberOfEntries;
        public List<RPCLogPoint> points;

        public RPCLTReadLogItemsResponse() : base()
        {
            status = new RPCUInt8();
            numberOfEntries = new RPCUInt8();
            points = new List<RPCLogPoint>();
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (!status.SetPayload(ref in_payload)) return false;
            if (!numberOfEntries.SetPayload(ref in_payload)) return false;

            // Points are appended to the existing list, which is not cleared first, so decoding
            // into a used object adds to the old entries. On failure the points decoded so far
            // stay in the list.
            for (int i = 0; i < numberOfEntries.GetValue(); i++)
            {
                RPCLogPoint point = new RPCLogPoint();
                if (point.SetPayload(ref in_payload))
                {
                    this.points.Add(point);
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> buff = new List<byte>();
            buff.AddRange(status.GetPayload());
            buff.AddRange(numberOfEntries.GetPayload());

            // numberOfEntries must not exceed points.Count before encoding; for example, a count
            // of 3 with two points makes points[2] throw. Points beyond the count are not written.
            for (int i = 0; i < numberOfEntries.GetValue(); i++)
            {
                buff.AddRange(points[i].GetPayload());
            }

            return buff.ToArray();
        }


        /// <summary>
        /// Meanings of the status byte; decoding stores the byte as read and does not check it
        /// against these values.
        /// </summary>
        public enum Status
        {
            Ok = 0,
            OkEnd = 1,
            NoEntriesFound = 2,
            ErrorInInput = 3
        }

        /// <summary>
        /// One log entry with a fixed layout of five fields; SetPayload and GetPayload visit them
        /// in the same order, and that order defines the bytes.
        /// </summary>
        public class RPCLogPoint : RPCBasic
        {
            public RPCUInt16 logId;
            public RPCUInt32 parameterId;
            public RPCUInt8 logType;
            public RPCUInt32 sampleRate;
            public RPCLocalWinterTime firstSample;

            public RPCLogPoint() : base()
            {
                logId = new RPCUInt16();
                parameterId = new RPCUInt32();
                logType = new RPCUInt8();
                sampleRate = new RPCUInt32();
                firstSample = new RPCLocalWinterTime();
            }

            /// <summary>
            /// Meanings of the logType byte; it is stored as read and not validated.
            /// </summary>
            public enum LogType
            {
                FoodSafetyLog = 0,
                ServiceLog = 1,
                EventLog = 2,
                InternalLog = 3,
                InternalHiddenLog = 4
            }

            public override bool SetPayload(ref byte[] in_payload)
            {
                if (!logId.SetPayload(ref in_payload)) return false;
                if (!parameterId.SetPayload(ref in_payload)) return false;
                if (!logType.SetPayload(ref in_payload)) return false;
                if (!sampleRate.SetPayload(ref in_payload)) return false;
                if (!firstSample.SetPayload(ref in_payload)) return false;

                return true;
            }

            public override byte[] GetPayload()
            {
                List<byte> buff = new List<byte>();
                buff.AddRange(logId.GetPayload());
                buff.AddRange(parameterId.GetPayload());
                buff.AddRange(logType.GetPayload());
                buff.AddRange(sampleRate.GetPayload());
                buff.AddRange(firstSample.GetPayload());

                return buff.ToArray();
            }
        }
    }
}

/*
 * Decodes and encodes a reply listing log items: a status, an entry count and that many log point
 * records. Each record describes one log through its identifier, global parameter identifier, log
 * type, sample rate and log period. Decoding reads from the shared buffer in that order and
 * returns false at the first failure. Encoding writes the same sequence, looping on the count.
 */
using System;
using System.Collections.Generic;

namespace RPC
{
    public class RPCReadLogItemsResponse : RPCBasic
    {
        public RPCUInt8 status;
        public RPCUInt8 numberOfEntries;
        public List<RPCLogPoint> points;

        public RPCReadLogItemsResponse() : base()
        {
            status = new RPCUInt8();
            numberOfEntries = new RPCUInt8();
            points = new List<RPCLogPoint>();
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (!status.SetPayload(ref in_payload)) return false;
            if (!numberOfEntries.SetPayload(ref in_payload)) return false;

            // Points are appended without clearing the list, and points decoded before a failure
            // remain in it.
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

            // numberOfEntries must not exceed points.Count when encoding; points past the count
            // are not written.
            for (int i = 0; i < numberOfEntries.GetValue(); i++)
            {
                buff.AddRange(points[i].GetPayload());
            }

            return buff.ToArray();
        }



        /// <summary>
        /// Meanings of the status byte; decoding stores it as read without checking it.
        /// </summary>
        public enum Status
        {
            Ok = 0,
            NoEntriesFound = 1,
            ErrorInInput = 2
        }

        public class RPCLogPoint : RPCBasic
        {
            public RPCUInt16 logId;
            public RPCGlobalParameterId globalParameterId;
            public RPCUInt8 logType;
            /// <summary>
            /// Mantissa and exponent pair; GetRate turns it into a single number.
            /// </summary>
            public RPCSampleRate sampleRate;
            public RPCUInt32 logPeriod;

            public RPCLogPoint() : base()
            {
                logId = new RPCUInt16();
                globalParameterId = new RPCGlobalParameterId();
                logType = new RPCUInt8();
                sampleRate = new RPCSampleRate();
                logPeriod = new RPCUInt32();
            }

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
                if (!globalParameterId.SetPayload(ref in_payload)) return false;
                if (!logType.SetPayload(ref in_payload)) return false;
                if (!sampleRate.SetPayload(ref in_payload)) return false;
                if (!logPeriod.SetPayload(ref in_payload)) return false;
                return true;
            }

            public override byte[] GetPayload()
            {
                List<byte> buff = new List<byte>();
                buff.AddRange(logId.GetPayload());
                buff.AddRange(globalParameterId.GetPayload());
                buff.AddRange(logType.GetPayload());
                buff.AddRange(sampleRate.GetPayload());
                buff.AddRange(logPeriod.GetPayload());

                return buff.ToArray();
            }


            /// <summary>
            /// Computes x times ten to the power y in double, then narrows the result to float. For
            /// example, x = 5 and y = -1 give 0.5, and x = 25 and y = 2 give 2500.
            /// </summary>
            public float GetRate()
            {
                return (float)(sampleRate.x.GetValue() * Math.Pow(10, sampleRate.y.GetValue()));
            }

        }
    }
}

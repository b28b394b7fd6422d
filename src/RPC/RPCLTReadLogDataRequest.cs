/*
 * Maps a log data read request between its fields and bytes. The six fields are read one after
 * another from a single buffer passed by reference, then concatenated back in the identical order,
 * so reading and then writing reproduces the bytes that were read. Both time bounds use the same
 * local time type.
 */
using System.Collections.Generic;
using System.Linq;

namespace RPC
{
    public class RPCLTReadLogDataRequest : RPCBasic
    {
        
        public RPCUInt16 logId;
        public RPCUInt32 globalParameterId;
        public RPCLocalWinterTime startTime;
        public RPCLocalWinterTime endTime;
        public RPCUInt8 serviceMethod;
        public RPCUInt32 snapShotRate;

        public RPCLTReadLogDataRequest()
        {
            logId = new RPCUInt16();
            globalParameterId = new RPCUInt32();
            startTime = new RPCLocalWinterTime();
            endTime = new RPCLocalWinterTime();
            serviceMethod = new RPCUInt8();
            snapShotRate = new RPCUInt32();
        }

        /// <summary>
        /// The order of these calls is the byte layout; moving one line shifts every later field
        /// onto the wrong bytes.
        /// </summary>
        public override bool SetPayload(ref byte[] in_payload)
        {
            
            if (!logId.SetPayload(ref in_payload)) { return false; }
            if (!globalParameterId.SetPayload(ref in_payload)) { return false; }
            if (!startTime.SetPayload(ref in_payload)) { return false; }
            if (!endTime.SetPayload(ref in_payload)) { return false; }
            if (!serviceMethod.SetPayload(ref in_payload)) { return false; }
            if (!snapShotRate.SetPayload(ref in_payload)) { return false; }


            return true;
        }

        /// <summary>
        /// Every field object is created in the constructor, so no null checks are needed before
        /// concatenating.
        /// </summary>
        public override byte[] GetPayload()
        {
            List<byte> payload = new List<byte>();

            payload.AddRange(logId.GetPayload());
            payload.AddRange(globalParameterId.GetPayload());
            payload.AddRange(startTime.GetPayload());
            payload.AddRange(endTime.GetPayload());
            payload.AddRange(serviceMethod.GetPayload());
            payload.AddRange(snapShotRate.GetPayload());

            return payload.ToArray();
        }
 
    }
}

/*
 * Encodes and decodes a log-data request with a fixed layout: log ID, global parameter ID, start
 * time, end time and a service method byte. SetPayload reads them in that order from the ref array
 * and stops at the first failure. GetPayload concatenates them in the same order, so any new field
 * must go at the same place in both methods.
 */
using System.Collections.Generic;

namespace RPC
{
	public class RPCReadLogDataRequest : RPCBasic
    {
		public RPCUInt16 logId;
		public RPCGlobalParameterId globalParameterId;
		public RPCLocalWinterTime startTime;
		public RPCLocalWinterTime endTime;
		public RPCUInt8 serviceMethod;

        public RPCReadLogDataRequest()
		{    
		    logId = new RPCUInt16();
			globalParameterId = new RPCGlobalParameterId();
			startTime = new RPCLocalWinterTime();
			endTime = new RPCLocalWinterTime();
			serviceMethod = new RPCUInt8();
		}

        public override bool SetPayload(ref byte[] in_payload)
        {
			if (logId.SetPayload(ref in_payload) == false)
				return false;
			if (globalParameterId.SetPayload(ref in_payload) == false)
				return false;
			if (startTime.SetPayload(ref in_payload) == false)
				return false;
			if (endTime.SetPayload(ref in_payload) == false)
				return false;
			if (serviceMethod.SetPayload(ref in_payload) == false)
				return false;
            return true;
        }

        public override byte[] GetPayload()
        {
			List<byte> temp = new List<byte>();

			temp.AddRange(logId.GetPayload());
			temp.AddRange(globalParameterId.GetPayload());
			temp.AddRange(startTime.GetPayload());
			temp.AddRange(endTime.GetPayload());
			temp.AddRange(serviceMethod.GetPayload());
            
            return temp.ToArray();
        }
    }
}

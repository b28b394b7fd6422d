/*
 * Decodes a status reply made of five 32-bit tags followed by an overall alarm status, reading
 * each in that order from one buffer passed by reference. GetPayload concatenates the same six
 * fields in the same order, so the layout is fixed, with no count or optional part.
 */
using System.Collections.Generic;
using System.Linq;

namespace RPC
{
    public class RPCReadStatusInfoResponse : RPCBasic
    {

        public RPCUInt32 configurationTag;
        public RPCUInt32 settingTag;
        public RPCUInt32 runtimeTag;
        public RPCUInt32 alarmHistoryTag;
        public RPCUInt32 eventHistoryTag;
        public RPCUInt8 overallAlarmStatus;

        public RPCReadStatusInfoResponse()
        {
            configurationTag = new RPCUInt32();
            settingTag = new RPCUInt32();
            runtimeTag = new RPCUInt32();
            alarmHistoryTag = new RPCUInt32();
            eventHistoryTag = new RPCUInt32();
            overallAlarmStatus = new RPCUInt8();
        }

        /// <summary>
        /// The call order is the byte layout; the first field that fails returns false and leaves
        /// the later tags at their constructor defaults.
        /// </summary>
        public override bool SetPayload(ref byte[] in_payload)
        {

            if (!configurationTag.SetPayload(ref in_payload)) { return false; }
            if (!settingTag.SetPayload(ref in_payload)) { return false; }
            if (!runtimeTag.SetPayload(ref in_payload)) { return false; }
            if (!alarmHistoryTag.SetPayload(ref in_payload)) { return false; }
            if (!eventHistoryTag.SetPayload(ref in_payload)) { return false; }
            if (!overallAlarmStatus.SetPayload(ref in_payload)) { return false; }

            return true;
        }

        /// <summary>
        /// Always writes all six fields, even when SetPayload stopped early.
        /// </summary>
        public override byte[] GetPayload()
        {

            List<byte> payload = new List<byte>();

            payload.AddRange(configurationTag.GetPayload());
            payload.AddRange(settingTag.GetPayload());
            payload.AddRange(runtimeTag.GetPayload());
            payload.AddRange(alarmHistoryTag.GetPayload());
            payload.AddRange(eventHistoryTag.GetPayload());
            payload.AddRange(overallAlarmStatus.GetPayload());

            return payload.ToArray();
        }
         
    }
}

/*
 * Decodes an interface reply made of a counted list of interface records followed by eight
 * identifier fields. The count is read first and sets how many records follow, each an interface
 * id and a version. After the list come seven 32-bit identifiers and an identifier field built
 * with length 32. All are read from one buffer passed by reference and written back in the same
 * order.
 */
using System.Collections.Generic;
using System.Linq;

namespace RPC
{
    public class RPCReadInterfaceResponse : RPCBasic
    {
        /// <summary>
        /// Derives from RPCBasic, so the reply reads and writes each record with the same
        /// SetPayload and GetPayload calls it uses for its own fields.
        /// </summary>
        public class RPCInterfaceIdRecord : RPCBasic
        {
            public enum id : int { LowTier = 1, InterfaceNotSupported = 2 };
            public RPCUInt8 interfaceId;
            public RPCUInt16 version;

            public RPCInterfaceIdRecord()
            {
                interfaceId = new RPCUInt8();
                version = new RPCUInt16();
            }

            public override bool SetPayload(ref byte[] in_payload)
            {

                if (!interfaceId.SetPayload(ref in_payload)) { return false; }
                if (!version.SetPayload(ref in_payload)) { return false; }

                return true;
            }

            public override byte[] GetPayload()
            {
                List<byte> payload = new List<byte>();

                payload.AddRange(interfaceId.GetPayload());
                payload.AddRange(version.GetPayload());

                return payload.ToArray();
            }
        }

        public RPCUInt8 numberOfInterfaces;
        /// <summary>
        /// Filled by SetPayload, which only appends, so parsing twice into one instance keeps the
        /// first set of records as well.
        /// </summary>
        public List<RPCInterfaceIdRecord> interfacesList;
        public RPCUInt32 hardwareId;
        public RPCUInt32 commModuleId;
        public RPCUInt32 bootloaderId;
        public RPCUInt32 applicationId;
        public RPCUInt32 swVersion;
        public RPCUInt32 cdfFormat;
        public RPCUInt32 cdfVersion;
        public RPCByteArray cdfIdentifier;

        public RPCReadInterfaceResponse()
        {
            numberOfInterfaces = new RPCUInt8();
            interfacesList = new List<RPCInterfaceIdRecord>();
            hardwareId = new RPCUInt32();
            commModuleId = new RPCUInt32();
            bootloaderId = new RPCUInt32();
            applicationId = new RPCUInt32();
            swVersion = new RPCUInt32();
            cdfFormat = new RPCUInt32();
            cdfVersion = new RPCUInt32();
            cdfIdentifier = new RPCByteArray(32);
        }

        /// <summary>
        /// With numberOfInterfaces 2, two records are read before hardwareId. A record that fails
        /// ends the read with false, and the identifier fields after the list are then left unset.
        /// </summary>
        public override bool SetPayload(ref byte[] in_payload)
        {

            if (!numberOfInterfaces.SetPayload(ref in_payload)) { return false; }
            for (int i = 0; i < numberOfInterfaces.GetValue(); i++)
            {
                RPCInterfaceIdRecord interfaceID = new RPCInterfaceIdRecord();
                if (interfaceID.SetPayload(ref in_payload))
                {
                    interfacesList.Add(interfaceID);
                }
                else
                {
                    return false;
                }
            }
            if (!hardwareId.SetPayload(ref in_payload)) { return false; }
            if (!commModuleId.SetPayload(ref in_payload)) { return false; }
            if (!bootloaderId.SetPayload(ref in_payload)) { return false; }
            if (!applicationId.SetPayload(ref in_payload)) { return false; }
            if (!swVersion.SetPayload(ref in_payload)) { return false; }
            if (!cdfFormat.SetPayload(ref in_payload)) { return false; }
            if (!cdfVersion.SetPayload(ref in_payload)) { return false; }
            if (!cdfIdentifier.SetPayload(ref in_payload)) { return false; }

            return true;
        }

        /// <summary>
        /// Writes numberOfInterfaces as stored, but then one record per list entry. After editing
        /// the list, the count must be updated to match, or the bytes disagree with their own
        /// count.
        /// </summary>
        public override byte[] GetPayload()
        {
            List<byte> payload = new List<byte>();

            payload.AddRange(numberOfInterfaces.GetPayload());
            for(int i = 0; i < interfacesList.Count; i++)
            {
                payload.AddRange(interfacesList[i].GetPayload());
            }
            
            payload.AddRange(hardwareId.GetPayload());
            payload.AddRange(commModuleId.GetPayload());
            payload.AddRange(bootloaderId.GetPayload());
            payload.AddRange(applicationId.GetPayload());
            payload.AddRange(swVersion.GetPayload());
            payload.AddRange(cdfFormat.GetPayload());
            payload.AddRange(cdfVersion.GetPayload());
            payload.AddRange(cdfIdentifier.GetPayload());

            return payload.ToArray();
        }
    }
}

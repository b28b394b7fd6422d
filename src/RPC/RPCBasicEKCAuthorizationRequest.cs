/*
 * Carries an authorization request of three fields, an authorization type, a passcode and an
 * identification. SetPayload reads them from one shared buffer, and GetPayload writes them, in the
 * same order.
 */
using System.Collections.Generic;
namespace RPC
{
    public class RPCBasicEKCAuthorizationRequest : RPCBasic
    {
        public RPCUInt8 authorizationType;
        public RPCUInt32 passcode;
        public RPCByteArray indentification;

        public RPCBasicEKCAuthorizationRequest()
        {
            authorizationType = new RPCUInt8();
            passcode = new RPCUInt32();
            // Identification is created with room for one byte and filled with a zero, so
            // GetPayload has a defined value to write before any decode or SetValue.
            indentification = new RPCByteArray(1);
            byte[] placeholder = { 0 };
            // Because the array length is fixed at one, a later SetValue keeps only the first byte
            // of a longer identification.
            indentification.SetValue(placeholder);
        }
        //this must be implemented by all datatypes
        // this method will get the correct payload from the given buffer and remove the payload from the given buffer
        public override bool SetPayload(ref byte[] in_payload)
        {
            if (false == authorizationType.SetPayload(ref in_payload))
            {
                return false;
            }
            if (false == passcode.SetPayload(ref in_payload))
            {
                return false;
            }
            if (false == indentification.SetPayload(ref in_payload))
            {
                return false;
            }

            return true;
        }
        public override byte[] GetPayload()
        {
            List<byte> bytePayload = new List<byte>();
            bytePayload.AddRange(authorizationType.GetPayload());
            bytePayload.AddRange(passcode.GetPayload());
            bytePayload.AddRange(indentification.GetPayload());
            return bytePayload.ToArray();
        }

    }
}

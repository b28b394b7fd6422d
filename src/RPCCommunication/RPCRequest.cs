/*
 * Holds one sent RPC message, the messages received for it, and an object callers can lock on.
 */
using RPC;
using System;
using System.Collections.Generic;
namespace RPCCommunication
{
    public class RPCRequest
    {
        public RPCMessage sent;
        public List<RPCMessage> receive;

        public Object locker;
        public RPCRequest()
        {
            receive = new List<RPCMessage>();
            locker = new Object();
        }
    }
}

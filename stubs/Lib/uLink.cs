// Plain stand-in for the uLink networking calls the plugin uses to send admin chat, for local runs and tests.
// SendRPCToServer hands each sent message to Sent, which the host prints.
using System;
using System.Collections.Generic;

namespace uLink
{
    public class BitStream
    {
        public readonly List<object> Values = new List<object>();
        public void Write<T>(T value) { Values.Add(value); }
    }

    public class NetworkView
    {
        public static Action<string, BitStream> Sent = (rpc, s) => { };
        public BitStream ObtainBitstreamForRPC() { return new BitStream(); }
        public void SendRPCToServer(string rpcName, BitStream stream) { Sent(rpcName, stream); }
    }
}

/*
 * The contract each transfer handler meets: take a packet, log a result, and report its client
 * status.
 */
using System;

namespace TFTPServer.Service
{
    public interface ITFTPCommunication
    {
        CommunicationState CapturePacket(byte[] data, int messCount);
        void WriteResultRegistry(String message);
        ClientInfo GetClientInfo();
    }
}

using System.Net;

namespace TFTPServer.Service
{
	internal interface ITFTPObject
	{
		// create error response
		byte[] SendError(byte errorNumber, string message);

		// create acknowledge response
		byte[] ACK(byte hBlock, byte lBlock);

		// create response for option
		byte[] OACK(string[] optParams);

		// send message from packet
		void TFTPSendMessage(System.Net.Sockets.Socket socket, EndPoint remote, byte[] packet);
	}
}

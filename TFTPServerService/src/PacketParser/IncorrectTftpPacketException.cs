/*
 * Thrown when a packet's bytes cannot be parsed; its message is formatted from the parameters.
 */
namespace TFTPServer.Service.PacketParser
{
	public class IncorrectTftpPacketException : TFTPException
	{
		public IncorrectTftpPacketException(string message, params object[] messageParameters)
			: base(message, messageParameters)
		{
		}
	}
}

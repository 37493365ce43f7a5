/*
 * TFTP opcodes (1 to 6), matched against the second byte of each packet by the transfer handlers.
 */
using System.ServiceProcess;
using System.Configuration.Install;

namespace TFTPServer.Service
{
	internal class OperationConstants
	{
		public const byte OP_RRQ = 1;
		public const byte OP_WRQ = 2;
		public const byte OP_DATA = 3;
		public const byte OP_ACK = 4;
		public const byte OP_ERROR = 5;
		public const byte OP_OACK = 6;

		// constructor
		private OperationConstants(){}
	}
}

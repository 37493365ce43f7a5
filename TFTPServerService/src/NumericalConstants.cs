using System.ServiceProcess;


namespace TFTPServer.Service
{
	internal class NumericalConstants
	{

		// transfer file size
		public const int MaxValue = 65536;

		// TFTP port
		public const int TFTP_Port = 69;

		// TFTP head size
		public const int HEAD_RANGE = 3;

		// timeout
		public const int TFTPTimeOut = 10000;

		// command update
		public const int CMD_UPDATE = 150;

		// command start
		public const int CMD_START = 160;

		// command stop
		public const int CMD_STOP = 170;
		
		// default tftp block size
		public const int BLOCK_SIZE = 65534;

		// default tftp transfer file size 4Gb
		public const long TRANSFER_SIZE = 4294967296;

		// default tftp timeout 
		public const byte TIMEOUT = 255;


		// constructor
		private NumericalConstants(){}
	}
}

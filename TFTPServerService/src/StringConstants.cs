using System.IO;
using System.ServiceProcess;
using System.Configuration.Install;

namespace TFTPServer.Service
{
	internal class StringConstants
	{
		// default tftp block size
		public const string BLOCK_SIZE = "65464";

		// default tftp transfer file size 4Gb
		public const string TRANSFER_SIZE = "4294967296";

		// default tftp timeout 
		public const string TIMEOUT = "255";

		// block size by small tftp version
		public const string ST_BLOCK_SIZE = "512";

		// transfer file size by small tftp version
		public const string ST_TRANSFER_SIZE = "32000000";

		// timeout by small tftp version
		public const string ST_TIMEOUT = "-1";
		


		public const string INFO_OCTET = "octet";
		public const string INFO_NETASCII = "netascii";
		public const string INFO_BLKSIZE = "blksize";
		public const string INFO_TSIZE = "tsize";
		public const string INFO_TIMEOUT = "timeout";
		public const string PUT = "PUT";
		public const string GET = "GET";
		public const string PROCESS_INWORK = "Transferring...";
		public const string PROCESS_SUCCESS = "File transferred successfully.";


		// constructor
		private StringConstants(){}
	}
}

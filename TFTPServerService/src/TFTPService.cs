using System.ServiceProcess;

namespace TFTPServer.Service
{
	/// <summary>
	/// The Windows service that runs the TFTP server.
	/// </summary>
	public class TFTPService : ServiceBase
	{
		public TFTPService()
		{
			ServiceName = "TFTPServerService";
		}

		/// <summary>
		/// Starts the server.
		/// </summary>
		public void Run()
		{
			TFTPServer.Current.Start();
		}

		protected override void OnStart(string[] args)
		{
			Run();
		}

		protected override void OnStop()
		{
			TFTPServer.Current.Stop();
		}
	}
}

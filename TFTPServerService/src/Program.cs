using System;
using System.Windows.Forms;
using System.ServiceProcess;

using ValteMex.Logging;

namespace TFTPServer.Service
{
	/// <summary>
	/// Contains <see cref="Main"/> method.
	/// Runs the application as a Windows service, or as a console process
	/// when started with the single argument "noservice".
	/// </summary>
	static class Program
	{
		private static void Main(string[] args)
		{
			AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
			
			try
			{
				bool runAsService = true;
				if (args.Length == 1 && args[0] == "noservice")
				{
					__log.Debug("Run as console");
					runAsService = false;
				}

				LoggingHelper.SetupLogging();
				if (runAsService)
				{
					TFTPService service = new TFTPService();

					ServiceBase.Run(new ServiceBase[] { service });
				}
				else
				{
					TFTPService service = new TFTPService();
					service.Run();
					Application.Run();
				}
			}
			catch (Exception e)
			{
				__log.Fatal("TFTP Server has encountered a critical error and was forced to be stopped.", e);
				throw;
			}
		}

		private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
		{
			__log.Fatal("AppDomain.UnhandledExceptionHandler caught:", (Exception)e.ExceptionObject);
		}

		/// <summary>
		/// Logging facility for the outer class.
		/// </summary>
		private static readonly Log __log = new Log();
	}
}

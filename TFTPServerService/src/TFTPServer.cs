using System;

using ValteMex.Logging;

namespace TFTPServer.Service
{
	/// <summary>
	/// The running TFTP server: owns the connection pool and writes the transfers' log.
	/// </summary>
	public class TFTPServer
	{
		/// <summary>
		/// The one server of the program.
		/// </summary>
		public static TFTPServer Current
		{
			get { return current; }
		}

		public Boolean RenameExistingFiles
		{
			get { return TFTPSettings.RenameExistingFiles; }
		}

		public void Start()
		{
			pool = new ConnectionPool();
			pool.Start();
		}

		public void Stop()
		{
			if (pool != null)
				pool.StopService();
		}

		public void WriteInfo(Transmission transmission, String format, params Object[] args)
		{
			_log.Info(transmission + ": " + String.Format(format, args));
		}

		public void WriteWarn(Transmission transmission, String format, params Object[] args)
		{
			_log.Warn(transmission + ": " + String.Format(format, args));
		}

		private static readonly TFTPServer current = new TFTPServer();

		private ConnectionPool pool;

		/// <summary>
		/// Logging facility for this class
		/// </summary>
		private static readonly Log _log = new Log();
	}
}

// Stand-in for the maker's ValteMex.Logging library, which no registry serves.
// It holds only the members that the product calls and hands them on to log4net.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using log4net;

namespace ValteMex.Logging
{
	public class Log
	{
		/// <summary>
		/// Creates a logger named after the class whose code calls this constructor.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Log()
		{
			logger = LogManager.GetLogger(new StackFrame(1).GetMethod().DeclaringType);
		}

		public Boolean IsDebugEnabled
		{
			get { return logger.IsDebugEnabled; }
		}

		public void Debug(Object message)
		{
			logger.Debug(message);
		}

		public void DebugFormat(String format, params Object[] args)
		{
			logger.DebugFormat(format, args);
		}

		public void Info(Object message)
		{
			logger.Info(message);
		}

		public void InfoFormat(String format, params Object[] args)
		{
			logger.InfoFormat(format, args);
		}

		public void Warn(Object message)
		{
			logger.Warn(message);
		}

		public void Warn(Object message, Exception exception)
		{
			logger.Warn(message, exception);
		}

		public void WarnFormat(String format, params Object[] args)
		{
			logger.WarnFormat(format, args);
		}

		public void Error(Object message)
		{
			logger.Error(message);
		}

		public void Fatal(Object message, Exception exception)
		{
			logger.Fatal(message, exception);
		}

		private readonly ILog logger;
	}
}

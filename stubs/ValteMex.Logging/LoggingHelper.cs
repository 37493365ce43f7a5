// Stand-in for the maker's ValteMex.Logging library: see Log.cs.
using log4net.Config;

namespace ValteMex.Logging
{
	public static class LoggingHelper
	{
		/// <summary>
		/// Configures log4net from the log4net section of the program's config file.
		/// </summary>
		public static void SetupLogging()
		{
			XmlConfigurator.Configure();
		}
	}
}

using System;
using System.Configuration;
using System.IO;

namespace TFTPServer.Service
{
	/// <summary>
	/// The server's settings, first read from the appSettings of the program's config file.
	/// </summary>
	public static class TFTPSettings
	{
		/// <summary>
		/// The folder that files are read from and written to; unset, the program's folder.
		/// </summary>
		public static String RootDirectory { get; set; } = ReadSetting("RootDirectory") ??
			Path.GetDirectoryName(typeof(TFTPSettings).Assembly.Location);

		/// <summary>
		/// Whether an upload keeps an existing file under a time-stamped name instead of deleting it.
		/// </summary>
		public static Boolean RenameExistingFiles { get; set; } = ReadFlag("RenameExistingFiles");

		/// <summary>
		/// Whether error packets carry their message in ASCII instead of UTF-8.
		/// </summary>
		public static Boolean ForceAsciiErrors { get; set; } = ReadFlag("ForceAsciiErrors");

		private static String ReadSetting(String name)
		{
			String value = ConfigurationManager.AppSettings[name];
			return String.IsNullOrEmpty(value) ? null : value;
		}

		private static Boolean ReadFlag(String name)
		{
			Boolean value;
			return Boolean.TryParse(ReadSetting(name), out value) && value;
		}
	}
}

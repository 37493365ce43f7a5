// Stand-in for the maker's TranslationManager localisation library, which no registry serves.
// It holds only the members that the product calls.
using System.Globalization;
using System.Threading;

namespace TranslationManager
{
	public static class TranslationHelper
	{
		/// <summary>
		/// The culture that ApplyLocalization applied last, or null when none was.
		/// </summary>
		public static CultureInfo LastAppliedThreadLocalization { get; private set; }

		/// <summary>
		/// Sets the calling thread's UI culture; a null leaves the thread as it is.
		/// </summary>
		public static void ApplyLocalization(CultureInfo culture)
		{
			if (culture == null)
				return;
			Thread.CurrentThread.CurrentUICulture = culture;
			LastAppliedThreadLocalization = culture;
		}
	}
}

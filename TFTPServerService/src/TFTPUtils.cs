namespace TFTPServer.Service
{
	public static class TFTPUtils
	{
		public static class String
		{
			/// <summary>
			/// Cuts a text longer than maxLength to maxLength.
			/// </summary>
			public static System.String Trim(System.String text, System.Int32 maxLength)
			{
				return text.Length > maxLength ? text.Substring(0, maxLength) : text;
			}
		}
	}
}

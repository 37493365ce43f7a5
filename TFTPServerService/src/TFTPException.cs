/*
 * Base of the server's exceptions. Constructors that take parameters build the message with
 * String.Format; the others pass it on as given, with or without an inner exception.
 */
using System;

namespace TFTPServer.Service
{
	public class TFTPException : Exception
	{
		public TFTPException(string message, params object[] messageParameters)
			: base(String.Format(message, messageParameters))
		{
		}

		public TFTPException(string message)
			: base(message)
		{
		}

		public TFTPException(Exception innerException, string message, params object[] messageParameters)
			: base(String.Format(message, messageParameters), innerException)
		{
		}

		public TFTPException(Exception innerException, string message)
			: base(message, innerException)
		{
		}
	}
}

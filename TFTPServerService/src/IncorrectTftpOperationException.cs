/*
 * An exception for a TFTP operation the server refuses, such as an unknown opcode. Each
 * constructor hands its arguments unchanged to the matching TFTPException constructor.
 */
using System;

namespace TFTPServer.Service
{
    public class IncorrectTftpOperationException : TFTPException
    {
        /// <summary>
        /// With parameters, the base runs String.Format on the message, so any braces in it must be
        /// valid placeholders.
        /// </summary>
        public IncorrectTftpOperationException(
            string message,
            params object[] messageParameters)
            : base(message, messageParameters)
        {
        }

        public IncorrectTftpOperationException(string message)
            : base(message)
        {
        }

        public IncorrectTftpOperationException(
            Exception innerException,
            string message,
            params object[] messageParameters)
            : base(innerException, message, messageParameters)
        {
        }

        public IncorrectTftpOperationException(
            Exception innerException,
            string message)
            : base(innerException, message)
        {
        }
    }
}

using System;

namespace TFTPServer.Service
{
    public class IncorrectTftpOperation : TFTPException
    {
        public IncorrectTftpOperation(
            string message,
            params object[] messageParameters)
            : base(message, messageParameters)
        {
        }

        public IncorrectTftpOperation(string message)
            : base(message)
        {
        }

        public IncorrectTftpOperation(
            Exception innerException,
            string message,
            params object[] messageParameters)
            : base(innerException, message, messageParameters)
        {
        }

        public IncorrectTftpOperation(
            Exception innerException,
            string message)
            : base(innerException, message)
        {
        }
    }
}

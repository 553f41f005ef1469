/*
 * Exception that reports a failure by category, with its own message and the exception that caused
 * it.
 */
using System;

namespace DotNetImportExport.Export
{
    public class UserFilesLocationsException : Exception
    {
        public enum Errors
        {
            GatheringError
        }

        public Errors Type { get; }

        public string ErrorMsg { get; }

        public Exception BaseException { get; }



        /// <summary>
        /// These values are not passed to the base Exception, so read ErrorMsg and BaseException
        /// rather than Message and InnerException.
        /// </summary>
        public UserFilesLocationsException(Errors type, string errorMsg, Exception baseException)
        {
            this.Type = type;
            this.ErrorMsg = errorMsg;
            this.BaseException = baseException;
        }
    }
}

/*
 * Builds a one-line diagnostic string from an exception that names its runtime type and message.
 * When the exception wraps another, it also appends the message of the innermost exception.
 */
using System;
using System.Globalization;

namespace Obrotro.Monitor.Common.Extensions
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Extension method for formatted error messages in the case of exceptions
        /// </summary>
        /// <returns>Detailed Exception</returns>
        public static string DetailedMessage(this Exception exception)
        {
            string returnMessage = string.Format(CultureInfo.InvariantCulture, "Exception of type {0} caught. Message: {1}.", exception.GetType().Name, exception.Message);
            if (exception.InnerException != null)
            {
                // GetBaseException follows the whole InnerException chain, so with three nested
                // exceptions only the deepest message is added, never the middle one.
                returnMessage += string.Format(CultureInfo.InvariantCulture, " Internal Error: {0}", exception.GetBaseException().Message);
            }
            return returnMessage;
        }
    }
}

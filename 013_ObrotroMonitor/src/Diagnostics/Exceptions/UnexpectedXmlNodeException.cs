/*
 * An Exception subclass that adds nothing beyond a message and an optional inner exception. It
 * also accepts a format string plus arguments in place of a finished message.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
  [Serializable]
  public class UnexpectedXmlNodeException : Exception
  {
    public UnexpectedXmlNodeException()
    {
    }

    public UnexpectedXmlNodeException(string message) : base(message)
    {
    }

    public UnexpectedXmlNodeException(string message, Exception inner) : base(message, inner)
    {
    }

    public UnexpectedXmlNodeException(string format, params object[] formatReplacements) :
      base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements))
    {
    }

    /// <summary>
    /// The inner exception comes first here, followed by the format string and its arguments. A
    /// placeholder index with no matching argument makes string.Format throw before this exception
    /// exists.
    /// </summary>
    public UnexpectedXmlNodeException(Exception inner, string format, params object[] formatReplacements) :
      base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner)
    {
    }

    protected UnexpectedXmlNodeException(
      SerializationInfo info,
      StreamingContext context)
      : base(info, context)
    {
    }
  }
}

/*
 * An Exception subclass holding just a message and an optional inner exception. The format-based
 * constructors build the message with string.Format under the invariant culture.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
  [Serializable]
  public class UnsupportedUriTypeException : Exception
  {
    public UnsupportedUriTypeException()
    {
    }

    public UnsupportedUriTypeException(string message) : base(message)
    {
    }

    public UnsupportedUriTypeException(string message, Exception inner) : base(message, inner)
    {
    }

    public UnsupportedUriTypeException(string format, params object[] formatReplacements) :
      base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements))
    {
    }

    /// <summary>
    /// The inner exception is passed first, so the trailing params array can take any number of
    /// format arguments. For example, a format of "{0}" with the argument 5 gives the message "5".
    /// </summary>
    public UnsupportedUriTypeException(Exception inner, string format, params object[] formatReplacements) :
      base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner)
    {
    }

    protected UnsupportedUriTypeException(
      SerializationInfo info,
      StreamingContext context)
      : base(info, context)
    {
    }
  }
}

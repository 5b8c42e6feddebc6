/*
 * An Exception subclass with only the standard message and inner-exception state. Two constructors
 * compose the message from a format string using the invariant culture.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
  [Serializable]
  public class UnknownTypeException : Exception
  {
    public UnknownTypeException()
    {
    }

    public UnknownTypeException(string message) : base(message)
    {
    }

    public UnknownTypeException(string message, Exception inner) : base(message, inner)
    {
    }

    public UnknownTypeException(string format, params object[] formatReplacements) :
      base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements))
    {
    }

    public UnknownTypeException(Exception inner, string format, params object[] formatReplacements) :
      base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner)
    {
    }

    /// <summary>
    /// Serialization constructor that hands the stored message and inner exception back to
    /// Exception when an instance is deserialized.
    /// </summary>
    protected UnknownTypeException(
      SerializationInfo info,
      StreamingContext context) : base(info, context)
    {
    }
  }
}

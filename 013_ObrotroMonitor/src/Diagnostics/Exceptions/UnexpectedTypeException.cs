/*
 * An Exception subclass with no data of its own. Its message comes either as given or from a
 * format string and its arguments.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
  [Serializable]
  public class UnexpectedTypeException : Exception
  {
    public UnexpectedTypeException()
    {
    }

    public UnexpectedTypeException(string message) : base(message)
    {
    }

    public UnexpectedTypeException(string message, Exception inner) : base(message, inner)
    {
    }

    /// <summary>
    /// The message is formatted with the invariant culture, so numbers in it do not depend on the
    /// thread's culture.
    /// </summary>
    public UnexpectedTypeException(string format, params object[] formatReplacements) :
      base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements))
    {
    }

    public UnexpectedTypeException(Exception inner, string format, params object[] formatReplacements) :
      base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner)
    {
    }

    /// <summary>
    /// Lets the serialization infrastructure rebuild the message and inner exception when a
    /// serialized instance is read back.
    /// </summary>
    protected UnexpectedTypeException(
      SerializationInfo info,
      StreamingContext context) : base(info, context)
    {
    }
  }
}

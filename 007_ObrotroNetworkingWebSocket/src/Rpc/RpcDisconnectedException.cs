namespace Obrotro.Networking.WebSocket.Rpc
{
  using Obrotro.Networking.WebSocket.Core;
  using System;
  using System.Runtime.Serialization;

  /// <summary>The call was disconnected before it completed.</summary>
  [Serializable]
  public class RpcDisconnectedException : Exception
  {
    /// <summary>Constructs a new disconnected exception.</summary>
    public RpcDisconnectedException()
    {
    }

    /// <summary>Constructs a new disconnected exception.</summary>
    public RpcDisconnectedException(string message, DisconnectedReason reason)
      : base(message)
    {
      // Reason is part of Message, so it should be set whenever a message is supplied.
      Reason = reason;
    }

    /// <summary>Constructs a new disconnected exception.</summary>
    public RpcDisconnectedException(string message, DisconnectedReason reason, Exception innerException)
      : base(message, innerException)
    {
      Reason = reason;
    }

    /// <summary>Constructs a new disconnected exception.</summary>
    protected RpcDisconnectedException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
      // The "Reason" key must match the one written in GetObjectData or deserialization will fail.
      Reason = (DisconnectedReason)info.GetValue("Reason", typeof(DisconnectedReason));
    }

    /// <inheritdoc />
    public override string Message => base.Message + " Reason: " + Reason + ".";

    /// <inheritdoc />
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      base.GetObjectData(info, context);
      // Written after the base data so the custom key travels with the standard exception fields.
      info.AddValue("Reason", Reason);
    }

    /// <summary>The reason for the disconnect</summary>
    public DisconnectedReason Reason { get; }
  }
}

/*
 * Carries the details of a contract failure to event handlers: the kind, message, condition text
 * and original exception, all fixed at construction. Handled and Unwind start false, and handlers
 * can only switch them on.
 */
using System;

namespace Obrotro.Monitor.Diagnostics.Contracts
{
  public sealed class ContractFailedEventArgs : EventArgs
  {
    private bool _unwind;
    private bool _handled;
    private readonly string _message;
    private readonly ContractFailureKind _failureKind;
    private readonly string _condition;
    private readonly Exception _originalException;

    public ContractFailedEventArgs(ContractFailureKind failureKind, string message, string condition,
      Exception originalException)
    {
      _failureKind = failureKind;
      _message = message;
      _condition = condition;
      _originalException = originalException;
    }

    public string Condition
    {
      get { return _condition; }
    }

    /// <summary>
    /// Gets the contract failure kind.
    /// </summary>
    public ContractFailureKind FailureKind
    {
      get { return _failureKind; }
    }

    public bool Handled
    {
      get { return _handled; }
    }

    public string Message
    {
      get { return _message; }
    }

    public Exception OriginalException
    {
      get { return _originalException; }
    }

    public bool Unwind
    {
      get { return _unwind; }
    }

    /// <summary>
    /// Neither flag can go back to false, so once any handler sets one, it stays set for every
    /// later reader of this instance.
    /// </summary>
    public void SetHandled()
    {
      _handled = true;
    }

    public void SetUnwind()
    {
      _unwind = true;
    }
  }
}

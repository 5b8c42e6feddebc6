/*
 * Names the kinds of contract check whose failure can be reported.
 */
namespace Obrotro.Monitor.Diagnostics.Contracts
{
    public enum ContractFailureKind
    {
        Precondition,
        Postcondition,
        PostconditionOnException,
        Invariant,
        Assert,
        Assume
    }
}

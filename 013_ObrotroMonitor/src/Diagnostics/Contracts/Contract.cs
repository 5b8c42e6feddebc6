/*
 * Offers static contract checks with fixed behaviour. The Requires overloads throw when their
 * condition is false, and Assert raises the ContractFailed event instead of throwing. Assume,
 * Ensures, EnsuresOnThrow, Invariant and EndContractBlock do nothing. OldValue, Result and
 * ValueAtReturn give the default of their type. Exists and ForAll run a predicate over a
 * collection or a half-open integer range and stop at the first element that decides the answer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Obrotro.Monitor.Diagnostics.Contracts
{
    // Taking only the functions that are supported in the old contract class
    public static class Contract
    {
        /// <summary>
        /// A failed Assert has no effect other than notifying these subscribers. With none
        /// attached, a false assertion goes unnoticed and execution continues.
        /// </summary>
        public static event EventHandler<ContractFailedEventArgs> ContractFailed;

        public static void Assert(bool condition)
        {
            if (!condition)
            {
                RaiseContractFailedEvent(ContractFailureKind.Assert);
            }
        }

        public static void Assert(bool condition, string userMessage)
        {
            if (!condition)
            {
                RaiseContractFailedEvent(ContractFailureKind.Assert, userMessage);
            }
        }

        public static void Assume(bool condition)
        {
            // The caller evaluates the condition before the call, but nothing checks it here, so a
            // false assumption passes silently.
            return;
        }

        public static void Assume(bool condition, string userMessage)
        {
            return;
        }

        // Summary:
        //     Marks the end of the contract section of a method.
        public static void EndContractBlock()
        {
            return;
        }

        // Summary:
        //     Specifies a postcondition contract for the enclosing method or property.
        //
        // Parameters:
        //   condition:
        //     Expression representing the contract.
        public static void Ensures(bool condition)
        {
            // Postconditions are not checked, so Ensures(false) returns normally.
            return;
        }

        //
        // Summary:
        //     Specifies a postcondition contract for the enclosing method or property.
        //
        // Parameters:
        //   condition:
        //     Expression representing the contract.
        public static void Ensures(bool condition, string userMessage)
        {
            return;
        }

        public static void EnsuresOnThrow<TException>(bool condition) where TException : Exception
        {
            return;
        }

        public static void EnsuresOnThrow<TException>(bool condition, string userMessage) where TException : Exception
        {
            return;
        }

        public static bool Exists<T>(IEnumerable<T> collection, Predicate<T> predicate)
        {
            if(predicate == null)
            {
                // Both arguments are validated before iteration, so a null predicate is reported
                // even when the collection is also null.
                throw new ArgumentNullException("predicate");
            }
            if(collection == null)
            {
                throw new ArgumentNullException("collection");
            }
            
            // Returns at the first match, so the predicate may not run on every element. An empty
            // collection gives false.
            foreach (var value in collection)
            {
                if (predicate(value))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool Exists(Int32 fromInclusive, Int32 toExclusive, Predicate<Int32> predicate)
        {
            if (predicate == null)
            {
                throw new ArgumentNullException("predicate");
            }
            // The range is half-open: Exists(0, 3, i => i == 2) tests 0, 1 and 2 and returns true.
            // When fromInclusive >= toExclusive, nothing is tested and the result is false.
            for(Int32 current = fromInclusive;current < toExclusive; current++)
            {
                if (predicate(current))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool ForAll<T>(IEnumerable<T> collection, Predicate<T> predicate)
        {
            if (predicate == null)
            {
                throw new ArgumentNullException("predicate");
            }
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }
            // Returns false at the first element that fails. An empty collection gives true
            // because no element fails.
            foreach (var value in collection)
            {
                if (!predicate(value))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool ForAll(Int32 fromInclusive, Int32 toExclusive, Predicate<Int32> predicate)
        {
            if (predicate == null)
            {
                throw new ArgumentNullException("predicate");
            }
            // Uses the same half-open range as Exists. ForAll(1, 1, p) runs no test and returns
            // true, while ForAll(0, 4, i => i < 3) fails at 3 and returns false.
            for (Int32 current = fromInclusive; current < toExclusive; current++)
            {
                if (!predicate(current))
                {
                    return false;
                }
            }
            return true;
        }

        public static void Invariant(bool condition)
        {
            // Object invariants are not enforced. This overload and the one below return without
            // using the condition.
            return;
        }

        // Summary:
        //     Specifies an object invariant. An object invariant defines an expression that
        //     should always be true for the publicly visible state of an object.
        //
        // Parameters:
        //   condition:
        //     Expression representing the contract.
        public static void Invariant(bool condition, string userMessage)
        {
            return;
        }

        public static T OldValue<T>(T value)
        {
            // Returns default(T), such as null, zero or false, whatever the argument, so it never
            // yields the value the variable had on entry.
            return default(T);
        }

        // Summary:
        //     Specifies a precondition contract for the enclosing method or property.
        //
        // Type parameters:
        //   TException:
        //     Type of exception to throw if the condition is false.
        //
        // Parameters:
        //   condition:
        //     Expression representing the contract.
        public static void Requires<TException>(bool condition) where TException : Exception
        {
            if (!condition)
            {
                // TException needs a public parameterless constructor. Without one, Activator
                // throws a MissingMethodException instead of TException.
                throw Activator.CreateInstance<TException>();
            }
        }

        // Summary:
        //     Specifies a precondition contract for the enclosing method or property.
        //
        // Parameters:
        //   condition:
        //     Expression representing the contract.
        public static void Requires(bool condition)
        {
            // This test is the same as !condition: it throws whenever the condition is false,
            // using the default InvalidOperationException message.
            if (!condition == true)
            {
                throw new InvalidOperationException();
            }
        }

        // Summary:
        //     Specifies a precondition contract for the enclosing method or property.
        //
        // Parameters:
        //   condition:
        //     Expression representing the contract.
        public static void Requires(bool condition, string userMessage)
        {
            if (!condition == true)
            {
                throw new InvalidOperationException(userMessage);
            }
        }

        public static void Requires(bool condition, string format, params object[] formatReplacements)
        {
            // The message is formatted before the condition is checked. The formatting work, and
            // any FormatException from a bad format string, happen even when the condition holds.
            Requires(condition, string.Format(CultureInfo.InvariantCulture, format, formatReplacements));
        }

        public static void Requires<TException>(bool condition, string userMessage) where TException : Exception
        {
            if (!condition == true)
            {
                // Calls the TException constructor that takes one string. For
                // ArgumentNullException that single string is the parameter name, not the message.
                // If no such constructor exists, Activator throws MissingMethodException.
                var excp = Activator.CreateInstance(typeof(TException), userMessage) as TException;
                throw excp;
            }
        }

        public static void Requires<TException>(bool condition, string format, params object[] formatReplacements) where TException : Exception
        {
            // Formats the message eagerly, just like the non-generic overload above.
            Requires<TException>(condition, string.Format(CultureInfo.InvariantCulture, format, formatReplacements));
        }

        public static T Result<T>()
        {
            // Always returns default(T). Nothing ties it to the enclosing method's actual return
            // value.
            return default(T);
        }

        public static T ValueAtReturn<T>(out T value)
        {
            // The caller's variable passed as the out argument is overwritten with default(T), and
            // that same default is returned.
            value = default(T);
            return value;
        }

        private static void RaiseContractFailedEvent(ContractFailureKind kindOfFailure)
        {
            RaiseContractFailedEvent(kindOfFailure, null, null);
        }

        private static void RaiseContractFailedEvent(ContractFailureKind kindOfFailure, string message)
        {
            RaiseContractFailedEvent(kindOfFailure, message, null);
        }

        private static void RaiseContractFailedEvent(ContractFailureKind kindOfFailure, Exception originalException)
        {
            RaiseContractFailedEvent(kindOfFailure, null, originalException);
        }

        private static void RaiseContractFailedEvent(ContractFailureKind kindOfFailure, string message, Exception originalException)
        {
            ContractFailedEventArgs e = new ContractFailedEventArgs(kindOfFailure, message, null, originalException);
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a NullReferenceException.
            EventHandler<ContractFailedEventArgs> contractFailedEventHandlers = ContractFailed;
            if (contractFailedEventHandlers != null)
            {
                // The sender is null because the event is static and there is no instance to pass.
                contractFailedEventHandlers(null, e);
            }
        }

    }
}

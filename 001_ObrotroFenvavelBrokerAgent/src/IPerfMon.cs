using System;
using System.Diagnostics;


namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// These classes assume the categories, counters and instances are all pre-defined by the installer or
    /// the daily VDA parent class startup. It would be more useful to allow the caller to specify in the consutructor
    /// arguments if the pre-created objects already exist same, this is not the case for brokers except for BrokerAgentCounters.
    /// 
    /// It would be nice if a the class provided a supported option for the creator to indicate that it should pre-create the BrokerAgentCounters
    /// category at construction. BrokerAgentCounters is the only category that persists beyond a reboot and can support user defined instances.
    /// </summary>
    public interface IPerfMon : IDisposable
    {
        /// <summary>
        /// After a successful contstruction these properties should be stable - regardless of construction type.
        /// </summary>
        string CategoryName { 
            // A setter is declared on each of these properties, although the comment above expects
            // the values to stay stable once the object is built.
            get; 
            set; 
        }

        /// <summary>
        /// Together with the category and instance, this names the counter that is read.
        /// </summary>
        string CounterName { 
            get; 
            set;
        }            

        /// <summary>
        /// The name of the instance the caller wishes to access. There is no argument
        /// checking for what the caller provides here so it should be a valid instance
        /// otherwise the PerformanceCounter will throw an exception.
        /// 
        /// Concern - the underlying library, perfmon, does not support two words
        /// or add two counters with the same name or same usages.
        /// </summary>
        string InstanceName { 
            // This value is passed on without checking, so an instance that does not exist makes
            // the counter throw.
            get; 
            set;
        }

        /// <summary>
        /// Redeclared so that implementations give a hash code consistent with the category,
        /// counter and instance they wrap.
        /// </summary>
        int GetHashCode();
    }
}

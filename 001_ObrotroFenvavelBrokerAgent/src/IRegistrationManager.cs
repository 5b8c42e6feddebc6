using System;
using System.Collections.Generic;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Registers this machine with controllers and tracks registration state. Disposable, so the
    /// owner releases it when the agent stops.
    /// </summary>
    public interface IRegistrationManager : IDisposable
    {
        /// <summary>
        /// Starts registration. Stop reverses it, while Suspend and Resume only pause it.
        /// </summary>
        void StartRegistrationManager();

        /// <summary>
        /// Stops registration.
        /// </summary>
        void StopRegistrationManager();

        /// <summary>
        /// Pauses registration without tearing it down.
        /// </summary>
        void SuspendRegistration();

        /// <summary>
        /// Continues a registration paused by SuspendRegistration.
        /// </summary>
        void ResumeRegistration();

        /// <summary>
        /// Registers again with any controller. doFullDeregister chooses whether the current
        /// registration is dropped first.
        /// </summary>
        void ReRegisterWithAnyDdc(string reRegisterReason, bool doFullDeregister, int registrationId);

        /// <summary>
        /// Saves the controller lists and SIDs as parallel lists.
        /// </summary>
        void PersistListOfDDCsListOfSids(IList<IList<string>> listOfDDCs, IList<string> listIfSids);

        /// <summary>
        /// Adds a callback for registration changes. Remove it with the matching unsubscribe.
        /// </summary>
        void SubscribeForRegistrationNotifications(RegistrationNotification callersNotifyMethod);

        /// <summary>
        /// Removes a callback added with SubscribeForRegistrationNotifications.
        /// </summary>
        void UnsubscribeForRegistrationNotifications(RegistrationNotification callersNotifyMethod);

        /// <summary>
        /// True while registered with a controller.
        /// </summary>
        bool IsRegistered { get; }

        /// <summary>
        /// The site Guid of the current registration.
        /// </summary>
        Guid SiteGuid { get; }

        /// <summary>
        /// The CBP version negotiated for the current registration.
        /// </summary>
        CbpVersion CbpVersion { get; }

        /// <summary>
        /// The session brokering mode used by the stack.
        /// </summary>
        SessionBrokeringMode StackSessionMode { get; }

        /// <summary>
        /// The FQDN of the controller that holds the registration.
        /// </summary>
        string RegisteredDdcFqdn { get; }

        /// <summary>
        /// Which registered mode is in effect.
        /// </summary>
        RegisteredModeValue RegisteredMode { get; }

        /// <summary>
        /// True when LHC is active.
        /// </summary>
        bool LhcActive { get; }

        /// <summary>
        /// Whether the user is notified when logon completes.
        /// </summary>
        bool UserNotifyLogonComplete { get; }

        /// <summary>
        /// This function only makes sense in the RegisteredMode
        /// </summary>
        void SendImmediateHeartbeat();

        /// <summary>
        /// Clears the retry delay so that pending registrations try again at once.
        /// </summary>
        void ResetDelayForAnyActiveRegistrations();

        /// <summary>
        /// Marks this machine as tainted.
        /// </summary>
        void VdaIsTainted();

        /// <summary>
        /// Moves the registration into the hard registered state.
        /// </summary>
        void TransitionToHardRegistered();

        /// <summary>
        /// This is called when registrar capabilities message is received.
        /// </summary>
        void AddCapabilities(IList<string> capabilities);

        /// <summary>
        /// The capabilities that the controller gave at registration; null until registered.
        /// </summary>
        IList<string> ControllerCapabilities { get; }

        /// <summary>
        /// Runs a call on the registrar channel of the controller that the agent is registered with.
        /// </summary>
        T WithChannel<T>(Func<Obrotro.Fenvavel.Protocol.Controller.IRegistrar, T> func);
    }
    
}

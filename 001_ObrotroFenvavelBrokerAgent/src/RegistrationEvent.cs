/*
 * Defines the registration states and the callback that reports one of them with the session mode,
 * CBP version, broker services and registration id.
 */
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
	public delegate void RegistrationNotification(
		RegistrationEvent registrationEvent,
		SessionBrokeringMode sessionMode,
		CbpVersion cbpVersion,
		IList<ServiceReference> brokerServices,
		int registrationId
		);

	public enum RegistrationEvent
	{
		/// <summary>
		/// Has value 0, so a default RegistrationEvent means hard-registered, not unregistered.
		/// </summary>
		RegisteredHard = 0,
		RegisteredSoft,
		PreRegistered,
		NotRegistered,
		FailedRegistration,
		InHighAvailabilityMode
	};
}

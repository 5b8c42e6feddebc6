/*
 * Exception whose message is the notification-type string passed to its constructor.
 */
using System;

namespace Obrotro.Fenvavel.BrokerAgent
{
	public class NotificationCbpv15Exception : Exception
	{
		public NotificationCbpv15Exception(String notificationType) : base(notificationType)
		{
		}
	}
}

/*
 * Holds a tenant GUID paired with an anonymous user id string.
 */
using System;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public sealed class TenantAnonymousIds
    {
        public Guid TenantId { get; set; }
        public string AnonymousUserId { get; set; }
    }
}

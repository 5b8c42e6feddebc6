/*
 * Plain data carriers the broker agent uses for connection details, ticket-validation results and
 * application-launch replies, most of them marked serializable. They only hold values. The one
 * behaviour is AgentAppLaunchInfo.SetFTAs, which copies protocol file-type associations into
 * agent-side AgentConfiguredFta objects. AgentConnectionDetails is the only type here without the
 * Serializable attribute.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;
using System.Net.Sockets;
using Obrotro.StackControlCallback;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class AgentConnectionDetails
    {
        public byte[] TicketHash { get; set; }
        public byte[] LaunchRefHash { get; set; }
        public string BrowserName { get; set; }
        public string ClientName { get; set; }
        public string ClientAddress { get; set; }
        public IpAddressType ClientAddressType { get; set; }
        public string ClientHardwareId { get; set; }
        public Guid SessionKey { get; set; }
        public AgentProtocol Protocol { get; set; }
        public string UserSid { get; set; }
        public string[] UserSessions { get; set; }
        public int RdsCalId { get; set; }
    }

    [Serializable]
    public class AgentValidateResult
    {
        public string Domain { get; set; }
        public string UserName { get; set; }
        public byte[] EncryptedPassword { get; set; }
        public string CredentialsType { get; set; }
        public Guid SessionKey { get; set; }
        public bool IsReconnect { get; set; }
        public byte[] RdsCal { get; set; }
        public AgentValidateRequestType RequestType { get; set; }
        public ValidateTicketExchangeResult IsValidated { get; set; }
        public int MinEncryptionLevel { get; set; }
        public string BrokeredUserSid { get; set; }
        public bool Brokered { get; set; }
        public bool AnonymousUser { get; set; }
        public bool IsSessionToLinger { get; set; }
        public AgentConnectionMode ConnectionModeValue { get; set; }
        public bool DisableAnonymousAutoLogoff { get; set; }
    }

    [Serializable]
    public class AgentAppLaunchInfo
    {
        /// <summary>
        /// Nullable fields let a value left unset be told apart from an explicit false or zero.
        /// </summary>
        public bool? AudioRequired { get; set; }
        public string CommandLineArguments { get; set; }
        public string CommandLineExecutable { get; set; }
        public string CpuPriorityLevel { get; set; }
        public string DisplayName { get; set; }
        public int? Encryption { get; set; }
        public bool? WaitForPrinterCreation { get; set; }
        public string WorkingDirectory { get; set; }
        public CbpResourceType ResourceType { get; set; }

        /// <summary>
        /// Settable only through SetFTAs, so it stays null until that method receives a non-null
        /// sequence.
        /// </summary>
        public IList<AgentConfiguredFta> ConfiguredFtaList { get; private set; }
        public IList<string> AllowedUsers { get; set; }

        /// <summary>
        /// A null argument returns early and keeps whatever list is already there. Otherwise the
        /// list is replaced, not appended to, and an empty sequence gives an empty list. Each
        /// element's five string fields are copied in the order the constructor expects.
        /// </summary>
        public void SetFTAs(IEnumerable<ConfiguredFta> ftas)
        {
            if (ftas == null)
            {
                return;
            }

            ConfiguredFtaList = new List<AgentConfiguredFta>();

            foreach (var fta in ftas)
            {
                ConfiguredFtaList.Add(new AgentConfiguredFta(
                        fta.Description,
                        fta.Extension,
                        fta.Handler,
                        fta.MimeType,
                        fta.OpenArguments));
            }
        }
    }

    /// <summary>
    /// Agent-side copy of a configured file-type association. The constructor fills its five
    /// settable properties in the same order as its parameters.
    /// </summary>
    [Serializable]
    public class AgentConfiguredFta
    {
        public AgentConfiguredFta(string descriptionField, string extensionField, string handlerField, string mimeTypeField, string openArgumentsField)
        {
            DescriptionField = descriptionField;
            ExtensionField = extensionField;
            HandlerField = handlerField;
            MimeTypeField = mimeTypeField;
            OpenArgumentsField = openArgumentsField;
        }

        public string DescriptionField
        {
            get;
            set;
        }

        public string ExtensionField
        {
            get;
            set;
        }

        public string HandlerField
        {
            get;
            set;
        }

        public string MimeTypeField
        {
            get;
            set;
        }

        public string OpenArgumentsField
        {
            get;
            set;
        }
    }

    [Serializable]
    public class AgentValidateAppReply
    {
        public AgentAppLaunchInfo AppLaunchInfo { get; set; }
        public ValidateApplicationResult ValidateAppResult { get; set; }
    }
}

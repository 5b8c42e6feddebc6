/*
 * Applies policy to the registry. ProcessMxPolicy takes versioned rule bytes and policy
 * definitions along with desktop and controller details. AddPolicyFilterValues writes named values
 * under a given key, optionally with a value kind. Per-session user evidence is read from an XPath
 * navigator and removed by session key.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public interface IMxPolicyManager
    {
        void TriggerPolicyEvaluation();
        void AddPolicyFilterValues(Pal.Registry.IRegistryKey targetKey, string name, object value);

        void AddPolicyFilterValues(Pal.Registry.IRegistryKey targetKey, string name, object value, Microsoft.Win32.RegistryValueKind valueKind);

        void ProcessMxPolicy(int? currentPolicyRuleVersion,
            byte[] policyRules,
            IList<PolicyDefinition> policies,
            string vdaOUGuid,
            string desktopKind,
            Guid? desktopTypeUuid,
            string[] desktopTags,
            IEnumerable<string> controllerCapabilities);

        bool ProcessUserEvidenceValues(XPathNavigator settingsNavigator, Guid sessionKey);

        void RemoveUserEvidenceValues(Guid sessionKey);

        IList<Guid> RestoreGroupPolicyValuesToRegistry();
    }
}

/*
 * Tests three agent classes that deal with the controller, each built on an IInformationManager
 * fake that answers only the properties the class reads. CommandQueue is driven through the
 * registration callback it subscribes to when constructed. ConfigurationManagerService is given a
 * Set request with no broker version, and ControllerConnectionFactory is given a websocket setting
 * it cannot meet, so it must return the legacy channel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.BrokerAgent.Cde.Events;
using Obrotro.Fenvavel.Protocol.Cbp;
using Xunit;

namespace Obrotro.Tests
{
    public class CoreTests
    {
        [Fact]
        public void CoreCommandQueue_QueuesBinaryPayloadOnlyOnceRegisteredWithCbp15()
        {
            // Captures the callback that CommandQueue passes to
            // SubscribeForRegistrationNotifications during construction; the test invokes it later
            // to simulate registration.
            RegistrationNotification handler = null;
            var registration = CoreFake<IRegistrationManager>.Create((name, args) =>
            {
                if (name == "SubscribeForRegistrationNotifications")
                {
                    handler = (RegistrationNotification)args[0];
                }
                return null;
            });
            // The reaper runs with an hour-long period and is disposed with the using block.
            using (var reaper = new ReaperThread(TimeSpan.FromHours(1)))
            {
                var im = CoreFake<IInformationManager>.Create((name, args) =>
                    name == "get_RegistrationManager" ? registration :
                    name == "get_ReaperThreadForCleanup" ? reaper :
                    name == "get_CommandQueueCleanupTimePeriod" ? (object)TimeSpan.FromMinutes(10) : null);
                var queue = new CommandQueue(im);
                byte[] payload = { 1, 2, 3, 250 };

                // Not registered yet: the message is refused.
                queue.AddToCommandQueue(true, "CasEventHub", "CasLaunchEvent", payload);
                Assert.False(queue.UrgentMessagesQueued);

                // A soft registration with CBPv1.5 opens the queue (as a hard one does).
                handler(RegistrationEvent.RegisteredSoft, SessionBrokeringMode.MultiSession, CbpVersion.CBPv1_5, new List<ServiceReference>(), 1);
                queue.AddToCommandQueue(true, "CasEventHub", "CasLaunchEvent", payload);
                Assert.True(queue.UrgentMessagesQueued);

                var messages = new List<CommandQueueMessage>();
                // Drains the urgent messages into the list; exactly one must be there, carrying
                // the component and command names that were passed in.
                queue.GetUrgentMessages(messages, 64 * 1024);
                CommandQueueMessage message = Assert.Single(messages);
                Assert.Equal("CasEventHub", message.ComponentName);
                Assert.Equal("CasLaunchEvent", message.CommandName);
                // The queued payload is compressed; unzipping it must give back the original
                // bytes.
                Assert.Equal(payload, AgentSupportMethods.UnzipBytePayloadFromByte(message.Payload));
            }
        }

        [Fact]
        public void CoreConfigurationSet_FromPreXd5BrokerIsRejectedAndReRegisters()
        {
            var calls = new List<string>();
            // Records the name of every call made on the registration fake, so the test can check
            // that ReRegisterWithAnyDdc was requested.
            var registration = CoreFake<IRegistrationManager>.Create((name, args) => { calls.Add(name); return null; });
            var im = CoreFake<IInformationManager>.Create((name, args) =>
                name == "get_RegistrationManager" ? registration :
                name == "get_ComputerSID" ? "S-1-5-21-1-2-3-4" : null);
            string cdeResult = null;
            // Captures the fifth argument of BrokerAgentSet, which is expected to read "Rejected".
            CdeEvents.BrokerAgentEvents = CoreFake<IBrokerAgentCdeEvents>.Create((name, args) =>
            {
                if (name == "BrokerAgentSet")
                {
                    cdeResult = (string)args[4];
                }
                return null;
            });
            ConfigurationManagerService.Initialize(im);

            // A broker that sends no BrokerVersion is too old: the Set fails and the agent
            // looks for another controller.
            SetResult result = new ConfigurationManagerService().Set(new SetRequest
            {
                WorkerSettings = new WorkerSettings { Controllers = new List<string>(), ControllerSids = new List<string>() }
            });

            Assert.Equal(SetResult.Rejected, result);
            Assert.Equal("Rejected", cdeResult);
            Assert.Contains("ReRegisterWithAnyDdc", calls);
        }

        [Fact]
        public void CoreControllerConnectionFactory_FallsBackToTheLegacyChannelWhenTheGatewayCannotStart()
        {
            // The legacy channel the factory should hand back; AttemptConnection returns it for
            // any endpoint.
            Obrotro.Fenvavel.Protocol.Controller.IRegistrar legacyChannel = CoreFake<Obrotro.Fenvavel.Protocol.Controller.IRegistrar>.Create((name, args) => null);
            var legacyCbp = CoreFake<Obrotro.Fenvavel.LegacyCbp.ILegacyCbp>.Create((name, args) => name == "AttemptConnection" ? legacyChannel : null);
            // Websocket mode is on, but the gateway client cannot start: there is no instance id.
            var im = CoreFake<IInformationManager>.Create((name, args) => name == "get_WebSocketEnabled" ? (object)true : null);

            var factory = new ControllerConnectionFactory(legacyCbp, im);

            // Assert.Same checks that the factory returned the legacy channel object itself.
            Assert.Same(legacyChannel, factory.CreateControllerChannel<Obrotro.Fenvavel.Protocol.Controller.IRegistrar>(new EndpointReference(), false, false));
        }
    }
}

/*
 * Receives data containers from a pipeline provider through EventHandler and places them on the
 * base queue. When the base queue calls ProcessData with a batch, each VdaEventPayload in each VDA
 * container goes to the broker through the current command receiver. The constructor loads two
 * configuration sections from the plugin config file next to this assembly, sets a base queue
 * setting, and calls Start, which creates and registers the receiver. The finalizer calls Stop. A
 * batch item of an unexpected type ends that batch with an error log, and unexpected exceptions
 * are also passed to the plugin's exception handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Configuration;
using System.Threading.Tasks;

using Obrotro.Fenvavel.CommandQueueInterface;
using Obrotro.Monitor.Diagnostics.Exceptions;
using Obrotro.Monitor.Pipeline;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using FenvavelTrace = Obrotro.Fenvavel.BrokerAgent.Log;
using static Obrotro.Monitor.VdaPlugin.VdaCommands.VdaEventPayload;
using System.Reflection;
using System.Collections.ObjectModel;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// A pipeline sink that uses the Vda command queue to send payload data to the Broker.
    /// </summary>
    // Design Choice: inherit from AbstractVdaPlugin as a mechanism to reuse/standardize code
        // even though it results in an extra empty interface implementation

    public class CommandQueueSink : AbstractVdaPlugin, IPipelineSink, INamed
    {
        /// <summary>
        /// Taken from MonitorVdaPlugin's static handler when the sink is constructed, so it must
        /// already be set before any sink is created.
        /// </summary>
        protected MonitorVdaPlugin.PluginExceptionHandler _exceptionHandler;
        protected string CommandQueueName;
        /// <summary>
        /// Null until Start runs and again after Stop. SendPayload passes it as the sender.
        /// </summary>
        protected VdaCommandReceiver vdaCommandReceiver;
        protected CommandQueueConfigSection _commandQueueConfig;
        protected PayloadConfigSection _payloadConfigSection;
        protected readonly object eventLockObject = new object();
        protected readonly object cacheLockObject = new object();
         

        //Constructor to initialize the Command Queue Sink.
        public CommandQueueSink()
        {
            _exceptionHandler = MonitorVdaPlugin._exceptionHandler;
            // Uses the runtime type name, so a subclass logs under its own name.
            CommandQueueName = GetType().Name;
            FenvavelTrace.Plugin.TraceInformation("{0} create", CommandQueueName);
            vdaCommandReceiver = null;

            var fileMap = new ExeConfigurationFileMap();

            // The config file is found beside the executing assembly's location, not beside the
            // host process's executable.
            fileMap.ExeConfigFilename = Path.Combine(
                                                        Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                                                        MonitorVdaPlugin.PluginConfigName
            );

            // GetSection returns null when the section is missing, and the cast throws if the
            // section is declared with a different type.
            _commandQueueConfig = (CommandQueueConfigSection)ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None).GetSection("CommandQueueConfigSection");

            _payloadConfigSection = (PayloadConfigSection)ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None).GetSection("PayloadConfigSection");

            MaxQueueItemsBeforeProcessing = 10;

            // Starting from the constructor means the receiver is registered as soon as the sink
            // exists.
            Start();
        }

        // destructor, for last ditch effort to disconnect
        ~CommandQueueSink()
        {
            FenvavelTrace.Plugin.TraceInformation("{0} end", CommandQueueName);

            // If Stop already ran, the receiver is null and this call only logs the null-receiver
            // error.
            Stop();
        }

        public string Name { get; set; }

        public static bool VdaRegistered { get; set; }

        /// <summary>
        /// Every exception is logged at information level and swallowed, so one failed payload does
        /// not stop the rest of the batch from being sent.
        /// </summary>
        protected virtual void SendPayload(VdaEventPayload payload)
        {
            try
            {
                payload.SendPayload(vdaCommandReceiver, "Monitor", payload.Urgent);
                FenvavelTrace.Plugin.TraceInformation(payload.FormatTraceMsg(PayloadMsgType.MSG_PAYLOAD_SENT, CommandQueueName));
            }
            catch (Exception e)
            {
                FenvavelTrace.Plugin.TraceInformation("{0} exception, {1}, {2}", CommandQueueName, e.Message, e.InnerException);
                return;
            }
        }


        /// <summary>
        /// Each call creates and registers a new receiver.
        /// </summary>
        public void Start()
        {
            FenvavelTrace.Plugin.TraceInformation("{0} start", CommandQueueName);
            vdaCommandReceiver = new VdaCommandReceiver();
            RegisterCommandReceiver(vdaCommandReceiver);
        }


        public void Stop()
        {
            FenvavelTrace.Plugin.TraceInformation("{0} stop", CommandQueueName);

            if (vdaCommandReceiver != null)
            {
                DeregisterCommandReceiver(vdaCommandReceiver);
                vdaCommandReceiver = null;
            }
            else
            {
                FenvavelTrace.Plugin.TraceError("{0} command receiver found null on de-registration", CommandQueueName);
            }
        }
        
        // CommandQueueSink method
       
        public ProviderHandler EventHandler
        {
            get
            {
                // Each get returns a new delegate. Delegates are equal when their target and
                // method match, so unsubscribing with a later get still removes an earlier
                // subscription.
                return new ProviderHandler(OnEvent);
            }
        }
        
        protected virtual void OnEvent(object sender, IDataContainer payload)
        {
            // Only enqueues the container. Sending happens later, when the base queue calls
            // ProcessData.
            AddToQueue(payload);
        }

        protected override void ProcessData(Collection<IDataContainer> data)
        {
            try
            {
                foreach (var dataItem in data)
                {
                    VdaDataContainer vdaDataContainer = dataItem as VdaDataContainer;

                    if (vdaDataContainer != null)
                    {
                        foreach (VdaEventPayload payload in vdaDataContainer.Payloads)
                        {
                            SendPayload(payload);
                        }
                    }
                    else
                    {
                        // Throwing skips the rest of the batch: for items [VDA, other, VDA], the
                        // first is sent and the third is dropped.
                        throw new BadConfigurationException("{0} {1} is not configured to handle data of type {2}", 
                            CommandQueueName, GetType().Name, dataItem.GetType().Name);
                    }
                }
            }
            catch (BadConfigurationException e)
            {
                FenvavelTrace.Plugin.TraceError("{0} exception, {1}, {2}", CommandQueueName, e.Message, e.InnerException);
                return;
            }
            catch (InvalidCastException e)
            {
                // Reached when the foreach over Payloads meets an element that is not a
                // VdaEventPayload.
                FenvavelTrace.Plugin.TraceError("{0} exception, {1}, {2}", CommandQueueName, e.Message, e.InnerException);
                return;
            }
            catch (Exception ex)
            {
                Task notify;

                FenvavelTrace.Plugin.TraceError("{0} exception, {1}, {2}", CommandQueueName, ex.Message, ex.InnerException);

                // Dispatch the notification on a separate task so it does not affect the exception handling behavior of this method
                notify = Task.Run(() => _exceptionHandler.Invoke(this, ex));
                notify.Wait();
            }
            return;
        }


        
    }
}

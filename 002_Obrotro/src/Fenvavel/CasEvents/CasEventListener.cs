/*
 * Forwards CAS events to the broker's command queue from two sources and stamps each one with this
 * machine's identity. A background task connects an EtClient and hands each JSON message it
 * receives to ProcessEvent. ProcessEvent copies the message's fields onto a SessionLaunchEvent and
 * passes it on to SendToCommandQueue. The ICasEventDispatcher methods take payloads from the
 * tracing exporter through the same route. Payloads are only queued while the
 * DistributedTracingSendToCasEventHub feature is enabled in the broker worker settings.
 */
using Obrotro.Broker.CasCommandQueuePayload;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.BrokerAgent.CasEvents;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.CasEvents;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Xaxd.DistributedTracing;
using Obrotro.Xaxd.DistributedTracing.Exporter.Cas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Fenvavel.CasEvents
{
	public class CasEventListener : ICasEventListener, IDisposable, ICasEventDispatcher
	{
		private IInformationManager _informationManager;
		private Task _worker;
		private bool _disposedValue = false;
		/// <summary>
		/// Static, so every listener shares one exporter, and the instance constructed last becomes
		/// its dispatcher.
		/// </summary>
		private static CasExporter CasExporter = new CasExporter();

		/// <summary>
		/// Message keys named here are routed into the broker payload header and are never copied
		/// onto the event object.
		/// </summary>
		private readonly string[] _casHeaderValues = { "EventName", "ProductHeader" };
		private readonly string _brokerComponentName = "CasEventHub";
		private readonly string _casLaunchEvent = "CasLaunchEvent";
		private readonly string _brokerAgentCasComponent = "XenDesktop.BrokerAgent";
		private readonly string _casFeatureToggleName = "DistributedTracingSendToCasEventHub";

		private readonly int _maxRetryCount = 10;   //we need to be able to connect pretty quickly but not waste cycles. This will basically make it retry for 110 seconds
		private EtClient _etClient = new EtClient();

		private bool _stopRequested = false;

		public bool Initialized { get; } = true;

		public CasEventListener(IInformationManager informationManager)
		{
			_informationManager = informationManager;
			// Start runs first, so the worker may already be receiving events before the exporter
			// is pointed at this instance.
			Start();
			EnableCasDispatcher();
		}

		public void Start()
		{
			// Because _worker is never cleared, a second call, including one after Stop, returns
			// without starting another task.
			if (_worker != null)
			{
				return;
			}

			_worker = Task.Run(() =>
			{
				Worker();
			});
			_stopRequested = false;
		}

		public void Stop()
		{
			_stopRequested = true;
			_etClient.Stop();
		}

		/// <summary>
		/// Runs connect-then-process rounds until Stop sets _stopRequested, which is only checked
		/// between rounds.
		/// </summary>
		private void Worker()
		{
			BrokerAgent.Log.BrokerAgent.TraceInformation("CasEventListtener: Start Worker.");
			while (!_stopRequested)
			{
				// The count resets every round, so after ten failed attempts the outer loop starts
				// another ten rather than giving up.
				int retry = 0;
				bool connected = false;
				while (!connected && retry < _maxRetryCount)
				{
					try
					{
						retry++;
						_etClient.Connect();
						connected = true;
						BrokerAgent.Log.BrokerAgent.TraceInformation("CasEventListener: connected to {0}", _etClient.ServerPath);
					}
					catch (Exception ex)
					{
						BrokerAgent.Log.BrokerAgent.TraceInformation("CasEventListener: Error connecting {0}, retry count {1}", _etClient.ServerPath, retry);
						BrokerAgent.Log.BrokerAgent.TraceError(ex.Message);
						BrokerAgentDebug.TraceInformation(ex.StackTrace);
						// The back-off grows linearly: 2 s after the first failure, 4 s after the
						// second, up to 20 s after the tenth.
						Thread.Sleep(2000 * retry);
					}
				}

				if (connected)
				{
					try
					{
						// When Process returns or throws, the outer loop goes back to connecting.
						_etClient.Process(this.ProcessEvent);
					}
					catch (Exception ex)
					{
						BrokerAgent.Log.BrokerAgent.TraceInformation("CasEventListener: Error receiving msg");
						BrokerAgent.Log.BrokerAgent.TraceError(ex.Message);
						BrokerAgentDebug.TraceInformation(ex.StackTrace);
					}
				}
			}
			BrokerAgent.Log.BrokerAgent.TraceInformation("CasEventListtener: End Worker.");
		}


		private void ProcessEvent(string json)
		{
            // Identity fields are preset here, but a non-empty message field with a matching
            // property name overwrites them below.
            CasEvent casEvent = new SessionLaunchEvent
            {
                VdaMachineName = _informationManager.ComputerDnsName,
                VdaMachineSID = _informationManager.ComputerSID,
                SenderId = _informationManager.ComputerSID,
                SenderName = _informationManager.ComputerDnsName,
                SenderVersion = _informationManager.VdaVersion,
                SenderPlatform = _informationManager.OsType
            };

			IDictionary<string, string> fields = null;
			try
			{
				// Values must be JSON strings; a message with a number or object value fails here,
				// is logged and is dropped.
				fields = JsonSerializer.Deserialize<IDictionary<string, string>>(json);
			}
			catch (Exception e)
			{
				BrokerAgent.Log.BrokerAgent.TraceError(
					"CasEventListener.ProcessEvent: An error has occurred while trying to deserialize, Exception {0} of type {1}",
					e.Message, e.GetType());
				return;
			}

			var brokerDataDict = new Dictionary<string, string>();            

            var properties = new List<PropertyInfo>(casEvent.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance));
            var filledProperties = properties.Select((PropertyInfo info) => info.Name).ToArray();

            foreach(var keyValuePair in fields)
            {
                var key = keyValuePair.Key;
                var value = keyValuePair.Value;
                if (_casHeaderValues.Contains(key))
                {                   
                    brokerDataDict.Add(key, value);
                    continue;
                }

                // This check is case-sensitive while the assignment below is not, so a key such as
                // "vdaMachineName" is logged here and still set.
                if (!filledProperties.Contains(key))
                {
                    BrokerAgent.Log.BrokerAgent.TraceInformation("ObrotroCvadLaunchEvent: {0} data is not in this event version.", key);
                }
                // Null or empty values are skipped, which leaves any preset identity value in
                // place.
                if (!string.IsNullOrEmpty(value))
                {
                    PropertyInfo property = properties.FirstOrDefault(
                        (PropertyInfo info) => info.CanWrite && info.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
                    // Keys that match no writable property are ignored.
                    property?.SetValue(casEvent, value);
                }
            }
           
            var jsonData = SerializeCasEvent(casEvent);
            // A header missing from the message leaves the corresponding payload field null.
            brokerDataDict.TryGetValue("EventName", out string eventType);
            brokerDataDict.TryGetValue("ProductHeader", out string productHeader);
            var brokerPayload = new CasCommandQueuePayload()
            {
                EventType = eventType,
                ProductHeader = productHeader,
                JsonPayload = jsonData
            };
            SendToCommandQueue(brokerPayload);
        }

        private static string SerializeCasEvent(CasEvent casEvent)
        {
            var options = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            string jsonData = "";
            // Serializing through the derived type includes SessionLaunchEvent's own properties;
            // serializing as CasEvent would only write the base members. Nulls are omitted and
            // names are camel-cased.
            if (casEvent is SessionLaunchEvent launchEvent)
            {
                jsonData = JsonSerializer.Serialize(casEvent as SessionLaunchEvent, options);
            }
            else
            {
                jsonData = JsonSerializer.Serialize(casEvent, options);
            }
            return jsonData;
        }

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposedValue)
			{
				if (disposing)
				{
					Stop();
				}

				_disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		public static bool IsFeatureEnabled(WorkerSettings workerSettings, string feature, bool defaultValue = false)
		{
			// A feature not listed in DefinedFeatures, or missing settings, gives defaultValue; a
			// defined one is on only if EnabledFeatures also lists it, compared
			// case-insensitively. Example: Defined ["X"], Enabled [] gives false.
			if (!(workerSettings?.DefinedFeatures?.Any(f => f.Equals(feature, StringComparison.InvariantCultureIgnoreCase)) ?? false))
			{
				return defaultValue;
			}
			return workerSettings?.EnabledFeatures?.Any(f => f.Equals(feature, StringComparison.InvariantCultureIgnoreCase)) ?? false;
		}

		private void SendToCommandQueue(CasCommandQueuePayload payload)
		{
			// The toggle is read on every send, so a settings change takes effect on the next
			// event.
			bool casFeatureEnabled = IsFeatureEnabled(_informationManager.BrokerWorkerSettings, _casFeatureToggleName, false);
			if (casFeatureEnabled)
			{
				// Each call queues a one-element batch.
				var binaryData = CasCommandQueuePayloadSerializer.Serialize(new CasCommandQueuePayload[] { payload });

				BrokerAgent.Log.BrokerAgent.TraceInformation(
					"CasEventListener.SendToCommandQueue: sending CasEvent to Broker: EventType {0}, ProductHeader {1}, JsonPayload {2}",
					payload.EventType, payload.ProductHeader, payload.JsonPayload);

				_informationManager.PluginCommandQueue.AddToCommandQueue(
					false,
					_brokerComponentName,
					_casLaunchEvent,
					binaryData
				);
			}
		}

		#region ICasEventDispatcher implementation

		// Sends CasEvent to Broker
			
		public bool StartDispatcher() { return true; }

		public void StopDispatcher() { }

		public void DispatchEvent(CasEventPayload casPayload)
		{
			// Overwrites whatever component and identity the caller set, so the queued JSON always
			// describes this machine.
			casPayload.Component = _brokerAgentCasComponent;
			casPayload.VdaMachineName = _informationManager.ComputerDnsName;
			casPayload.VdaMachineSID = _informationManager.ComputerSID;
			casPayload.SenderId = _informationManager.ComputerSID;
			casPayload.SenderName = _informationManager.ComputerDnsName;
			casPayload.SenderVersion = _informationManager.VdaVersion;
			casPayload.SenderPlatform = _informationManager.OsType;

			var options = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
			var jsonData = JsonSerializer.Serialize(casPayload, options);

			var payload = new CasCommandQueuePayload()
			{
				EventType = casPayload.EventType,
				ProductHeader = _brokerAgentCasComponent,
				JsonPayload = jsonData
			};

			SendToCommandQueue(payload);
		}

		public void DispatchEvent(IReadOnlyCollection<CasEventPayload> casPayloads)
		{
			foreach (var cas in casPayloads)
			{
				DispatchEvent(cas);
			}
		}

		public void DispatchEvent(string eventType, string jsonPayload, string product = null)
		{
			throw new NotImplementedException("Not used in BrokerAgent code");
		}

		public void DispatchEvent(IReadOnlyCollection<(string eventType, string json, string product)> casPayloads)
		{
			throw new NotImplementedException("Not used in BrokerAgent code");
		}

		public void EnableCasDispatcher()
		{
			CasExporter.EventDispatcher = this;	// Just to make sure it is set
		}
		#endregion
	}
}

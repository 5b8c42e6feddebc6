/*
 * Gathers machine metadata from a set of cloud metadata queries (one Azure query is registered)
 * into a shared dictionary keyed by query name. Queries run only in standalone execution mode, and
 * one cancellation source gives them and the caller's wait a single deadline.
 * StartMachineMetadataQueries launches each query and attaches a continuation that records
 * successful results. WaitAndGetMachineMetadata starts the queries if needed, then blocks until
 * they finish or the deadline passes, and returns whatever has been collected by then.
 */
using Obrotro.Fenvavel.BrokerAgent.MachineInstanceMetadata.Interface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Fenvavel.BrokerAgent.MachineInstanceMetadata
{
    public class MachineMetadataQueryManager : IMachineMetadataQueryManager, IDisposable
    {
        private bool m_AreQueriesStarted = false;
        /// <summary>
        /// Shared by every query and by the wait, so a single cancellation stops both.
        /// </summary>
        private CancellationTokenSource m_Cts = new CancellationTokenSource();
        private IInformationManager m_InformationManager;

        private List<IMachineMetadataQuery> m_Queries = new List<IMachineMetadataQuery>();
        private List<Task> m_QueryTasks = new List<Task>();
        /// <summary>
        /// A concurrent dictionary because continuations write to it from thread-pool threads. Two
        /// queries with the same Name would overwrite each other's entry.
        /// </summary>
        private IDictionary<string, IMachineMetadata> m_MachineMetadata = new ConcurrentDictionary<string, IMachineMetadata>();

        /// <summary>
        /// Used both as each query's own timeout and as the overall deadline.
        /// </summary>
        private TimeSpan Timeout = TimeSpan.FromSeconds(5);

        private bool disposedValue = false;

        public MachineMetadataQueryManager(IInformationManager informationManager)
        {
            m_InformationManager = informationManager;
            m_Queries.Add(new AzureMachineMetadataQuery(Timeout));
        }

        public IDictionary<string, IMachineMetadata> WaitAndGetMachineMetadata()
        {
            if (!m_AreQueriesStarted)
            {
                StartMachineMetadataQueries();
            }

            try
            {
                // When the deadline fires first, Wait throws OperationCanceledException, which is
                // logged here, and the partial results are still returned. Outside standalone mode
                // the task list is empty, so this returns at once with an empty dictionary.
                Task.WhenAll(m_QueryTasks.ToArray()).Wait(m_Cts.Token);// Wait for all metadata tasks to complete or canceled 
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceInformation("WaitAndGetMachineMetadata: Unhandled Exceptions from tasks: {0}", ex);
            }

            // The live instance is returned, so a query that finishes after the deadline can still
            // add its entry later.
            return m_MachineMetadata;
        }

        public void StartMachineMetadataQueries()
        {
            if (!m_AreQueriesStarted)
            {
                // Queries are only applicable for VDA in standalone cloud mode
                if (m_InformationManager.VdaExecutionModeValue == VdaExecutionMode.Standalone)
                {
                    // The 5-second countdown starts at launch, not when the caller begins waiting.
                    m_Cts.CancelAfter(Timeout);

                    m_AreQueriesStarted = true;
                    foreach (var metadataQuery in m_Queries)
                    {
                        // ContinueWith runs for every outcome, including faulted and canceled, so
                        // the handler sorts them by status.
                        m_QueryTasks.Add(metadataQuery.StartMachineMetadataQuery(m_Cts.Token).ContinueWith(metadataTask => HandleMetadataQueryResult(metadataQuery, metadataTask)));
                    }
                }
            }
        }

        private void HandleMetadataQueryResult(IMachineMetadataQuery query, Task<IMachineMetadata> metadataQueryTask)
        {
            if (metadataQueryTask.Status == TaskStatus.Faulted)
            {
                // Never expect this task to be faulted unless implementation is brittle.
                // Log the exception in case there is a mistake.
                Log.BrokerAgent.TraceInformation("HandleMetadataQueryResult: Metadata task {0} faulted with exception {1}", query.Name, metadataQueryTask.Exception);
                //Don't write to the machine metadata dictionary
                return;
            }
            else if (metadataQueryTask.Status == TaskStatus.Canceled)
            {
                Log.BrokerAgent.TraceInformation("HandleMetadataQueryResult: Metadata task {0} canceled", query.Name);
                //Don't write to the machine metadata dictionary
                return;
            }
            else if (m_Cts.Token.IsCancellationRequested)
            {
                // A query that completed after the deadline is still stored; only faulted or
                // canceled tasks are dropped.
                Log.BrokerAgent.TraceInformation("HandleMetadataQueryResult: Metadata Query {0} TaskStatus:{1} finished late. Result may be missing in metadata sent to broker", query.Name, metadataQueryTask.Status);
            }

            Log.BrokerAgent.TraceInformation("HandleMetadataQueryResult: Writing result for {0}", query.Name);
            m_MachineMetadata[query.Name] = metadataQueryTask.Result;
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Cancelling before disposing signals any queries still running to stop.
                    m_Cts.Cancel();
                    m_Cts.Dispose();
                    m_Cts = null;
                }
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

/*
 * Runs the worker-side listener. StartWorkerInterfaceThread moves StartWorkerInterface onto its
 * own thread, which binds a Unix socket at ProtobufCommon.workerSocketFile. It then accepts
 * connections in an endless loop and gives each one to a new WorkerThread on a separate thread.
 * Any exception stops accepting; it is logged and the listener socket is closed.
 */
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Controller;
using Google.Protobuf;
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using CBPTypes = Obrotro.Fenvavel.LegacyCbp.CBPTypes;

namespace Obrotro.Fenvavel.LegacyCbp
{
    public static class Worker
    {
        public static void StartWorkerInterfaceThread()
        {
            // create and start the thread
            Thread t = new Thread(StartWorkerInterface);
            t.Start();
        }

        private static void StartWorkerInterface()
        {
            CBP.TraceInformation("Start worker interface in a new thread.");
            Socket s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            var ep = new UnixDomainSocketEndPoint(ProtobufCommon.workerSocketFile);
            try
            {
                // Removes a socket file left over from an earlier run so that Bind can create it;
                // File.Delete does nothing if the file is absent.
                File.Delete(ProtobufCommon.workerSocketFile);
                s.Bind(ep);
                s.Listen(5);

                while (true)
                {
                    Socket clientSocket = s.Accept();

                    WorkerThread worker = new WorkerThread(clientSocket);
                    Thread t = new Thread(worker.ProcessWorkerMessage);
                    t.Start();
                }
            }
            catch (Exception e)
            {
                CBP.TraceError(e.Message);
                CBPDebug.TraceInformation(e.StackTrace);
                s.Close();
            }

        }

    }
}

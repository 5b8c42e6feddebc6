using Obrotro.Fenvavel.BrokerAgent.Accessors;
using Obrotro.Fenvavel.BrokerAgent.Log;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Entry point of the agent process; it only starts the service and relies on the process-exit
    /// handler to stop it.
    /// </summary>
    class Program
    {
        private static AgentService m_Service = null;
        private static PosixSignalRegistration m_SigTermRegistration = null;

        /// <summary>
        /// Process the exception inner exceptions also
        ///
        /// BrokerAccessorEventHandler's caller doesn't handle exceptions, so we have to handle it here
        /// 
        /// Also handle ReflectionTypeLoadException exceptions.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ex"></param>
        private static void ProcessException(string msg, Exception ex)
        {
            // Counts the depth of the inner-exception chain so each level gets its own log prefix,
            // e.g. "InnerException 1", then "InnerException 2".
            int counter = 0;
            while ((null != ex))
            {
                Log.BrokerAgent.TraceError("{0}: {1}", msg, ex);

                // Only a ReflectionTypeLoadException wrapped as the inner exception is expanded;
                // one at the top level of the chain is logged without its loader details.
                ReflectionTypeLoadException rEx = ex.InnerException as ReflectionTypeLoadException;

                if (null != rEx)
                {
                    foreach (Exception ex2 in rEx.LoaderExceptions)
                    {
                        Log.BrokerAgent.TraceError("LoaderException: {0}", ex2);
                    }
                    // Types can hold null entries for types that failed to load, so those log as
                    // empty.
                    foreach (Type missingType in rEx.Types)
                    {
                        Log.BrokerAgent.TraceError("Type: {0}", missingType);
                    }
                }

                // After the first pass the caller's message is replaced, so only the outermost
                // exception carries it.
                msg = String.Format(CultureInfo.InvariantCulture, "InnerException {0}", ++counter);
                ex = ex.InnerException;
            }
        }

        // C# Executable: main() routine
        //
        //  The Main() function is the entry of executable which is marked by "static" keyword because 
        //  static functions are class bound functions which can be called without any instance of 
        //  class unlike non-static functions which are object bound functions. Hence executable's 
        //  Main() function is static because it is bound to class because there’s no object 
        //  instance of a class when Main() function is called.
        //
        //  The Main() function can have its argument which is an array of strings (string[]). 
        //  The array stores arguments of Main() in the form of strings that is illustrated below.
        //  Main() can also return integer values which can be used to return the status when 
        //  your Main() function is finished execution.
        static int Main(string[] args)
        {
            int rc = 0;

            // Registered before the service starts so that Stop still runs if start-up is
            // interrupted by a process exit.
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
            // SIGTERM (a service stop) ends the process through Environment.Exit, so that the
            // process-exit handler runs as on any other exit.
            m_SigTermRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => Environment.Exit(0));

            try
            {
                // WE NEED TO FIRST CALL THE INITIALIZE FUNCTION SO THAT WE CAN ENABLE THE TRACING FILE
                AoTracing.InitAoCdfLog();

                // We use service model to make sure it works properly both in Linux console/daemon
                m_Service = new AgentService();
                // If Start throws, m_Service is already assigned, so the exit handler will still
                // call Stop on a partly started service.
                m_Service.Start();
            }
            catch (Exception ex)
            {
                ProcessException("Program:Main() FAILED", ex);
                // Exit code 2 means start-up threw; 0 means Start returned without throwing.
                rc = 2;
            }

            return rc;
        }

        static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            //We cannot be sure that we will have a FIN sent to the DDC since we may have been killed
            //However we can delete all the AO that were 'created' in the past

            Log.BrokerAgent.TraceWarning("CurrentDomain_ProcessExit: Process exiting...");

            // Null when the process exits before the service object was created, for example after
            // a tracing initialisation failure.
            if (null != m_Service)
            {
                m_Service.Stop();
            }
        }
    }


    /// <summary>
    /// Supplies the SHA-256 implementation used by shared agent code on Linux.
    /// </summary>
    public class LinuxAgentSHAFactory : IAgentSHAFactory
    {
        public SHA256 CreateSHA256()
        {
            return new SHA256Managed();
        }
    }
}

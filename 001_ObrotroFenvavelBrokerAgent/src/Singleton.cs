namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// This is a static class which provides singleton behaviour
    /// for a given class.
    /// </summary>
    /// <typeparam name="T">The singleton type (can instantiate automically).</typeparam>
    /// <remarks>This class is
    /// generic and should work with any type (T) that has an empty constructor.
    /// </remarks>
    public static class Singleton<T>
       where T : new()
    {
        private static T m_Instance;

        /// <summary>
        /// Locking structure for thread safety sync
        /// </summary>
        private static readonly object Lock = new object();

        /// <summary>
        /// Gets the instance of T.
        /// </summary>
        public static T Instance
        {
            get
            {
                Log.BrokerAgent.TraceEntry("Singleton get");
                // The outer check avoids taking the lock once the instance exists. The inner check
                // makes two racing first callers create only one instance.
                if (m_Instance == null)
                {
                    lock (Lock)
                    {
                        if (m_Instance == null)
                        {
                            Log.BrokerAgent.TraceInformation("Create");
                            m_Instance = new T();
                        }
                    }
                }

                Log.BrokerAgent.TraceExit("Singleton get");
                return m_Instance;
            }
        }

        /// <summary>
        /// Releases the singleton object.
        /// </summary>
        public static void Release()
        {
            Log.BrokerAgent.TraceEntry("Singleton release");
            lock (Lock)
            {
                if (m_Instance != null)
                {
                    Log.BrokerAgent.TraceInformation("Destroy");
                    // Release only drops the reference; nothing is disposed, and the next Instance
                    // call creates a fresh T.
                    m_Instance = default(T);
                }
            }

            Log.BrokerAgent.TraceExit("Singleton release");
        }
    }
}

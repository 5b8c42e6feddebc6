/*
 * Lazily creates and caches one IRegistryKey per predefined root, each built by Win32RegistryKey's
 * root constructor, which wraps the native root handle without ownership. The first read of a
 * property builds the key, and later reads return that same instance until Dispose, which disposes
 * every cached key and clears its field. Because the roots are borrowed, disposal here never
 * closes the predefined handles themselves.
 */
using System;

namespace Obrotro.ObrotroRegistryKey
{
    internal class Win32Registry : IRegistry, IDisposable
    {
        /// <summary>
        /// SuppressFinalize follows the standard pattern so that a subclass finalizer is not queued
        /// after explicit disposal.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases anything; each field is nulled, so a second Dispose
        /// does nothing and a later property read creates a fresh key.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_ClassesRoot != null)
                {
                    m_ClassesRoot.Dispose();
                    m_ClassesRoot = null;
                }
                if (m_CurrentConfig != null)
                {
                    m_CurrentConfig.Dispose();
                    m_CurrentConfig = null;
                }
                if (m_CurrentUser != null)
                {
                    m_CurrentUser.Dispose();
                    m_CurrentUser = null;
                }
                if (m_DynamicData != null)
                {
                    m_DynamicData.Dispose();
                    m_DynamicData = null;
                }
                if (m_LocalMachine != null)
                {
                    m_LocalMachine.Dispose();
                    m_LocalMachine = null;
                }
                if (m_PerformanceData != null)
                {
                    m_PerformanceData.Dispose();
                    m_PerformanceData = null;
                }
                if (m_Users != null)
                {
                    m_Users.Dispose();
                    m_Users = null;
                }
            }
        }

        public IRegistryKey ClassesRoot
        {
            get
            {
                // The null-coalescing assignment builds the key once; if the constructor throws,
                // the field stays null and the next read tries again.
                return m_ClassesRoot ?? (m_ClassesRoot = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.ClassesRoot));
            }
        }

        public IRegistryKey CurrentConfig
        {
            get
            {
                return m_CurrentConfig ?? (m_CurrentConfig = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.CurrentConfig));
            }
        }

        public IRegistryKey CurrentUser
        {
            get
            {
                return m_CurrentUser ?? (m_CurrentUser = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.CurrentUser));
            }
        }

        public IRegistryKey DynData
        {
            get
            {
                return m_DynamicData ?? (m_DynamicData = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.DynamicData));
            }
        }

        public IRegistryKey LocalMachine
        {
            get
            {
                return m_LocalMachine ?? (m_LocalMachine = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.LocalMachine));
            }
        }

        public IRegistryKey PerformanceData
        {
            get
            {
                return m_PerformanceData ?? (m_PerformanceData = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.PerformanceData));
            }
        }

        public IRegistryKey Users
        {
            get
            {
                return m_Users ?? (m_Users = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.Users));
            }
        }

        // Private members
        private IRegistryKey m_ClassesRoot;
        /// <summary>
        /// Each field stays null until its property is first read, and again after Dispose.
        /// </summary>
        private IRegistryKey m_CurrentConfig;
        private IRegistryKey m_CurrentUser;
        private IRegistryKey m_DynamicData;
        private IRegistryKey m_LocalMachine;
        private IRegistryKey m_PerformanceData;
        private IRegistryKey m_Users;
    }
}

/*
 * Pairs a value, held as a plain object, with a Type tag naming its kind; the constructors store
 * both as given without checking that they agree.
 */
using System;
using System.Security;
using Microsoft.Win32;
using System.Security.Cryptography;
using Obrotro.Fenvavel.Util;
using Obrotro.Fenvavel.BrokerAgent.Log;
using System.Runtime.CompilerServices;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.Registry
{
    public class DbValue
    {
        public object value;
        public Type type;
        public enum Type
        {
            None,
            DWORD,
            SZ,
            MultiSZ,
            Binary
        }

        /// <summary>
        /// Defaults to a null value tagged None.
        /// </summary>
        public DbValue()
            : this(null, DbValue.Type.None)
        {
        }

        public DbValue(object value, Type type)
        {
            this.value = value;
            this.type = type;
        }
    }
}

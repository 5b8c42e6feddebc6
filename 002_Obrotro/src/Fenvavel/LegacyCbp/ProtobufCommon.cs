/*
 * Converts values between .NET types and the generated protobuf types in CBPTypes, in both
 * directions. Outgoing converters turn null collections into empty ones, and null strings into the
 * STRING_NULL sentinel, because protobuf string fields can't hold null. Incoming converters map
 * the sentinel back to null and unparsable guids to Guid.Empty. Guids travel as strings, DateTime
 * as ticks plus kind, and TimeSpan as whole milliseconds. The nested ProtobufMessage pairs a
 * length with a byte buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using TimeSpan = Obrotro.Fenvavel.LegacyCbp.CBPTypes.TimeSpan;
using DateTimeKind = Obrotro.Fenvavel.LegacyCbp.CBPTypes.DateTimeKind;
using IPAddress = System.Net.IPAddress;
using Version = Obrotro.Fenvavel.LegacyCbp.CBPTypes.Version;

namespace Obrotro.Fenvavel.LegacyCbp
{
    public class ProtobufCommon
    {
        public static int INT_NULL = -12345;
        /// <summary>
        /// Round trip: null becomes "STRING_NULL" on the way out and null again on the way back, so
        /// a real string equal to this text also comes back as null.
        /// </summary>
        public static string STRING_NULL = "STRING_NULL";
        public static string controllerSocketFile = "/var/xdl/.cbpcontroller";
        public static string workerSocketFile = "/var/xdl/.cbpworker";

        /// <summary>
        /// Holds a length and a buffer side by side; neither the constructor nor the setters check
        /// that MsgLen equals Data.Length.
        /// </summary>
        public class ProtobufMessage
        {
            public ProtobufMessage()
            {
            }

            public ProtobufMessage(int msgLen, byte[] data)
            {
                this.msgLen = msgLen;
                this.data = data;
            }

            public int MsgLen
            {
                set
                {
                    this.msgLen = value;
                }
                get
                {
                    return this.msgLen;
                }
            }

            public byte[] Data
            {
                set
                {
                    this.data = value;
                }
                get
                {
                    return this.data;
                }
            }
        
            private int msgLen;
            private byte[] data;
        }

        /********** Convert the API param to protobuf format *************/
        #region CopyToProtobufByteString
        public static ByteString CopyToProtobufByteString(byte[] bytes)
        {
            // ByteString.CopyFrom copies the array, so later changes to the source bytes don't
            // reach the message; a null array becomes an empty ByteString.
            return (bytes == null) ? ByteString.Empty:ByteString.CopyFrom(bytes);
        }
        #endregion

        #region Convert2ProtobufString
        public static string Convert2ProtobufString(string str)
        {
            // Google.Protobuf string setters throw on null, so null is swapped for the sentinel
            // before it reaches a message field.
            return (str == null) ? STRING_NULL:str;
        }
        #endregion

        #region Convert2ProtobufGuid
        public static Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid Convert2ProtobufGuid(Guid guid)
        {
            // Guid.ToString() uses the hyphenated "D" format, which Convert2CBPGuid parses back
            // with new Guid(string).
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid pbGuid = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid{Value=guid.ToString()};
            return pbGuid;
        }
        #endregion

        #region Convert2ProtobufListOfGuid
        public static IList<Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid> Convert2ProtobufListOfGuid(IList<Guid> guids)
        {
            IList<Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid> pbList = new List<CBPTypes.Guid>();
            // A null input gives an empty list rather than null, so callers can add the result to
            // a repeated field directly.
            if(guids == null)
            {
                return pbList;
            }
            
            foreach(Guid guid in guids)
            {
                pbList.Add(Convert2ProtobufGuid(guid));
            }
            return pbList;
        }
        #endregion

        #region Convert2ProtobufMapOfIntBytes
        public static IDictionary<int, ByteString> Convert2ProtobufMapOfIntBytes(IDictionary<int, byte[]> dict)
        {
            IDictionary<int, ByteString> pbDict = new Dictionary<int, ByteString>();
            if(dict == null)
            {
                return pbDict;
            }
            
            foreach(KeyValuePair<int, byte[]> pair in dict)
            {
                // Keys come from a dictionary and are unique, so Add can't throw on a duplicate; a
                // null value becomes an empty ByteString.
                pbDict.Add(pair.Key, CopyToProtobufByteString(pair.Value));
            }
            return pbDict;
        }
        #endregion

        #region Convert2ProtobufDataTimeKind
        private static DateTimeKind Convert2ProtobufDataTimeKind(System.DateTimeKind kind)
        {
            // Unspecified is the fallback, so an enum value outside the three known kinds is sent
            // as Unspecified.
            DateTimeKind pbKind = DateTimeKind.Unspecified;
            switch(kind)
            {
                case System.DateTimeKind.Local: pbKind = DateTimeKind.Local; break;
                case System.DateTimeKind.Utc: pbKind = DateTimeKind.Utc; break;
                case System.DateTimeKind.Unspecified: pbKind = DateTimeKind.Unspecified; break;
            }
            return pbKind;
        }

        public static TimeSpan Convert2ProtobufTimeSpan(System.TimeSpan time)
        {
            TimeSpan span = new TimeSpan
            {
                TotalMilliseconds = (long)time.TotalMilliseconds
            };

            return span;
        }
        #endregion
        #region Convert2ProtobufDateTime
        public static CBPTypes.DateTime Convert2ProtobufDateTime(System.DateTime time)
        {
            CBPTypes.DateTime t = new CBPTypes.DateTime
            {
                Ticks = time.Ticks,
                Kind = Convert2ProtobufDataTimeKind(time.Kind)
            };
            return t;
        }
        #endregion

        #region Convert2ProtobufIPAddress
        public static CBPTypes.IPAddress Convert2ProtobufIPAddress(IPAddress address)
        {
            CBPTypes.IPAddress ips = new CBPTypes.IPAddress
            {
                Address = address.ToString()
            };
            return ips;
        }
        #endregion

        #region Convert2ProtobufMapOfStringInt
        public static IDictionary<string, int> Convert2ProtobufMapOfStringInt(IDictionary<Guid, int> dict)
        {
            IDictionary<string, int> pbDict = new Dictionary<string, int>();
            if(dict == null)
            {
                return pbDict;
            }
		
            foreach(KeyValuePair<Guid, int> pair in dict)
            {
                // Distinct Guids give distinct "D" strings, so Add can't collide on keys.
                pbDict.Add(pair.Key.ToString(), pair.Value);
            }

            return pbDict;
        }
        #endregion

        #region Convert2ProtobufListOfPairOfStringString
        public static IList<CBPTypes.KeyValuePair> Convert2ProtobufListOfPairOfStringString(IList<KeyValuePair<string, string>> list)
        {
            IList<CBPTypes.KeyValuePair> pbList = new List<CBPTypes.KeyValuePair>();
            if(list == null)
            {
                return pbList;
            }
            
            foreach(KeyValuePair<string, string> pair in list)
            {
                // Both key and value pass through the sentinel conversion, so a null on either
                // side becomes STRING_NULL.
                pbList.Add(new CBPTypes.KeyValuePair{Key=Convert2ProtobufString(pair.Key), Value=Convert2ProtobufString(pair.Value)});
            }
            
            return pbList;
        }
        #endregion

        #region Convert2ProtobufMapOfGuidString
        public static IDictionary<string, string> Convert2ProtobufMapOfGuidString(IDictionary<Guid, string> dict)
        {
            IDictionary<string, string> pbDict = new Dictionary<string, string>();
            if(dict == null)
            {
                return pbDict;
            }
            
            foreach(KeyValuePair<Guid, string> pair in dict)
            {
                // Values are copied as they are and are not passed through Convert2ProtobufString;
                // only the keys are reformatted.
                pbDict.Add(pair.Key.ToString(), pair.Value);
            }

            return pbDict;
        }
        #endregion

        //end of convert 2 protobuf
        /********** Convert the protobuf from broker to typed CBP API param *************/
        #region Convert2CBPString
        public static string Convert2CBPString(string str)
        {
            // Inverse of Convert2ProtobufString: both null and the sentinel give null, and any
            // other text is returned unchanged.
            return ((str != null) && (str.Equals(STRING_NULL) == false)) ? str:null;
        }
        #endregion

        #region Convert2CBPGuid
        public static Guid Convert2CBPGuid(Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid guid)
        {
            try
            {
                // Only FormatException is caught and mapped to Guid.Empty; other exceptions, such
                // as one from a null Value, propagate to the caller.
                return new Guid(guid.Value);
            }
            catch(System.FormatException)
            {
                return Guid.Empty;
            }
        }
        #endregion

        #region Convert2CBPListOfGuid
        public static IList<Guid> Convert2CBPListOfGuid(IList<Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid> guids)
        {
            IList<Guid> guidList = new List<Guid>();
            if(guids == null)
            {
                return guidList;
            }
            
            foreach(CBPTypes.Guid guid in guids)
            {
                guidList.Add(Convert2CBPGuid(guid));
            }
            
            return guidList;
        }
        #endregion

        #region Convert2CBPArrayOfGuid
        public static Guid[] Convert2CBPArrayOfGuid(IList<CBPTypes.Guid> guids)
        {
            // Reuses the list conversion, so a null input gives an empty array and bad entries
            // become Guid.Empty.
            return Convert2CBPListOfGuid(guids).ToArray();
        }
        #endregion

        #region Convert2CBPListOfListOfString
        public static IList<IList<string>> Convert2CBPListOfListOfString(IList<CBPTypes.StringList> stringLists)
        {
            IList<IList<string>> result = new List<IList<string>>();
            if(stringLists == null)
            {
                return result;
            }
            
            foreach(CBPTypes.StringList strList in stringLists)
            {
                // The repeated field itself is added without a copy, so later changes to the
                // message show in the result.
                result.Add(strList.Value);
            }
            
            return result;
        }
        #endregion

        #region Convert2CBPVersion
        public static System.Version Convert2CBPVersion(Version pbVersion)
        {
            // System.Version throws ArgumentOutOfRangeException if any of the four components is
            // negative.
            return new System.Version(pbVersion.Major,
                pbVersion.Minor,
                pbVersion.Build,
                pbVersion.Revision);
        }
        #endregion

        #region Convert2CBPMapOfIntBytes
        public static IDictionary<int, byte[]> Convert2CBPMapOfIntBytes(IDictionary<int, ByteString> map)
        {
            IDictionary<int, byte[]> dict = new Dictionary<int, byte[]>();
            if(map == null)
            {
                return dict;
            }
            
            foreach(KeyValuePair<int, ByteString> pair in map)
            {
                // ToByteArray returns a new array, so changing it doesn't alter the message.
                dict.Add(pair.Key, pair.Value.ToByteArray());
            }
            return dict;
        }
        #endregion

        #region Convert2CBPListOfPairOfStringString
        public static IList<KeyValuePair<string, string>> Convert2CBPListOfPairOfStringString(IList<CBPTypes.KeyValuePair> pairList)
        {
            IList<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            if(pairList == null)
            {
                // Unlike the other incoming converters, a null input returns null rather than an
                // empty list.
                return null;
            }
            
            foreach(CBPTypes.KeyValuePair kv in pairList)
            {
                // Keys and values are not passed through Convert2CBPString, so a STRING_NULL
                // sentinel stays as that text.
                list.Add(new KeyValuePair<string, string>(kv.Key, kv.Value));
            }
            return list;
        }
        #endregion
    }
}

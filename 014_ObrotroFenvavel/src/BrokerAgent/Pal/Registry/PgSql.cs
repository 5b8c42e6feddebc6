/*
 * Keeps a registry-style tree of keys and named values in a PostgreSQL database, with one object
 * per key path. In memory a path is held in slash form, such as "/HKLM/Software". Every query
 * against the Key table uses the backslash form with a trailing separator, such as
 * "HKLM\Software\". Values sit in the Value table and are linked to their key by its ID, which
 * GetKeyID looks up lazily and then caches. Connection settings are built once by the static
 * constructor from app settings and a credentials file, and each operation opens its own pooled
 * connection. Values can be written only to a key that already has a row, which Flush creates
 * along with any missing ancestors, while RemoveNode deletes a key and all its descendants,
 * deepest first.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.Registry
{
    public class PgSql : ISql, IComparable<PgSql>
    {
        /// <summary>
        /// Database row ID of this key, or -1 until GetKeyID() looks it up. Once found, it is kept
        /// for the life of the object.
        /// </summary>
        private int id;
        /// <summary>
        /// Always in slash form, with one leading slash and no trailing slash, for example
        /// "/HKLM/Software". The constructors normalize it, and it does not change afterwards.
        /// </summary>
        private string absolutePath;

        /// <summary>
        /// Static field initializers run in order before the static constructor body. A missing or
        /// non-numeric pool size setting therefore makes type initialization fail, and every later
        /// use of PgSql fails with it.
        /// </summary>
        private static int poolSize = Int32.Parse(ConfigurationManager.AppSettings["ISql.poolSize"]);
        /// <summary>
        /// Composite format template. The static constructor fills its placeholders with port,
        /// user, password and pool size, in that order, and overwrites this field with the result.
        /// </summary>
        private static string connString = "Server=localhost;Port={0};Username={1};Password={2};Database=obrotro-confdb;Pooling=true;Maximum Pool Size={3};";
        private static int port = 5432;
        private static string dbUser = null; 
        private static string dbPassword = null;
        
        /// <summary>
        /// Upper bound, in bytes, on how much of a MultiSZ or Binary column ReadBytes copies out:
        /// 1024 * 1024 = 1048576.
        /// </summary>
        private static int MAX_MULTISZ_SIZE = 1024 * 1024;
        /// <summary>
        /// Set checks value names against this limit, and the length counts UTF-16 characters.
        /// </summary>
        private static int MAX_KEY_LENGTH = 512;
        /// <summary>
        /// PutString compares a string's length against this limit directly. PutMultiString and
        /// PutByteArray allow only three quarters of it, which is 786432 bytes.
        /// </summary>
        private static int MAX_VALUE_LENGTH = 1024 * 1024;

        /// <summary>
        /// Runs once per process, before the first use of PgSql and after the field initializers
        /// above. connString therefore still holds the template when it is formatted at the end.
        /// </summary>
        static PgSql()
        {
            try
            {
                LoadDbCredentials("/etc/xdl/ctx-jproxy.conf");
            }
            catch (Exception e)
            {
                // Any read or parse failure, such as a missing file, is logged, and the fallback
                // values below are used instead.
                Log.Registry.TraceError("PgSql: Exception reading configurations from Config file. Error: {0}", e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);

                dbUser = "ctxvda";
                dbPassword = "";
            }

            // A null can reach this point only when the file was read without error but lacked a
            // ConfigDbUser or ConfigDbPasswd line. Both fields start as null, and the catch above
            // sets both of them.
            if (dbUser == null || dbPassword == null)
            {
                throw new NpgsqlException("Failed to load DB credentials");
            }

            // Example: with port 5432 and a pool size setting of 20, the template's Port and
            // Maximum Pool Size become 5432 and 20.
            connString = String.Format(connString, port, dbUser, dbPassword, poolSize);
        }

        /// <summary>
        /// Scans every line of the file. A line whose trimmed text starts with ConfigDbUser or
        /// ConfigDbPasswd and has an '=' after its first character sets the matching field. A later
        /// matching line overwrites an earlier one, and lines without such a prefix or without '='
        /// are ignored.
        /// </summary>
        private static void LoadDbCredentials(String filePath)
        {
            // Read DB user and password, set variables
            using (StreamReader sr = new StreamReader(filePath))
            {
                String line = sr.ReadLine();
                while (line != null)
                {
                    line = line.Trim();
                    if (line.StartsWith("ConfigDbUser") || line.StartsWith("ConfigDbPasswd"))
                    {
                        int delimiter = line.IndexOf('=');
                        if (delimiter > 0 && delimiter < line.Length)
                        {
                            // Everything after the first '=' is trimmed, and one double quote is
                            // removed from each end where present. For example, ConfigDbUser =
                            // "abc" yields abc, and a quote on only one side is still dropped.
                            String param = line.Substring(delimiter + 1).Trim();
                            if (!string.IsNullOrEmpty(param))
                            {
                                if (param.StartsWith("\""))
                                {
                                    param = param.Substring(1);
                                }
                                if (param.EndsWith("\""))
                                {
                                    param = param.Substring(0, param.Length - 1);
                                }
                            }
                            // The prefix is tested again to pick the target field. Any line
                            // reaching here that is not a ConfigDbUser line is a ConfigDbPasswd
                            // line.
                            if (line.StartsWith("ConfigDbUser"))
                            {
                                dbUser = param;
                            }
                            else
                            {
                                dbPassword = param;
                            }
                        }
                    }
                    line = sr.ReadLine();
                }
            }
        }

        /// <summary>
        /// Orders longer paths before shorter ones, so sorting a key with its descendants puts
        /// every child ahead of its parent. For example, "/HKLM/A/B" (length 9) against "/HKLM/A"
        /// (length 7) gives 7 - 9 = -2. Paths of equal length compare as equal, and a null argument
        /// sorts after this instance.
        /// </summary>
        public int CompareTo(PgSql comparePgsql)
        {
            if (comparePgsql == null)
                return -1;
            else
                return comparePgsql.absolutePath.Length - this.absolutePath.Length;
        }

        /// <summary>
        /// Converts a slash path to the stored form: separators become backslashes, one leading
        /// separator is dropped and a trailing one is ensured. For example, "/HKLM/Software"
        /// becomes "HKLM\Software\". The trailing separator makes prefix searches stop at whole
        /// segments.
        /// </summary>
        private static String NormalizeDbPath(String path)
        {
            String result = path.Replace('/', '\\');
            if (result.StartsWith("\\")) result = result.Substring(result.IndexOf("\\") + 1);
            if (!result.EndsWith("\\")) result += "\\";
            return result;
        }
        /// <summary>
        /// Converts the other way: backslashes become slashes, a leading slash is ensured and one
        /// trailing slash is dropped. For example, "HKLM\Software\" becomes "/HKLM/Software".
        /// </summary>
        private static String NormalizePrefPath(String path)
        {
            String result = path.Replace('\\', '/');
            if (!result.StartsWith("/")) result = "/" + result;
            if (result.EndsWith("/")) result = result.Substring(0, result.Length - 1);
            return result;
        }

        /// <summary>
        /// Only a leading slash marks a path as absolute, so a name that starts with a backslash
        /// counts as relative in Node and NodeExists.
        /// </summary>
        private static Boolean isAbsolutePrefPath(String path)
        {
            return path.StartsWith("/");
        }

        /// <summary>
        /// Same as passing -1 as the ID, so the row ID is looked up the first time it is needed.
        /// </summary>
        public PgSql(String absolutePath) : this(-1, absolutePath)
        {
        }

        /// <summary>
        /// An id of -1 means the row ID is looked up lazily by GetKeyID(). The prefix check runs
        /// after normalizing, so "HKLM\x" and "HKCU\x" are accepted.
        /// </summary>
        public PgSql(Int32 id, String absolutePath)
        {
            this.id = id;
            this.absolutePath = NormalizePrefPath(absolutePath);
            if (!this.absolutePath.StartsWith("/HKLM") && !this.absolutePath.StartsWith("/HKCU")) throw new NpgsqlException("PgSql absolute path must begin with /HKLM or /HKCU");
        }

        /// <summary>
        /// Normalizes both parts and then joins them. The relative part gains its own leading
        /// slash, so parent "/HKLM" and relative "Software" give "/HKLM/Software". The ID is taken
        /// as given, and the prefix check applies to the joined path.
        /// </summary>
        public PgSql(Int32 id, String parentAbsolutePath, String relativePath)
        {
            this.id = id;
            String parentPath = NormalizePrefPath(parentAbsolutePath);
            String relativePath2 = NormalizePrefPath(relativePath);
            this.absolutePath = parentPath + relativePath2;
            if (!this.absolutePath.StartsWith("/HKLM") && !this.absolutePath.StartsWith("/HKCU")) throw new NpgsqlException("PgSql absolute path must begin with /HKLM or /HKCU");
        }

        /// <summary>
        /// Neither root is checked or created in the database here, and each call returns a new
        /// object.
        /// </summary>
        public static PgSql SystemRoot()
        {
            return new PgSql("/HKLM");
        }
       
        public static PgSql UserRoot()
        {
            return new PgSql("/HKCU");
        }

        /// <summary>
        /// Returns the stored path only when a Key row exists for it, which costs one query. A
        /// missing row and a PostgresException both end in an NpgsqlException, while other
        /// exceptions from the lookup propagate unchanged.
        /// </summary>
        public String AbsolutePath()
        {
            try
            {
                if (NodeExists(absolutePath))
                {
                    return absolutePath;
                }
                Log.Registry.TraceError("PgSql.AbsolutePath: Node not exist {0}", absolutePath);
            }
            catch (PostgresException e)
            {
                Log.Registry.TraceInformation("PgSql: Exception while get AbsolutePath. Error: {0}", e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }

            throw new NpgsqlException("Error get AbsolutePath");
        }

        /// <summary>
        /// Gives the stored form of this path, for example "HKLM\Software\". It throws like
        /// AbsolutePath() when the key has no row.
        /// </summary>
        public String AbsolutePathDB()
        {
            return NormalizeDbPath(AbsolutePath());
        }

        /// <summary>
        /// Lists the names of direct children by fetching every Key row whose path starts with this
        /// key's stored path and keeping only the rows exactly one segment deeper.
        /// </summary>
        public String[] ChildrenNames()
        {
            List<String> childrenList = new List<String>();
            // Each call opens its own connection from the pool, whose size is set by poolSize.
            using (NpgsqlConnection connection = new NpgsqlConnection(connString))
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand("SELECT \"Path\" FROM \"Key\" WHERE \"Path\" ILIKE @path", connection))
                {
                    // Backslashes are doubled because a backslash is the escape character in ILIKE
                    // patterns, and the trailing "%" matches the key itself and every descendant.
                    // Because the stored path ends with a separator, a sibling such as
                    // "HKLM\SoftwareX\" does not match "HKLM\Software\".
                    command.Parameters.AddWithValue("@path", AbsolutePathDB().Replace("\\", "\\\\") + "%");
                    using (var reader = command.ExecuteReader())
                    {
                        String childPath = ""; 
                        String relativeChildPath = "";

                        while (reader.Read())
                        {
                            childPath = NormalizePrefPath(reader.GetString(0));
                            // Example for the key "/HKLM/Software": row "HKLM\Software\Foo\"
                            // normalizes to "/HKLM/Software/Foo" and leaves "/Foo", which is kept
                            // as "Foo". Row "HKLM\Software\Foo\Bar\" leaves "/Foo/Bar", whose last
                            // slash is not at index 0, so it is skipped.
                            relativeChildPath = childPath.Replace(this.absolutePath, "", StringComparison.OrdinalIgnoreCase);

                            // 0 = Current Node, Also a child referencing itself
                            // -1 = Grandchildren will have a "/" beyond the first
                            if (relativeChildPath.Length == 0 ||
                                relativeChildPath.LastIndexOf('/') != 0)
                            {
                                continue;
                            }
                            childrenList.Add(relativeChildPath.Substring(relativeChildPath.IndexOf("/") + 1));
                        }
                    }
                }
            }
            return childrenList.ToArray();
        }

        /// <summary>
        /// Returns the names of all values under this key, in the order the database returns them.
        /// GetKeyID() throws InvalidOperationException when the key has no row, and that exception
        /// is not caught here.
        /// </summary>
        public String[] Keys()
        {
            List<String> keyList = new List<String>();
            using (NpgsqlConnection connection = new NpgsqlConnection(connString))
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand())
                {
                    command.Connection = connection;
                    int keyID = GetKeyID();
                    command.CommandText = String.Format("SELECT \"Name\" FROM \"Value\" WHERE \"KeyID\" = {0}", keyID);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            keyList.Add(reader.GetString(0));
                        }
                    }
                }
            }
            return keyList.ToArray();
        }

        /// <summary>
        /// Deletes every value stored directly under this key, while the key row and its subnodes
        /// remain. Any failure, including a key without a row, is logged and not passed to the
        /// caller.
        /// </summary>
        public void Clear()
        {
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(connString))
                {
                    connection.Open();
                    using (NpgsqlCommand command = new NpgsqlCommand())
                    {
                        command.Connection = connection;
                        int keyID = GetKeyID();
                        command.CommandText = String.Format("DELETE FROM \"Value\" WHERE \"KeyID\" = {0}", keyID);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Registry.TraceInformation("PgSql: Exception while doing clear. Error: {0}", e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
        }

        /**
         * Creates the current Node (Key) and any missing parent Nodes in PostgreSQL.
         *
         * A PostgresException raised while writing is passed on to the caller
         * only if the Node still does not exist afterwards.
         **/
        public void Flush()
        {
            try
            {
                // Returns early, without opening a connection, when the key already exists.
                if (NodeExists(this.absolutePath))
                    return;
                using (NpgsqlConnection connection = new NpgsqlConnection(connString))
                {
                    connection.Open();
                    // Walks from the full path toward the root, inserting a row for each level
                    // that is missing and stopping at the first ancestor that exists. Example:
                    // with only "/HKLM" present, Flush on "/HKLM/A/B" inserts "HKLM\A\B\" and then
                    // "HKLM\A\", so a child row is written before its parent. Each NodeExists
                    // check opens another connection.
                    for (String remainingPath = this.absolutePath; !NodeExists(remainingPath); remainingPath = remainingPath.Substring(0, remainingPath.LastIndexOf('/')))
                    {
                      using (NpgsqlCommand command = new NpgsqlCommand("INSERT INTO \"Key\" VALUES (DEFAULT, @path)", connection))
                      {
                          command.Parameters.AddWithValue("@path", NormalizeDbPath(remainingPath));
                          command.ExecuteNonQuery();
                      }
                    }
                }
            }
            catch (PostgresException e)
            {
                if (!NodeExists(this.absolutePath))
                    throw e;
            }
        }

        /**
         * Returns the value associated with the specified key in this pref node
         *
         * @return value DbValue associated with key, or null if the value
         * could not be read
         **/
        public DbValue Get(String key, String def)
        {
            // val stays null only when an exception is caught below. The private Get always
            // returns an object, even when no value row matches.
            DbValue val = null;
            try
            {
                val = this.Get(key);

                // Fix MultiSZ data converting bytes to strings
                if (val.type == DbValue.Type.MultiSZ)
                {
                    // MultiSZ data arrives as raw bytes. It is turned into a string array only
                    // when it ends in two zero bytes; otherwise the value stays a byte array.
                    var result = (byte[]) val.value;
                    if (result.Length > 1 && result[result.Length - 1] == 0 && result[result.Length - 2] == 0)
                    {
                        // It's a MultiSz; drop the extra null at the end to create a string
                        // Strings are separated by a \0
                        IList<String> multiszStrings = new List<String>();
                        if (result.Length > 2)
                        {
                            IList<byte> curString = new List<byte>();
                            // The loop stops before the final zero, so each zero it meets closes
                            // one string. Example: the bytes 'a',0,'b',0,0 give ["a", "b"]. A
                            // value of just two zero bytes skips the loop and becomes an empty
                            // array.
                            for (int i = 0; i < (result.Length - 1); i++)
                            {
                                // Read back list of strings into a list, each \0 symbol seperates strings so reset byte list and move to next string
                                if (result[i] != 0)
                                {
                                    curString.Add(result[i]);
                                }
                                else
                                {
                                    byte[] byteStr = new byte[curString.Count()];
                                    for(int j = 0; j < curString.Count(); j++)
                                    {
                                        byteStr[j] = curString[j];
                                    }

                                    // Each string is decoded as UTF-8, which matches the way
                                    // PutMultiString encodes it.
                                    multiszStrings.Add(Encoding.UTF8.GetString(byteStr));
                                    curString.Clear();
                                }
                            }
                        }
                        // Replaces the byte array, so callers receive a String[] for a well-formed
                        // MultiSZ value.
                        val.value = multiszStrings.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Registry.TraceError("PgSql.Remove: Exception while reading value name {0}. Error: {1}", key, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
            return val;
        }

        /// <summary>
        /// Reads the value row that matches both the key path and the value name, each compared
        /// case-insensitively. The result is typed by its first non-null column, in the order
        /// DWORD, SZ, MultiSZ, Binary. When no row matches, or all four columns are null, the
        /// returned DbValue keeps whatever its parameterless constructor set.
        /// </summary>
        private DbValue Get(String key)
        {
            DbValue result = new DbValue();
            using (NpgsqlConnection connection = new NpgsqlConnection(connString))
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand("SELECT v.\"ValueDWORD\", v.\"ValueSZ\", v.\"ValueMultiSZ\", v.\"ValueBinary\" FROM \"Value\" v, \"Key\" k WHERE v.\"KeyID\" = k.\"ID\" AND LOWER(k.\"Path\") = LOWER(@path) AND LOWER(v.\"Name\") = LOWER(@name) ", connection))
                {
                    command.Parameters.AddWithValue("@path", NormalizeDbPath(this.absolutePath));
                    command.Parameters.AddWithValue("@name", key);
                    using (var reader = command.ExecuteReader())
                    {
                        // Only the first returned row is read.
                        if (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                result.type = DbValue.Type.DWORD;
                                result.value = reader.GetInt32(0);
                                Log.Registry.TraceInformation("PgSql.Get: DWORD, key: {0}, value: {1}", key, result.value);
                            }
                            else if (!reader.IsDBNull(1))
                            {
                                result.type = DbValue.Type.SZ;
                                result.value = reader.GetString(1);
                                Log.Registry.TraceInformation("PgSql.Get: STRING, key: {0}, value: {1}", key, result.value);
                            }
                            else if (!reader.IsDBNull(2))
                            {
                                result.type = DbValue.Type.MultiSZ;
                                result.value = ReadBytes(reader, 2);
                                Log.Registry.TraceInformation("PgSql.Get: MultiSZ, key: {0}", key);
                            }
                            else if (!reader.IsDBNull(3))
                            {
                                result.type = DbValue.Type.Binary;
                                result.value = ReadBytes(reader, 3);
                                Log.Registry.TraceInformation("PgSql.Get: BINARY, key: {0}", key);
                            }
                            else 
                            {
                                Log.Registry.TraceInformation("PgSql.Get: UNKNOWN, key: {0}", key);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Copies at most MAX_MULTISZ_SIZE bytes from the column, starting at offset 0, then trims
        /// the result to the number of bytes actually read. A longer column comes back cut at
        /// 1048576 bytes, and every call allocates the full buffer.
        /// </summary>
        private static byte[] ReadBytes(NpgsqlDataReader reader, int colNum)
        {
            byte[] bytes = new byte[MAX_MULTISZ_SIZE];
            long len = reader.GetBytes(colNum, 0, bytes, 0, MAX_MULTISZ_SIZE);
            byte[] result = new byte[len];
            Array.Copy(bytes, result, len);
            return result;
        }

        /// <summary>
        /// Takes everything from the last slash on, so the result keeps its leading slash:
        /// "/HKLM/Software" gives "/Software". AbsolutePath() runs twice, and each run checks that
        /// the key exists and throws if it does not.
        /// </summary>
        public String Name()
        {
            return AbsolutePath().Substring(AbsolutePath().LastIndexOf("/"));
        }

        /// <summary>
        /// Builds a handle for another key without touching the database for that key. An absolute
        /// name is used as given, while a relative one is appended to this key's path, which must
        /// exist because AbsolutePath() is called. The new key gets a row only through Flush.
        /// </summary>
        public ISql Node(String pathName)
        {
            String newPath = (isAbsolutePrefPath(pathName)) ? pathName : String.Format("{0}/{1}", AbsolutePath(), pathName);
            return new PgSql(-1, newPath);
        }

        /// <summary>
        /// A value ending in RegistryKey.MULTI_STRING_DELIMITER is stored as MultiSZ, and anything
        /// else as SZ. A null value throws NullReferenceException here.
        /// </summary>
        public void Put(String key, String value)
        {
            if (value.EndsWith(RegistryKey.MULTI_STRING_DELIMITER))
            {
                PutMultiString(key, value);
            }
            else
            {
                PutString(key, value);
            }
        }

        /// <summary>
        /// Encodes each delimited part as UTF-8 followed by one zero byte, then ends the array with
        /// one more zero. Empty parts are dropped by the split, so they do not survive a round trip
        /// through Get.
        /// </summary>
        private void PutMultiString(String key, String value)
        {
            // Convert MultiSZ to native byte order, double-null terminated
            // Split strings by the RegistryKey.MULTI_STRING_DELIMITER sequence
            String[] strs = value.Split(new String[] { RegistryKey.MULTI_STRING_DELIMITER }, StringSplitOptions.RemoveEmptyEntries);
            int size = 0;
            List<Byte[]> bytesStrs = new List<Byte[]>();
            foreach (String str in strs)
            {
                Log.Registry.TraceInformation("PgSql.PutMultiString: key: {0}, value: {1}", key, str);
                Byte[] bytesStr = Encoding.UTF8.GetBytes(str);
                bytesStrs.Add(bytesStr);
                size += bytesStr.Length + 1;
            }

            // Example: parts "ab" and "c" take 3 + 2 = 5 bytes, and the final zero makes 6:
            // 'a','b',0,'c',0,0. With no parts, the array is two zero bytes.
            size = (size <= 0 ? 2 : (size + 1));
            // The limit is 786432 bytes. This exception is thrown before the try block, so it
            // reaches the caller, while failures inside Set are only logged.
            if (size > MAX_VALUE_LENGTH * 3 / 4)
            {
                throw new NpgsqlException("multstringAsByteArray.length exceeds MAX_VALUE_LENGTH*3/4");
            }

            // Final converted MultiSZ byte array
            byte[] multstringAsByteArray = new byte[size];

            // Set output byte array to have correct format in DB layer
            int pos = 0;
            foreach (Byte[] str in bytesStrs)
            {
                foreach (byte b in str)
                {
                  multstringAsByteArray[pos++] = b;
                }
                multstringAsByteArray[pos++] = 0;
            }
            // Add second \0 needed for MultiSZ encoding
            if (bytesStrs.Count == 0)
                multstringAsByteArray[pos++] = 0;
            // pos now points at the last slot, which holds the second zero for an empty list and
            // the terminating zero otherwise. New arrays start zeroed, so these writes only make
            // the layout explicit.
            multstringAsByteArray[pos] = 0;
            
            try
            {
                Set(key, new DbValue(multstringAsByteArray, DbValue.Type.MultiSZ));
            }
            catch (Exception e)
            {
                Log.Registry.TraceError("PgSql.Put: Exception while setting multi-string value for key {0}. Error: {1}", key, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
        }

        /// <summary>
        /// The length limit counts UTF-16 characters rather than stored bytes, and its exception is
        /// not caught. Errors from Set are logged and dropped.
        /// </summary>
        private void PutString(String key, String value)
        {
            if (value.Length > MAX_VALUE_LENGTH)
                throw new NpgsqlException("value.length exceeds MAX_VALUE_LENGTH");
            
            try
            {
                Log.Registry.TraceInformation("PgSql.PutString: key: {0}, value: {1}", key, value);
                Set(key, new DbValue(value, DbValue.Type.SZ));
            }
            catch (Exception e)
            {
                Log.Registry.TraceError("PgSql.Put: Exception while setting string value for key {0}. Error: {1}", key, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
        }

        /**
         * Stores a boolean in PostgreSQL
         * 
         * @param value = a bool for storage
         **/
        public void Putbool(String key, bool value)
        {
            try
            {
                // true is stored as DWORD 1 and false as 0.
                Set(key, new DbValue(value ? 1 : 0, DbValue.Type.DWORD));
            }
            catch (Exception e)
            {
                Log.Registry.TraceError("PgSql.Putbool: Exception while setting bool value for key {0}. Error: {1}", key, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
        }

        /**
         * Stores a byte[] in PostgreSQL
         * 
         * @param value = a byte[] for storage
         **/
        public void PutByteArray(String key, byte[] value)
        {
            // This check runs before the try block, so an oversized array, or a null one, throws
            // to the caller.
            if (value.Length > MAX_VALUE_LENGTH * 3 / 4)
                throw new NpgsqlException("value.length exceeds MAX_VALUE_LENGTH*3/4");

            try
            {
                Log.Registry.TraceInformation("PgSql.PutByteArray: key: {0}", key);
                Set(key, new DbValue(value, DbValue.Type.Binary));
            }
            catch (Exception e)
            {
                Log.Registry.TraceError("PgSql.PutByteArray: Exception while setting byte array value for key {0}. Error: {1}", key, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
        }

        /**
         * Stores a double as a 32bit integer (DWORD), dropping the fraction.
         *
         * @param value = a double
         **/
        public void PutDouble(String key, double value)
        {
            Log.Registry.TraceInformation("PgSql.PutDouble: key: {0}, value: {1}", key, value);
            // The cast truncates toward zero, so -2.9 is stored as -2.
            PutInt(key, (int) value);
        }

        /**
         * Stores a float as a 32bit integer (DWORD), dropping the fraction.
         * 
         * @param value = a float
         **/
        public void PutFloat(String key, float value)
        {
            // Truncates the same way as PutDouble. Here the value is logged only by PutInt.
            PutInt(key, (int) value);
        }

        /**
         * Stores an Int in PostgreSQL
         * 
         * @param value = an Int
         **/
        public void PutInt(String key, int value)
        {
            Log.Registry.TraceInformation("PgSql.PutInt: key: {0}, value: {1}", key, value);
            // Failures in Set, including a key without a database row, are logged and not
            // rethrown.
            try
            {
              Set(key, new DbValue(value, DbValue.Type.DWORD));
            }
            catch (Exception e)
            {
                Log.Registry.TraceError("PgSql.PutInt: Exception while setting integer value for key {0}. Error: {1}", key, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
        }

        /**
         * Stores a Long as a 32bit integer (DWORD) in PostgreSQL
         * 
         * @param value = a long
         **/
        public void PutLong(String key, long value)
        {
            Log.Registry.TraceInformation("PgSql.PutLong: key: {0}, value: {1}", key, value);
            // In the default unchecked context the cast keeps the low 32 bits, so 4294967297 is
            // stored as 1.
            PutInt(key, (int) value);
        }

        /// <summary>
        /// Writes one value by updating first and inserting only if needed. The UPDATE writes only
        /// the column for the value's type, and when it changes no row, an INSERT adds a new row
        /// with the name as given. GetKeyID() runs before any connection opens and throws
        /// InvalidOperationException when the key has no row.
        /// </summary>
        private void Set(String key, DbValue dbv)
        {
            if (key.Length > MAX_KEY_LENGTH)
                throw new NpgsqlException("key.length exceeds MAX_KEY_LENGTH");

            int keyValueId = GetKeyID();
            using (NpgsqlConnection connection = new NpgsqlConnection(connString))
            {
                connection.Open();

                // Update value if it exists, to be sure
                using (NpgsqlCommand command = new NpgsqlCommand())
                {
                    command.Connection = connection;
                    switch (dbv.type)
                    {
                        case DbValue.Type.DWORD:
                            // The name is matched case-insensitively, so an existing row named
                            // "Foo" is updated by key "foo" and keeps its original spelling.
                            command.CommandText = String.Format("UPDATE \"Value\" SET \"ValueDWORD\" = @value WHERE LOWER(\"Name\") = LOWER(@name) AND \"KeyID\" = {0}", keyValueId);
                            command.Parameters.AddWithValue("@value", (int)dbv.value);
                            break;
                        case DbValue.Type.SZ:
                            command.CommandText = String.Format("UPDATE \"Value\" SET \"ValueSZ\" = @value WHERE LOWER(\"Name\") = LOWER(@name) AND \"KeyID\" = {0}", keyValueId);
                            command.Parameters.AddWithValue("@value", (String)dbv.value);
                            break;
                        case DbValue.Type.MultiSZ:
                            command.CommandText = String.Format("UPDATE \"Value\" SET \"ValueMultiSZ\" = @value WHERE LOWER(\"Name\") = LOWER(@name) AND \"KeyID\" = {0}", keyValueId);
                            command.Parameters.AddWithValue("@value", (byte[]) dbv.value);
                            break;
                        case DbValue.Type.Binary:
                            command.CommandText = String.Format("UPDATE \"Value\" SET \"ValueBinary\" = @value WHERE LOWER(\"Name\") = LOWER(@name) AND \"KeyID\" = {0}", keyValueId);
                            command.Parameters.AddWithValue("@value", (byte[]) dbv.value);
                            break;
                        // A value typed None is rejected before any SQL runs.
                        case DbValue.Type.None:
                            throw new NpgsqlException("Unknown Db value type");
                    }
                    command.Parameters.AddWithValue("@name", key);

                    // if the value update completed, return
                    if (command.ExecuteNonQuery() > 0)
                    {
                        return;
                    }
                }

                // Insert the key into the table if it doesnt exist already
                using (NpgsqlCommand command = new NpgsqlCommand())
                {
                    command.Connection = connection;
                    switch (dbv.type)
                    {
                        case DbValue.Type.DWORD:
                            // Reached only when no row with this name exists under the key; the ID
                            // column takes its DEFAULT.
                            command.CommandText = String.Format("INSERT INTO \"Value\" (\"ID\", \"Name\", \"ValueDWORD\", \"KeyID\") VALUES (DEFAULT, @name, @value, {0})", keyValueId);
                            command.Parameters.AddWithValue("@value", (int)dbv.value);
                            break;
                        case DbValue.Type.SZ:
                            command.CommandText = String.Format("INSERT INTO \"Value\" (\"ID\", \"Name\", \"ValueSZ\", \"KeyID\") VALUES (DEFAULT, @name, @value, {0})", keyValueId);
                            command.Parameters.AddWithValue("@value", (String) dbv.value);
                            break;
                        case DbValue.Type.MultiSZ:
                            command.CommandText = String.Format("INSERT INTO \"Value\" (\"ID\", \"Name\", \"ValueMultiSZ\", \"KeyID\") VALUES (DEFAULT, @name, @value, {0})", keyValueId);
                            command.Parameters.AddWithValue("@value", (byte[]) dbv.value);
                            break;
                        case DbValue.Type.Binary:
                            command.CommandText = String.Format("INSERT INTO \"Value\" (\"ID\", \"Name\", \"ValueBinary\", \"KeyID\") VALUES (DEFAULT, @name, @value, {0})", keyValueId);
                            command.Parameters.AddWithValue("@value", (byte[]) dbv.value);
                            break;
                        case DbValue.Type.None:
                            throw new NpgsqlException("Unknown Db value type");
                    }
                    command.Parameters.AddWithValue("@name", key);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes the values under this key whose name matches case-insensitively, and finding no
        /// match is not an error. Failures, including a key without a row, are only logged.
        /// </summary>
        public void Remove(String key)
        {
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(connString))
                {
                    connection.Open();
                    using (NpgsqlCommand command = new NpgsqlCommand())
                    {
                        String commandText = "DELETE FROM \"Value\" WHERE \"KeyID\" = {0} AND LOWER(\"Name\") = LOWER(@name)";
                        command.Connection = connection;
                        int keyValueId = GetKeyID();
                        command.CommandText = String.Format(commandText, keyValueId);
                        command.Parameters.AddWithValue("@name", key);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Registry.TraceError("PgSql.Remove: Exception while removing key {0}. Error: {1}", key, e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
            }
        }

        /**
         * Removes this node, all of its subnodes and all of their values from PostgreSQL
         * Subnodes are removed before their parents
         * On failure the error is logged and a PostgresException is thrown
         **/
        public void RemoveNode()
        {
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(connString))
                {
                    connection.Open();
                    NpgsqlCommand cmd = new NpgsqlCommand("SELECT \"ID\", \"Path\" FROM \"Key\" WHERE \"Path\" ILIKE @path", connection);
                    // Backslash, '_' and '%' are escaped, so the pattern matches this key's stored
                    // path literally, and the trailing '%' matches the key itself and all its
                    // descendants. Because the stored path ends with a separator, removing
                    // "HKLM\A\" leaves a sibling such as "HKLM\AB\" alone.
                    cmd.Parameters.AddWithValue("@path", AbsolutePathDB().Replace("\\", "\\\\").Replace("_", "\\_").Replace("%", "\\%") + "%");
                    List<PgSql> children = new List<PgSql>();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each object is built with its row ID already known, so no per-child
                            // GetKeyID lookup is needed. The stored backslash path normalizes back
                            // to slash form for the length sort.
                            children.Add(new PgSql(reader.GetInt32(0), reader.GetString(1)));
                        }
                    }
                    children.Sort();
                    // Ensure that Child nodes are removed first, sorted by length of path
                    // Remove all values for key as well as key itself
                    foreach (PgSql child in children)
                    {
                        NpgsqlCommand cmd1 = new NpgsqlCommand(string.Format("DELETE FROM \"Value\" WHERE \"KeyID\" = {0}", child.id), connection);
                        NpgsqlCommand cmd2 = new NpgsqlCommand(String.Format("DELETE FROM \"Key\" WHERE \"ID\" = {0}", child.id), connection);
                        // For each node in turn, its values are deleted first and then its key
                        // row.
                        cmd1.ExecuteNonQuery();
                        cmd2.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Registry.TraceError("PgSql.RemoveNode: Exception while removing node, Error: {0}", e.Message);
                Log.RegistryDebug.TraceInformation("Exception: {0}", e.GetType().FullName);
                // The original exception is logged, and callers receive a new PostgresException
                // with an internal-error code instead.
                throw new PostgresException("PgSql.RemoveNode failed", "ERROR", "ERROR", PostgresErrorCodes.InternalError);
            }
        }

        /// <summary>
        /// Looks up the ID of the Key row whose stored path matches case-insensitively, so
        /// "/HKLM/Software" matches "hklm\software\". If several rows match, the first one returned
        /// wins. InvalidOperationException signals a missing row, and NodeExists treats exactly
        /// that type as "does not exist".
        /// </summary>
        private Int32 GetKeyID(String path)
        {
          using (NpgsqlConnection connection = new NpgsqlConnection(connString))
          {
            connection.Open();
            using (NpgsqlCommand command = new NpgsqlCommand())
            {
              command.Connection = connection;
              command.CommandText = "SELECT \"ID\" FROM \"Key\" WHERE LOWER(\"Path\") = LOWER(@path)";
              command.Parameters.AddWithValue("@path", NormalizeDbPath(path));
              using (var reader = command.ExecuteReader())
              {
                if (reader.Read())
                {
                  return reader.GetInt32(0);
                }
                throw new InvalidOperationException("Path not found");
              }
            }
          }
        }

        /// <summary>
        /// Performs the lookup until one succeeds and then keeps the result. A failed lookup throws
        /// and leaves id at -1 for the next try, while a cached ID is returned even if its row is
        /// removed later.
        /// </summary>
        private Int32 GetKeyID()
        {
          if (id < 0)
          {
            id = GetKeyID(this.absolutePath);
          }
          return id;
        }

        /// <summary>
        /// A relative name is appended to this key's path without checking that this key exists.
        /// The result is true when a matching Key row is found. Only a missing row gives false;
        /// connection and query errors propagate.
        /// </summary>
        public Boolean NodeExists(String pathName)
        {
            String newPath = (isAbsolutePrefPath(pathName)) ? pathName : String.Format("{0}/{1}", this.absolutePath, pathName);
            try
            {
                int result = GetKeyID(newPath);
                return result >= 0;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Holds nothing to release, because every operation opens and disposes its own connection.
        /// </summary>
        public void Close()
        {
        }

    }
}

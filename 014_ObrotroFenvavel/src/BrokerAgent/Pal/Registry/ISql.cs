

namespace Obrotro.Fenvavel.BrokerAgent.Pal.Registry
{
	/// <summary>
	/// A node in a registry-like tree stored in a DB. Names use backslash separators, and Node
	/// accepts a path with or without a leading backslash.
	/// </summary>
	public interface ISql
	{
		//this is the cache path name, same as the window registry path
		string AbsolutePath();

		//this is the real path used in DB precede by the DB root eg \STORE_PREF_CACHE\user1\Store_Pref_Key
		string AbsolutePathDB();

		//get children full pathname based on current path eg
		//htttps://balblabla/user1 will return {"htttps://balblabla/user1\Store_Pref_Key",...}
		string[] ChildrenNames();

		//get all the key under current path not including decandate key eg
		//htttps://balblabla/user1 will return {"Store_Pref_Key"}
		string[] Keys();

		//clear the value of this node not including sub node
		void Clear();

		//write to DB
		void Flush();

		//get the value of key under this node including Node and sub-node eg
		//Get("Store_Pref_Key")):("value of htttps://balblabla/user1\Store_Pref_Key")
		//Get("Some_Setting/name1")):("value of htttps://balblabla/user1\user1\Some_Setting\name1")
		DbValue Get(string key, string def);

		//this node name
		string Name();

		//this create a node ISql eg
		//currently sql_node is htttps://balblabla/user1
		//pathName="\something1" will return a new node("value of htttps://balblabla/user1\something1")
		//pathName="something1" will return the same as "\something1"
		ISql Node(string pathName);

		//the following function create a key value pair(KVP)
		//if the key is already there will overide teh old value
		void Put(string key, string value);
		/// <summary>
		/// These typed variants follow the same overwrite rule as Put, so writing a key again with
		/// another type replaces the earlier value.
		/// </summary>
		void Putbool(string key, bool value);
		void PutByteArray(string key, byte[] value);
		void PutDouble(string key, double value);
		void PutFloat(string key, float value);
		void PutInt(string key, int value);
		void PutLong(string key, long value);

		//remove a key
		void Remove(string key);

		//remove this node and all sub-node this node use for reg DELETE operation
		void RemoveNode();

		//get whether this node exist
		bool NodeExists(string pathName);

		/// <summary>
		/// Ends use of this node. Changes reach the DB through Flush, per its comment above.
		/// </summary>
		void Close();
	}
}

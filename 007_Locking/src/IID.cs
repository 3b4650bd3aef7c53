namespace Locking
{
	/// <summary>
	/// A machine ID kept in the registry: its version and the GUID text (empty when none exists).
	/// </summary>
	internal struct IID
	{
		public IID(int version, string id)
		{
			Version = version;
			ID = id ?? "";
		}

		public int Version { get; }
		public string ID { get; }
		public bool OK => !string.IsNullOrEmpty(ID);
	}
}

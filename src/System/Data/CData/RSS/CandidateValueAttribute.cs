// CandidateValueAttribute: the values a connection property offers, given as one comma-separated list.
namespace System.Data.CData.RSS {
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class CandidateValueAttribute : Attribute {
		public CandidateValueAttribute(string values) { Values = values.Split(','); }
		public string[] Values { get; private set; }
	}

	/// <summary>Marks a connection property that the connection dialog always shows.</summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class MyBrowsableAttribute : Attribute { }
}

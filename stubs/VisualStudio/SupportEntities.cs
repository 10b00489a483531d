// Stand-in for Visual Studio's Microsoft.VisualStudio.Data.Services.SupportEntities types (DDEX): plain shapes only.
using System;

namespace Microsoft.VisualStudio.Data.Services.SupportEntities {
	public enum DataCommandType { Text = 1, StoredProcedure = 4 }

	public interface IVsDataParameter {
		string Name { get; }
		System.Data.ParameterDirection Direction { get; }
		object Value { get; }
	}

	public interface IVsDataReader : IDisposable {
		bool Read();
		bool NextResult();
		int ItemCount { get; }
		string GetName(int index);
		object GetItem(int index);
	}

	public interface IVsDataConnectionProperties {
		object this[string propertyName] { get; }
	}
}

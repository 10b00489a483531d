// Stand-in for Visual Studio's Microsoft.VisualStudio.Data.Framework.AdoDotNet types: the host runs a command on the provider's connection.
using System.Data;
using System.Data.Common;
using Microsoft.VisualStudio.Data.Services.SupportEntities;

namespace Microsoft.VisualStudio.Data.Framework.AdoDotNet {
	public class AdoDotNetConnectionSupport {
		public DbConnection Connection { get; private set; }

		public void Initialize(object providerObj) { Connection = (DbConnection)providerObj; }

		public IVsDataReader Execute(string command, DataCommandType commandType, IVsDataParameter[] parameters, int commandTimeout) {
			return ExecuteCore(command, commandType, parameters, commandTimeout);
		}

		protected virtual IVsDataReader ExecuteCore(string command, DataCommandType commandType, IVsDataParameter[] parameters, int commandTimeout) {
			DbCommand dbCommand = Connection.CreateCommand();
			dbCommand.CommandText = command;
			dbCommand.CommandType = commandType == DataCommandType.StoredProcedure ? CommandType.StoredProcedure : CommandType.Text;
			dbCommand.CommandTimeout = commandTimeout;
			foreach (IVsDataParameter parameter in parameters ?? new IVsDataParameter[0]) {
				DbParameter dbParameter = dbCommand.CreateParameter();
				dbParameter.ParameterName = parameter.Name;
				dbParameter.Direction = parameter.Direction;
				dbParameter.Value = parameter.Value;
				dbCommand.Parameters.Add(dbParameter);
			}
			return new AdoDotNetReader(dbCommand.ExecuteReader());
		}
	}

	public class AdoDotNetReader : IVsDataReader {
		private readonly DbDataReader reader;

		public AdoDotNetReader(DbDataReader reader) { this.reader = reader; }

		public bool Read() { return reader.Read(); }
		public bool NextResult() { return reader.NextResult(); }
		public int ItemCount { get { return reader.FieldCount; } }
		public string GetName(int index) { return reader.GetName(index); }
		public object GetItem(int index) { return reader.GetValue(index); }
		public void Dispose() { reader.Dispose(); }
	}

	/// <summary>A saved connection's properties, read through the provider's connection-string builder.</summary>
	public class AdoDotNetConnectionProperties : IVsDataConnectionProperties {
		private readonly DbConnectionStringBuilder builder;

		public AdoDotNetConnectionProperties(DbConnectionStringBuilder builder) { this.builder = builder; }

		public object this[string propertyName] {
			get {
				object value;
				return builder.TryGetValue(propertyName, out value) ? value : null;
			}
		}
	}
}

// FeedConnection: the provider's internal connection: the properties of the connection string, as the engine and its ops read them.
using System;
using System.Collections.Generic;
using System.Data.CData.RSS;
using System.IO;
using EvdeFen.Sql;

namespace rro230o {
	/// <summary>What an operation asks permission for: bhc to run, S to write files.</summary>
	enum OperationPermission { bhc, S }

	class FeedConnection : IDataConnection {
		private readonly RSSConnectionStringBuilder builder;

		public FeedConnection(RSSConnectionStringBuilder builder) { this.builder = builder; }

		public string GetCatalogName() { return "RSS"; }

		public string GetSchemaName() { return "RSS"; }

		/// <summary>
		/// A property of the connection string, documented or not, or else a name=value line of Other;
		/// null when none is set.
		/// </summary>
		public string GetConnectionProperty(string name) {
			object value;
			if (builder.TryGetValue(name, out value) && value != null) return Convert.ToString(value);
			foreach (string line in (builder.Other ?? "").Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)) {
				int equals = line.IndexOf('=');
				if (equals > 0 && EngineUtil.EqualsIgnoreCase(line.Substring(0, equals).Trim(), name)) return line.Substring(equals + 1).Trim();
			}
			return null;
		}

		/// <summary>
		/// Refuses an operation the connection does not permit: with ProviderPermissions set only the
		/// operations it lists run, and a ReadOnly connection writes no file.
		/// </summary>
		public void CheckPermission(OperationPermission permission, string opName) {
			string allowed = GetConnectionProperty("providerpermissions");
			if (permission == OperationPermission.bhc && !EngineUtil.IsEmpty(allowed) && Array.FindIndex(allowed.Split(','), name => EngineUtil.EqualsIgnoreCase(name.Trim(), opName)) < 0)
				throw new OperationException(opName, "The operation is not permitted by the connection's ProviderPermissions.");
			if (permission == OperationPermission.S && EngineUtil.ParseBool(GetConnectionProperty("readonly"), false))
				throw new OperationException(opName, "The connection is read-only: no file may be written.");
		}

		/// <summary>The Location folder of the schema files, with %APPDATA% resolved.</summary>
		public string GetLocation() {
			string location = builder.Location;
			if (EngineUtil.IsEmpty(location)) return location;
			return Environment.ExpandEnvironmentVariables(location.Replace("%APPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)))
				.Replace('\\', Path.DirectorySeparatorChar);
		}

		internal RSSConnectionStringBuilder Builder { get { return builder; } }

		/// <summary>The messages the ops left, such as a schema file written.</summary>
		internal readonly List<string> Messages = new List<string>();

		private List<string> tables;
		private readonly Dictionary<string, ColumnInfo[]> columns = new Dictionary<string, ColumnInfo[]>(StringComparer.OrdinalIgnoreCase);

		/// <summary>The failure of the statement's table listing: told again instead of fetching the feed once more; a new statement clears it.</summary>
		internal Exception Failed;

		/// <summary>The tables of the connection: those its schema files define, then the feed's, as ListTables names it. Read once.</summary>
		internal List<string> Tables() {
			if (tables == null) {
				if (Failed != null) throw Failed;
				try {
					List<string> found = RsdScript.Tables(this);
					foreach (AttributeItem row in FeedDataAccess.Run(this, "LISTTABLES", FeedDataAccess.FeedInput(this), null)) found.Add(row.Get("tablename"));
					tables = found;
				} catch (Exception e) {
					Failed = e;
					throw;
				}
			}
			return tables;
		}

		/// <summary>
		/// The columns of a table: those its schema file in Location defines, else those ListColumns
		/// finds in the feed. Read once.
		/// </summary>
		internal ColumnInfo[] Columns(string table) {
			ColumnInfo[] found;
			if (columns.TryGetValue(table, out found)) return found;
			found = FeedDataAccess.SchemaColumns(this, table);
			if (found == null) {
				List<ColumnInfo> list = new List<ColumnInfo>();
				foreach (AttributeItem row in FeedDataAccess.Run(this, "LISTCOLUMNS", FeedDataAccess.FeedInput(this), null)) {
					int size, precision;
					int.TryParse(row.Get("ColumnSize"), out size);
					int.TryParse(row.Get("NumericPrecision"), out precision);
					ColumnInfo column = new ColumnInfo(row.Get("ColumnName"), DataTypes.GetCode(row.Get("DataTypeName")), size, precision, 0, EngineUtil.ParseBool(row.Get("IsKey"), false));
					column.SetAttribute("other:xPath", row.Get("other:xPath"));
					column.SetAttribute("other:valueFormat", row.Get("other:valueFormat"));
					list.Add(column);
				}
				found = list.ToArray();
			}
			columns[table] = found;
			return found;
		}
	}
}

// Engine-facing interfaces (connection, data access, metadata) and ColumnInfo, a column definition.
using System;
using System.Collections.Generic;

namespace EvdeFen.Sql {
	public interface IDataConnection {
		string GetCatalogName();
		string GetSchemaName();
		string GetConnectionProperty(string name);
	}

	// One layer of the data-access chain: runs a statement with its parameter values and returns its column definitions and rows.
	public interface IDataAccess {
		IEnumerable<object[]> Execute(SqlStatement statement, IDictionary<string, object> parameters, out ColumnInfo[] columns);
	}

	public interface IDataMetadata {
		// The columns of a table, or null when the table is unknown.
		ColumnInfo[] GetColumns(string catalog, string schema, string table);
	}

	public class ColumnInfo {
		private readonly string name;
		private readonly int dataType, size, precision, scale;
		private readonly bool key;
		private readonly Dictionary<string, string> attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		// dataType is an engine type code (16 string, 11 int, 6 datetime, ...).
		public ColumnInfo(string name, int dataType, int size, int precision, int scale, bool key) {
			this.name = name;
			this.dataType = dataType;
			this.size = size;
			this.precision = precision;
			this.scale = scale;
			this.key = key;
		}

		public string GetColumnName() { return name; }
		public int GetDataType() { return dataType; }
		public int GetColumnSize() { return size; }
		public int GetPrecision() { return precision; }
		public int GetScale() { return scale; }
		public bool IsKey() { return key; }
		// Extra attributes such as other:xPath; names ignore case.
		public IDictionary<string, string> GetAttributes() { return attributes; }

		public string GetAttribute(string attributeName) {
			string value;
			return attributes.TryGetValue(attributeName, out value) ? value : null;
		}

		public void SetAttribute(string attributeName, string value) { attributes[attributeName] = value; }
	}
}

// SystemTablesDataAccess: the data-access layer that serves the system tables (sys_tables, sys_tablecolumns, sys_sqlinfo) and hands the rest down.
using System;
using System.Collections.Generic;
using EvdeFen.Sql;

namespace rro230o {
	class SystemTablesDataAccess : FeedDataAccess {
		public SystemTablesDataAccess(IDataConnection connection, IDataAccess inner) : base(connection, inner) { }

		/// <summary>
		/// Builds column descriptions from comma-separated "name[:type]" entries. A typed entry
		/// gets the code DataTypes gives for its type name and size 0. An untyped entry gets type
		/// code 16 and size 2000.
		/// </summary>
		private static ColumnInfo[] Columns(string names) {
			return Array.ConvertAll(names.Split(','), name => {
				string[] parts = name.Split(':');
				return new ColumnInfo(parts[0], parts.Length > 1 ? DataTypes.GetCode(parts[1]) : 16, parts.Length > 1 ? 0 : 2000, 0, 0, false);
			});
		}

		/// <summary>
		/// Answers a SELECT whose FROM is a source table named sys_tables, sys_tablecolumns or
		/// sys_sqlinfo, matched ignoring case, from the connection's own catalog data. Any other
		/// statement goes to the inner access, which also supplies its columns.
		/// </summary>
		public override IEnumerable<object[]> Execute(SqlStatement statement, IDictionary<string, object> parameters, out ColumnInfo[] columns) {
			SqlTable table = statement.GetTable();
			string name = statement is SqlSelectStatement && table != null && table.IsSourceTable() ? table.GetName() : null;
			List<object[]> rows = new List<object[]>();
			string catalog = connection.GetCatalogName(), schema = connection.GetSchemaName();
			if (EngineUtil.EqualsIgnoreCase(name, "sys_tables")) {
				columns = Columns("CatalogName,SchemaName,TableName,TableType,Description");
				foreach (string each in connection.Tables()) rows.Add(new object[] { catalog, schema, each, "TABLE", "" });
			} else if (EngineUtil.EqualsIgnoreCase(name, "sys_tablecolumns")) {
				columns = Columns("CatalogName,SchemaName,TableName,ColumnName,DataTypeName,DataType:int,Length:int,NumericPrecision:int,NumericScale:int,IsKey:bool,Ordinal:int,Description");
				foreach (string each in connection.Tables()) {
					ColumnInfo[] found = connection.Columns(each);
					// Ordinal is the 1-based position of the column in the connection's list.
					// Description is the column's other:xPath attribute, or empty.
					for (int index = 0; index < found.Length; index++) {
						ColumnInfo column = found[index];
						rows.Add(new object[] { catalog, schema, each, column.GetColumnName(), DataTypes.Name(column.GetDataType()), column.GetDataType(),
							column.GetColumnSize(), column.GetPrecision(), column.GetScale(), column.IsKey(), index + 1, EngineUtil.ValueOrDefault(column.GetAttribute("other:xPath"), "") });
					}
				}
			} else if (EngineUtil.EqualsIgnoreCase(name, "sys_sqlinfo")) {
				columns = Columns("NAME,VALUE");
				// Tells callers that identifiers are quoted with square brackets.
				rows.Add(new object[] { "IDENTIFIER_QUOTE_OPEN_CHAR", "[" });
				rows.Add(new object[] { "IDENTIFIER_QUOTE_CLOSE_CHAR", "]" });
			} else {
				return inner.Execute(statement, parameters, out columns);
			}
			// All rows are built into the list before returning, so every table's columns are read
			// even if the caller stops early.
			return rows;
		}
	}
}

// EngineMetadata: the engine's table metadata (a table's columns, the size attributes of a schema line, a request's
// connection settings); ColumnList: a column list as the ops read it; DataTypes: data type names, codes and default sizes.
using System;
using EvdeFen.Sql;

namespace rro230o {
	static class EngineMetadata {
		/// <summary>
		/// Whether a table listing applies to this connection: a catalog or schema the input restricts to
		/// must be the connection's.
		/// </summary>
		public static bool AppliesToConnection(OperationContext context) {
			FeedConnection connection = (FeedConnection)context.GetVariable("connection");
			string catalog = context.GetInput("catalog"), schema = context.GetInput("schema");
			return (EngineUtil.IsEmpty(catalog) || EngineUtil.EqualsIgnoreCase(catalog, connection.GetCatalogName())) && (EngineUtil.IsEmpty(schema) || EngineUtil.EqualsIgnoreCase(schema, connection.GetSchemaName()));
		}

		/// <summary>The columns of a table, as the connection knows them.</summary>
		public static ColumnInfo[] GetColumns(FeedConnection connection, string catalog, string schema, string table) { return connection.Columns(table); }

		/// <summary>The size attributes of a schema file's attr line for a type.</summary>
		public static string GetSizeAttributes(int type, int size, int precision, int scale) {
			if (type == 16 || type == 1) return "columnsize=\"" + size + "\"";
			if (type == 7) return "precision=\"" + precision + "\" scale=\"" + scale + "\"";
			return "";
		}

		private static readonly string[] authSettings = { "AuthScheme", "User", "Password", "AuthToken", "Timeout", "UserAgent" };

		/// <summary>Puts the connection's authentication and timeout settings on a request.</summary>
		public static void CopyAuthSettings(AttributeItem request, IDataConnection connection) { TransferSettings.Copy(authSettings, request, connection); }
	}

	class ColumnList {
		private readonly ColumnInfo[] columns;
		public ColumnList(ColumnInfo[] columns) { this.columns = columns ?? new ColumnInfo[0]; }
		public int Count() { return columns.Length; }
		public string GetName(int index) { return columns[index].GetColumnName(); }
		public string GetAttribute(int index, string attribute) { return columns[index].GetAttribute(attribute); }
	}

	static class DataTypes {
		private static readonly string[] names = { "", "binary", "bool", "tinyint", "smallint", "date", "datetime", "decimal", "double", "float", "uuid", "int", "long", "time", "timestamp", "", "string" };

		/// <summary>The type code of a type name; unknown names are strings.</summary>
		public static int GetCode(string typeName) {
			switch ((typeName ?? "").ToLowerInvariant()) {
			case "boolean": case "bit": return 2;
			case "integer": return 11;
			case "bigint": return 12;
			case "guid": return 10;
			case "real": return 9;
			case "varchar": case "text": return 16;
			}
			int code = Array.IndexOf(names, (typeName ?? "").ToLowerInvariant());
			return code > 0 ? code : 16;
		}

		/// <summary>The name of a type code.</summary>
		public static string Name(int type) { return type > 0 && type < names.Length && names[type] != "" ? names[type] : "string"; }

		/// <summary>
		/// The size, precision and scale of a column of a type, given or by default: strings 2000 (255
		/// for a key, which must be indexable), numbers their digits.
		/// </summary>
		public static int[] GetSizes(FeedConnection connection, int type, string size, string precision, string scale, bool isKey) {
			int[] defaults;
			switch (type) {
			case 16: case 1: defaults = new[] { isKey ? 255 : 2000, 0, 0 }; break;
			case 11: defaults = new[] { 4, 10, 0 }; break;
			case 12: defaults = new[] { 8, 19, 0 }; break;
			case 8: defaults = new[] { 8, 15, 0 }; break;
			case 9: defaults = new[] { 4, 7, 0 }; break;
			case 7: defaults = new[] { 16, 38, 10 }; break;
			case 6: case 14: defaults = new[] { 8, 23, 3 }; break;
			default: defaults = new[] { 0, 0, 0 }; break;
			}
			int value;
			if (int.TryParse(size, out value)) defaults[0] = value;
			if (int.TryParse(precision, out value)) defaults[1] = value;
			if (int.TryParse(scale, out value)) defaults[2] = value;
			return defaults;
		}
	}
}

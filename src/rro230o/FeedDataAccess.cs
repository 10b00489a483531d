// FeedDataAccess: the base of the data-access chain: runs the operations behind a table or a procedure and returns their rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EvdeFen.Sql;

namespace rro230o {
	class FeedDataAccess : IDataAccess {
		protected readonly FeedConnection connection;
		protected readonly IDataAccess inner;

		public FeedDataAccess(IDataConnection connection, IDataAccess inner) {
			this.connection = (FeedConnection)connection;
			this.inner = inner;
		}

		/// <summary>
		/// A SELECT reads every column of its one table (the statement's LIMIT goes down to the op); an
		/// EXEC runs the operation of that name with its arguments as input.
		/// </summary>
		public virtual IEnumerable<object[]> Execute(SqlStatement statement, IDictionary<string, object> parameters, out ColumnInfo[] columns) {
			SqlExecStatement exec = statement as SqlExecStatement;
			if (exec != null) return Exec(exec, parameters, out columns);
			SqlTable table = statement.GetTable();
			if (!(statement is SqlSelectStatement) || table == null || !table.IsSourceTable())
				throw new OperationException("Query", "The feed tables are read-only: only SELECT and EXEC are supported.");
			string name = FindTable(connection, table.GetName());
			columns = connection.Columns(name);
			string file = RsdScript.File(connection, name);
			List<object[]> rows = new List<object[]>();
			foreach (AttributeItem row in file != null ? RsdScript.Run(connection, file, new QueryInfo(statement))
				: Run(connection, "MELMETRO.RSSADOOPS.GETFEED", FeedInput(connection), new QueryInfo(statement)))
				rows.Add(ToValues(row, columns));
			return rows;
		}

		private IEnumerable<object[]> Exec(SqlExecStatement exec, IDictionary<string, object> parameters, out ColumnInfo[] columns) {
			AttributeItem input = FeedInput(connection);
			foreach (SqlExecParameter parameter in exec.GetParameters()) {
				object value = QueryDataAccess.Constant(parameter.GetValue(), parameters);
				input.Set(parameter.GetName(), value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
			}
			AttributeItem last;
			List<AttributeItem> output = Run(connection, exec.GetProcedureName(), input, new QueryInfo(exec), out last);
			// An op that emits no rows, such as CreateSchema, answers with the output row it leaves.
			if (output.Count == 0 && last.Names.Count > 0) output.Add(last);
			List<string> names = new List<string>();
			foreach (AttributeItem row in output)
				foreach (string name in row.Names)
					if (!names.Exists(known => EngineUtil.EqualsIgnoreCase(known, name))) names.Add(name);
			columns = names.ConvertAll(name => new ColumnInfo(name, 16, 2000, 0, 0, false)).ToArray();
			List<object[]> rows = new List<object[]>();
			foreach (AttributeItem row in output) rows.Add(ToValues(row, columns));
			return rows;
		}

		/// <summary>The registry key of an op name: "rssadoGetFeed" and "GetFeed" both name MELMETRO.RSSADOOPS.GETFEED.</summary>
		internal static string OpKey(string name) {
			if (name.StartsWith("MELMETRO.RSSADOOPS.", StringComparison.OrdinalIgnoreCase)) return name.ToUpperInvariant();
			if (name.StartsWith("rssado", StringComparison.OrdinalIgnoreCase)) name = name.Substring(6);
			return "MELMETRO.RSSADOOPS." + name.ToUpperInvariant();
		}

		/// <summary>The class of an op: a DOM op by its name, else a feed op by its registry key.</summary>
		internal static Type OpType(string name) {
			string key = OpKey(name);
			Type type = FeedEngine.DomOperations.ContainsKey(name.ToUpperInvariant()) ? FeedEngine.DomOperations.Get(name.ToUpperInvariant()) : FeedEngine.Operations.ContainsKey(key) ? FeedEngine.Operations.Get(key) : null;
			if (type == null) throw new OperationException(name, "Unknown operation or procedure.");
			return type;
		}

		/// <summary>Runs an op with an input and returns the rows it emits.</summary>
		internal static List<AttributeItem> Run(FeedConnection connection, string opName, AttributeItem input, QueryInfo query) {
			AttributeItem last;
			return Run(connection, opName, input, query, out last);
		}

		/// <summary>Runs an op and returns the rows it emits, and its output row as the op left it.</summary>
		internal static List<AttributeItem> Run(FeedConnection connection, string opName, AttributeItem input, QueryInfo query, out AttributeItem last) {
			Type type = OpType(opName);
			Rows rows = new Rows();
			OperationContext context = new OperationContext(input, rows);
			context.SetVariable("connection", connection);
			context.SetVariable("query", query);
			((IOperation)Activator.CreateInstance(type)).Run(context);
			connection.Messages.AddRange(context.Messages);
			last = context.GetOutput();
			return rows.List;
		}

		private sealed class Rows : IRowReceiver {
			internal readonly List<AttributeItem> List = new List<AttributeItem>();
			public void OnRow(AttributeItem row) { List.Add(row); }
		}

		/// <summary>The input of the feed's ops: its uri and format.</summary>
		internal static AttributeItem FeedInput(FeedConnection connection) {
			AttributeItem input = new AttributeItem();
			string uri = connection.GetConnectionProperty("URI");
			// A relative file path is the working folder's, also when a schema file written from it is read elsewhere.
			if (!EngineUtil.IsEmpty(uri) && FeedSources.GetKind(uri, connection) == FeedSourceKind.FILE && !Path.IsPathRooted(EngineUtil.FileUriToPath(uri))) uri = Path.GetFullPath(EngineUtil.FileUriToPath(uri));
			input.Set("uri", uri);
			input.Set("format", connection.GetConnectionProperty("Format"));
			return input;
		}

		/// <summary>The columns a schema file in Location defines for a table, or null when there is none.</summary>
		internal static ColumnInfo[] SchemaColumns(FeedConnection connection, string table) {
			string file = RsdScript.File(connection, table);
			return file == null ? null : RsdScript.Columns(file);
		}

		/// <summary>The table's name as the connection lists it, or an error when it lists no such table.</summary>
		internal static string FindTable(FeedConnection connection, string name) {
			foreach (string table in connection.Tables())
				if (EngineUtil.EqualsIgnoreCase(table, name)) return table;
			throw new OperationException("Query", "Could not find the table '" + name + "'.");
		}

		private static object[] ToValues(AttributeItem row, ColumnInfo[] columns) {
			object[] values = new object[columns.Length];
			for (int index = 0; index < columns.Length; index++)
				values[index] = Typed(row.Count(columns[index].GetColumnName()) > 1 ? string.Join(",", Enumerable.Range(0, row.Count(columns[index].GetColumnName())).Select(n => row.Get(columns[index].GetColumnName(), n)))
					: row.Get(columns[index].GetColumnName()), columns[index].GetDataType());
			return values;
		}

		/// <summary>A feed's text as a value of a column's type; null when it is missing or does not convert.</summary>
		internal static object Typed(string text, int type) {
			if (text == null) return null;
			CultureInfo invariant = CultureInfo.InvariantCulture;
			switch (type) {
			case 2: return EngineUtil.ParseBool(text, false);
			case 3: case 4: case 11: { int value; return int.TryParse(text.Trim(), NumberStyles.Integer, invariant, out value) ? (object)value : null; }
			case 12: { long value; return long.TryParse(text.Trim(), NumberStyles.Integer, invariant, out value) ? (object)value : null; }
			case 7: { decimal value; return decimal.TryParse(text.Trim(), NumberStyles.Float, invariant, out value) ? (object)value : null; }
			case 8: case 9: { double value; return double.TryParse(text.Trim(), NumberStyles.Float, invariant, out value) ? (object)value : null; }
			case 5: case 6: case 14: { DateTime value; return Date(text, out value) ? (object)value : null; }
			default: return text;
			}
		}

		/// <summary>
		/// A feed date: RFC-822 as RSS writes it (the FeedEngine.DateFormats pattern, with zones such as +0000, GMT or
		/// EST) or ISO 8601 as ATOM writes it, read as DateTimeValue reads dates; the result is in UTC when the text
		/// names a zone.
		/// </summary>
		internal static bool Date(string text, out DateTime value) {
			TimeSpan? offset;
			if (!DateTimeValue.TryParse(text, out value, out offset)) return false;
			if (offset.HasValue) value = new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), offset.Value).UtcDateTime;
			value = DateTime.SpecifyKind(value, DateTimeKind.Utc);
			return true;
		}
	}
}

// TbV: the base of the data-access chain: runs the operations behind a table or a procedure and returns their rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EvdeFen.Sql;

namespace rro230o {
	class TbV : IDataAccess {
		protected readonly XR connection;
		protected readonly IDataAccess inner;

		public TbV(IDataConnection connection, IDataAccess inner) {
			this.connection = (XR)connection;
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
				throw new Vf("Query", "The feed tables are read-only: only SELECT and EXEC are supported.");
			string name = FindTable(connection, table.GetName());
			columns = connection.Columns(name);
			string file = RsdScript.File(connection, name);
			List<object[]> rows = new List<object[]>();
			foreach (pWg row in file != null ? RsdScript.Run(connection, file, new QueryInfo(statement))
				: Run(connection, "MELMETRO.RSSADOOPS.GETFEED", FeedInput(connection), new QueryInfo(statement)))
				rows.Add(ToValues(row, columns));
			return rows;
		}

		private IEnumerable<object[]> Exec(SqlExecStatement exec, IDictionary<string, object> parameters, out ColumnInfo[] columns) {
			pWg input = FeedInput(connection);
			foreach (SqlExecParameter parameter in exec.GetParameters()) {
				object value = pVa.Constant(parameter.GetValue(), parameters);
				input.cD(parameter.GetName(), value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
			}
			pWg last;
			List<pWg> output = Run(connection, exec.GetProcedureName(), input, new QueryInfo(exec), out last);
			// An op that emits no rows, such as CreateSchema, answers with the output row it leaves.
			if (output.Count == 0 && last.Names.Count > 0) output.Add(last);
			List<string> names = new List<string>();
			foreach (pWg row in output)
				foreach (string name in row.Names)
					if (!names.Exists(known => YW.sy(known, name))) names.Add(name);
			columns = names.ConvertAll(name => new ColumnInfo(name, 16, 2000, 0, 0, false)).ToArray();
			List<object[]> rows = new List<object[]>();
			foreach (pWg row in output) rows.Add(ToValues(row, columns));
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
			Type type = KiD.dfs.ContainsKey(name.ToUpperInvariant()) ? KiD.dfs.q(name.ToUpperInvariant()) : KiD.C.ContainsKey(key) ? KiD.C.q(key) : null;
			if (type == null) throw new Vf(name, "Unknown operation or procedure.");
			return type;
		}

		/// <summary>Runs an op with an input and returns the rows it emits.</summary>
		internal static List<pWg> Run(XR connection, string opName, pWg input, QueryInfo query) {
			pWg last;
			return Run(connection, opName, input, query, out last);
		}

		/// <summary>Runs an op and returns the rows it emits, and its output row as the op left it.</summary>
		internal static List<pWg> Run(XR connection, string opName, pWg input, QueryInfo query, out pWg last) {
			Type type = OpType(opName);
			Rows rows = new Rows();
			pCS context = new pCS(input, rows);
			context.cS("connection", connection);
			context.cS("query", query);
			((jV)Activator.CreateInstance(type)).xh(context);
			connection.Messages.AddRange(context.Messages);
			last = context.Uz();
			return rows.List;
		}

		private sealed class Rows : SY {
			internal readonly List<pWg> List = new List<pWg>();
			public void bl(pWg row) { List.Add(row); }
		}

		/// <summary>The input of the feed's ops: its uri and format.</summary>
		internal static pWg FeedInput(XR connection) {
			pWg input = new pWg();
			string uri = connection.GetConnectionProperty("URI");
			// A relative file path is the working folder's, also when a schema file written from it is read elsewhere.
			if (!YW.Lv(uri) && KDg.I(uri, connection) == KDp.FILE && !Path.IsPathRooted(YW.W(uri))) uri = Path.GetFullPath(YW.W(uri));
			input.cD("uri", uri);
			input.cD("format", connection.GetConnectionProperty("Format"));
			return input;
		}

		/// <summary>The columns a schema file in Location defines for a table, or null when there is none.</summary>
		internal static ColumnInfo[] SchemaColumns(XR connection, string table) {
			string file = RsdScript.File(connection, table);
			return file == null ? null : RsdScript.Columns(file);
		}

		/// <summary>The table's name as the connection lists it, or an error when it lists no such table.</summary>
		internal static string FindTable(XR connection, string name) {
			foreach (string table in connection.Tables())
				if (YW.sy(table, name)) return table;
			throw new Vf("Query", "Could not find the table '" + name + "'.");
		}

		private static object[] ToValues(pWg row, ColumnInfo[] columns) {
			object[] values = new object[columns.Length];
			for (int index = 0; index < columns.Length; index++)
				values[index] = Typed(row.Count(columns[index].GetColumnName()) > 1 ? string.Join(",", Enumerable.Range(0, row.Count(columns[index].GetColumnName())).Select(n => row.Get(columns[index].GetColumnName(), n)))
					: row.Ua(columns[index].GetColumnName()), columns[index].GetDataType());
			return values;
		}

		/// <summary>A feed's text as a value of a column's type; null when it is missing or does not convert.</summary>
		internal static object Typed(string text, int type) {
			if (text == null) return null;
			CultureInfo invariant = CultureInfo.InvariantCulture;
			switch (type) {
			case 2: return YW.sh(text, false);
			case 3: case 4: case 11: { int value; return int.TryParse(text.Trim(), NumberStyles.Integer, invariant, out value) ? (object)value : null; }
			case 12: { long value; return long.TryParse(text.Trim(), NumberStyles.Integer, invariant, out value) ? (object)value : null; }
			case 7: { decimal value; return decimal.TryParse(text.Trim(), NumberStyles.Float, invariant, out value) ? (object)value : null; }
			case 8: case 9: { double value; return double.TryParse(text.Trim(), NumberStyles.Float, invariant, out value) ? (object)value : null; }
			case 5: case 6: case 14: { DateTime value; return Date(text, out value) ? (object)value : null; }
			default: return text;
			}
		}

		/// <summary>
		/// A feed date: RFC-822 as RSS writes it (the KiD.s pattern, with zones such as +0000, GMT or
		/// EST) or ISO 8601 as ATOM writes it, read as VW reads dates; the result is in UTC when the text
		/// names a zone.
		/// </summary>
		internal static bool Date(string text, out DateTime value) {
			TimeSpan? offset;
			if (!VW.P(text, out value, out offset)) return false;
			if (offset.HasValue) value = new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), offset.Value).UtcDateTime;
			value = DateTime.SpecifyKind(value, DateTimeKind.Utc);
			return true;
		}
	}
}

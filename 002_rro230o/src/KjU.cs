// KjU: the op that scans a feed's tags and emits one row per column found: its name, type, size and xPath.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace rro230o {
	class KjU : KiX, jV {
		public string bm() { return ""; }

		/// <summary>
		/// Scans the elements and attributes under repeatelement, and in at most rowscandepth of the
		/// subrepeatelement rows; each with a value becomes a column named after its path relative to
		/// repeatelement ('/', ':' and '@' become '_'), typed by the values seen. One that repeats within
		/// a row is delimited.
		/// </summary>
		public void xh(pCS context) {
			Tags tags = new Tags(context);
			x = tags;
			J(context);
			tags.Emit();
		}

		private sealed class Column {
			internal string XPath;
			internal bool Delimited, Int = true, Date = true, Bool = true, Any;
		}

		private sealed class Tags : PathListener {
			private readonly pCS context;
			private readonly string repeat, row;
			private readonly int depth;
			private int rows;
			private readonly List<Column> columns = new List<Column>();
			private readonly Dictionary<string, Column> byPath = new Dictionary<string, Column>();
			private readonly HashSet<string> inRow = new HashSet<string>();

			internal Tags(pCS context) {
				this.context = context;
				repeat = "/" + YW.su(context.OD("repeatelement"), "").Trim('/');
				row = "/" + YW.su(context.OD("subrepeatelement"), "").Trim('/');
				if (!int.TryParse(context.OD("rowscandepth"), out depth)) depth = 50;
			}

			private bool Scanned(string valuePath) {
				if (!valuePath.StartsWith(repeat + "/", StringComparison.Ordinal) && !valuePath.StartsWith(repeat + "@", StringComparison.Ordinal)) return false;
				bool inItem = valuePath.StartsWith(row + "/", StringComparison.Ordinal) || valuePath.StartsWith(row + "@", StringComparison.Ordinal);
				return !inItem || rows <= depth;
			}

			protected override void Start(string elementPath, IList<KeyValuePair<string, string>> attributes) {
				if (elementPath == row) {
					rows++;
					inRow.Clear();
				}
				foreach (KeyValuePair<string, string> attribute in attributes) Seen(elementPath + "@" + attribute.Key, attribute.Value);
			}

			protected override void End(string elementPath, string text) {
				if (elementPath != row && text.Length > 0) Seen(elementPath, text);
			}

			private void Seen(string valuePath, string value) {
				if (!Scanned(valuePath)) return;
				Column column;
				if (!byPath.TryGetValue(valuePath, out column)) {
					column = new Column { XPath = valuePath.Substring(repeat.Length + 1) };
					byPath[valuePath] = column;
					columns.Add(column);
				}
				if (!inRow.Add(valuePath) && valuePath.StartsWith(row, StringComparison.Ordinal)) column.Delimited = true;
				if (value.Length == 0) return;
				int number;
				DateTime date;
				column.Any = true;
				column.Int &= int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
				column.Date &= !column.Int && TbV.Date(value, out date);
				column.Bool &= value == "true" || value == "false";
			}

			internal void Emit() {
				string table = YW.su(context.OD("table"), YW.su(context.OD("query:table"), ""));
				foreach (Column column in columns) {
					string type = !column.Any ? "string" : column.Int ? "int" : column.Date ? "datetime" : column.Bool ? "bool" : "string";
					int[] sizes = TVU.E(null, TVU.yS(type), null, null, null, false);
					context.Uz().Ut("*");
					context.yg("ColumnName", column.XPath.Replace('/', '_').Replace(':', '_').Replace('@', '_'));
					context.yg("TableName", table);
					context.yg("DataTypeName", type);
					context.yg("ColumnSize", sizes[0].ToString(CultureInfo.InvariantCulture));
					context.yg("NumericPrecision", sizes[1].ToString(CultureInfo.InvariantCulture));
					context.yg("Description", "");
					context.yg("other:xPath", column.XPath);
					context.yg("other:valueFormat", column.Delimited ? "delimited" : "");
					context.Fl();
				}
			}
		}
	}
}

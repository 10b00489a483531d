// ScanTagsOperation: the op that scans a feed's tags and emits one row per column found: its name, type, size and xPath.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace rro230o {
	/// <summary>
	/// Attaches a Tags listener to the content loader so it sees every element while the feed is
	/// read. Once the whole feed is loaded, it writes one output row for each column that was
	/// found.
	/// </summary>
	class ScanTagsOperation : ContentLoader, IOperation {
		public string bm() { return ""; }

		/// <summary>
		/// Scans the elements and attributes under repeatelement, and in at most rowscandepth of the
		/// subrepeatelement rows; each with a value becomes a column named after its path relative to
		/// repeatelement ('/', ':' and '@' become '_'), typed by the values seen. One that repeats within
		/// a row is delimited.
		/// </summary>
		public void Run(OperationContext context) {
			Tags tags = new Tags(context);
			// The listener has to be set before LoadContent, or no element events reach Tags. Emit
			// runs last, so each column's type reflects every value seen in the feed.
			Listener = tags;
			LoadContent(context);
			tags.Emit();
		}

		/// <summary>
		/// The Int, Date and Bool flags start true, and any value that does not fit turns one off.
		/// Any stays false until a non-empty value is seen.
		/// </summary>
		private sealed class Column {
			internal string XPath;
			internal bool Delimited, Int = true, Date = true, Bool = true, Any;
		}

		private sealed class Tags : PathListener {
			private readonly OperationContext context;
			private readonly string repeat, row;
			private readonly int depth;
			/// <summary>
			/// rows counts the row elements started so far. Scanned compares it with depth.
			/// </summary>
			private int rows;
			private readonly List<Column> columns = new List<Column>();
			private readonly Dictionary<string, Column> byPath = new Dictionary<string, Column>();
			/// <summary>
			/// Holds the value paths already seen in the current row, so that a second occurrence
			/// marks the column as delimited.
			/// </summary>
			private readonly HashSet<string> inRow = new HashSet<string>();

			internal Tags(OperationContext context) {
				this.context = context;
				// Each input is trimmed of slashes and given exactly one leading slash. For
				// example, "feed/item/" becomes "/feed/item", and a missing input becomes "/".
				repeat = "/" + EngineUtil.ValueOrDefault(context.GetInput("repeatelement"), "").Trim('/');
				row = "/" + EngineUtil.ValueOrDefault(context.GetInput("subrepeatelement"), "").Trim('/');
				// Falls back to 50 when rowscandepth is missing or is not an integer.
				if (!int.TryParse(context.GetInput("rowscandepth"), out depth)) depth = 50;
			}

			private bool Scanned(string valuePath) {
				// A path counts only if it is an element or attribute below repeat, not repeat
				// itself. Paths inside a row count only while rows is at most depth: with depth
				// 50, values from the 51st row on are ignored.
				if (!valuePath.StartsWith(repeat + "/", StringComparison.Ordinal) && !valuePath.StartsWith(repeat + "@", StringComparison.Ordinal)) return false;
				bool inItem = valuePath.StartsWith(row + "/", StringComparison.Ordinal) || valuePath.StartsWith(row + "@", StringComparison.Ordinal);
				return !inItem || rows <= depth;
			}

			protected override void Start(string elementPath, IList<KeyValuePair<string, string>> attributes) {
				// Starting a new row bumps the row count and clears inRow, so repeated values are
				// detected one row at a time.
				if (elementPath == row) {
					rows++;
					inRow.Clear();
				}
				// An attribute is recorded under the element's path plus "@" and its name, even
				// when its value is empty.
				foreach (KeyValuePair<string, string> attribute in attributes) Seen(elementPath + "@" + attribute.Key, attribute.Value);
			}

			protected override void End(string elementPath, string text) {
				// The row element's own text is skipped, and so are elements with empty text.
				if (elementPath != row && text.Length > 0) Seen(elementPath, text);
			}

			private void Seen(string valuePath, string value) {
				if (!Scanned(valuePath)) return;
				Column column;
				if (!byPath.TryGetValue(valuePath, out column)) {
					// The column's XPath is relative to repeat. With repeat "/feed", the path
					// "/feed/item@id" gives "item@id".
					column = new Column { XPath = valuePath.Substring(repeat.Length + 1) };
					byPath[valuePath] = column;
					columns.Add(column);
				}
				if (!inRow.Add(valuePath) && valuePath.StartsWith(row, StringComparison.Ordinal)) column.Delimited = true;
				// An empty value still creates the column but leaves its type unchanged.
				if (value.Length == 0) return;
				int number;
				DateTime date;
				column.Any = true;
				column.Int &= int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
				// Date stays true only while Int is false, so a column whose values are all
				// integers is never typed as datetime.
				column.Date &= !column.Int && FeedDataAccess.Date(value, out date);
				// Only the exact lowercase texts "true" and "false" keep the column boolean.
				column.Bool &= value == "true" || value == "false";
			}

			internal void Emit() {
				// The table name comes from "table", then "query:table", and otherwise is empty.
				string table = EngineUtil.ValueOrDefault(context.GetInput("table"), EngineUtil.ValueOrDefault(context.GetInput("query:table"), ""));
				foreach (Column column in columns) {
					// Types are tried in this order: int, datetime, bool. A column with no
					// non-empty value, or with values of mixed kinds, becomes string.
					string type = !column.Any ? "string" : column.Int ? "int" : column.Date ? "datetime" : column.Bool ? "bool" : "string";
					int[] sizes = DataTypes.GetSizes(null, DataTypes.GetCode(type), null, null, null, false);
					context.GetOutput().Remove("*");
					// Slashes, colons and '@' are all turned into '_', so "item@id" becomes
					// "item_id".
					context.SetOutput("ColumnName", column.XPath.Replace('/', '_').Replace(':', '_').Replace('@', '_'));
					context.SetOutput("TableName", table);
					context.SetOutput("DataTypeName", type);
					context.SetOutput("ColumnSize", sizes[0].ToString(CultureInfo.InvariantCulture));
					context.SetOutput("NumericPrecision", sizes[1].ToString(CultureInfo.InvariantCulture));
					context.SetOutput("Description", "");
					context.SetOutput("other:xPath", column.XPath);
					context.SetOutput("other:valueFormat", column.Delimited ? "delimited" : "");
					context.EmitRow();
				}
			}
		}
	}
}

// XmlRowsOperation: the op that turns XML into rows: one row per repeat element, each mapped path giving a field.
using System;
using System.Collections.Generic;

namespace rro230o {
	class XmlRowsOperation : ContentLoader, IOperation {
		public string bm() { return ""; }

		/// <summary>
		/// Reads the uri or text and emits one row per repeatelement, with the fields elementMapPath#
		/// names elementMapName# (an "@name" path reads an attribute), and delimitedpath# fields whose
		/// repeated values are joined with commas; at most limit rows. Paths outside the repeat element
		/// (feed-level values) give their value to every row. With usevectoritems TRUE a mapped element
		/// that repeats in a row keeps all its values (a vector), else its first. With parsedata FALSE the
		/// content is only sampled.
		/// </summary>
		public void Run(OperationContext context) {
			if (EngineUtil.ParseBool(context.GetInput("parsedata"), true)) Listener = new Rows(this, context);
			LoadContent(context);
		}

		private sealed class Rows : PathListener {
			private readonly XmlRowsOperation owner;
			private readonly OperationContext context;
			private readonly string repeat;
			private readonly List<string[]> maps = new List<string[]>();
			private readonly int limit;
			private readonly bool vector;
			private int count;
			private Dictionary<string, List<string>> row;
			private readonly Dictionary<string, List<string>> outside = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

			internal Rows(XmlRowsOperation owner, OperationContext context) {
				this.owner = owner;
				this.context = context;
				repeat = "/" + EngineUtil.ValueOrDefault(context.GetInput("repeatelement"), "").Trim('/');
				for (int index = 0; index < context.GetInputCount("elementMapPath"); index++)
					maps.Add(new[] { Normal(context.GetInput("elementMapPath", index)), context.GetInput("elementMapName", index), "" });
				for (int index = 0; index < context.GetInputCount("delimitedpath"); index++)
					maps.Add(new[] { Normal(context.GetInput("delimitedpath", index)), context.GetInput("delimitedname", index), "," });
				if (!int.TryParse(context.GetInput("limit"), out limit)) limit = -1;
				vector = EngineUtil.ParseBool(context.GetInput("usevectoritems"), false);
			}

			private static string Normal(string mapPath) { return "/" + mapPath.Trim('/'); }

			private bool Inside(string valuePath) {
				return valuePath == repeat || valuePath.StartsWith(repeat + "/", StringComparison.Ordinal) || valuePath.StartsWith(repeat + "@", StringComparison.Ordinal);
			}

			protected override void Start(string elementPath, IList<KeyValuePair<string, string>> attributes) {
				if (elementPath == repeat) row = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
				foreach (KeyValuePair<string, string> attribute in attributes) Take(elementPath + "@" + attribute.Key, attribute.Value);
			}

			protected override void End(string elementPath, string text) {
				if (elementPath != repeat) {
					Take(elementPath, text);
					return;
				}
				context.GetOutput().Remove("*");
				HashSet<string> mapped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (string[] map in maps) {
					List<string> values;
					if (!mapped.Add(map[1]) || !(row.TryGetValue(map[1], out values) || outside.TryGetValue(map[1], out values))) continue;
					if (map[2] != "") context.SetOutput(map[1], string.Join(map[2], values));
					else if (!vector) context.SetOutput(map[1], values[0]);
					else for (int index = 0; index < values.Count; index++) context.SetOutput(map[1], values[index], index);
				}
				row = null;
				context.EmitRow();
				if (++count == limit) {
					stopped = true;
					owner.Close();
				}
			}

			private void Take(string valuePath, string value) {
				bool inRow = Inside(valuePath) && row != null;
				foreach (string[] map in maps)
					if (string.Equals(map[0], valuePath, StringComparison.OrdinalIgnoreCase)) Add(inRow ? row : outside, map[1], value);
			}

			private static void Add(Dictionary<string, List<string>> fields, string name, string value) {
				List<string> values;
				if (!fields.TryGetValue(name, out values)) fields[name] = values = new List<string>();
				values.Add(value);
			}
		}
	}
}

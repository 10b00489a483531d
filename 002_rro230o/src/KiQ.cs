// KiQ: the op that turns XML into rows: one row per repeat element, each mapped path giving a field.
using System;
using System.Collections.Generic;

namespace rro230o {
	class KiQ : KiX, jV {
		public string bm() { return ""; }

		/// <summary>
		/// Reads the uri or text and emits one row per repeatelement, with the fields elementMapPath#
		/// names elementMapName# (an "@name" path reads an attribute), and delimitedpath# fields whose
		/// repeated values are joined with commas; at most limit rows. Paths outside the repeat element
		/// (feed-level values) give their value to every row. With parsedata FALSE the content is only
		/// sampled.
		/// </summary>
		public void xh(pCS context) {
			if (YW.sh(context.OD("parsedata"), true)) x = new Rows(this, context);
			J(context);
		}

		private sealed class Rows : PathListener {
			private readonly KiQ owner;
			private readonly pCS context;
			private readonly string repeat;
			private readonly List<string[]> maps = new List<string[]>();
			private readonly int limit;
			private int count;
			private Dictionary<string, string> row;
			private readonly Dictionary<string, string> outside = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			internal Rows(KiQ owner, pCS context) {
				this.owner = owner;
				this.context = context;
				repeat = "/" + YW.su(context.OD("repeatelement"), "").Trim('/');
				for (int index = 0; index < context.Oe("elementMapPath"); index++)
					maps.Add(new[] { Normal(context.yQ("elementMapPath", index)), context.yQ("elementMapName", index), "" });
				for (int index = 0; index < context.Oe("delimitedpath"); index++)
					maps.Add(new[] { Normal(context.yQ("delimitedpath", index)), context.yQ("delimitedname", index), "," });
				if (!int.TryParse(context.OD("limit"), out limit)) limit = -1;
			}

			private static string Normal(string mapPath) { return "/" + mapPath.Trim('/'); }

			private bool Inside(string valuePath) {
				return valuePath == repeat || valuePath.StartsWith(repeat + "/", StringComparison.Ordinal) || valuePath.StartsWith(repeat + "@", StringComparison.Ordinal);
			}

			protected override void Start(string elementPath, IList<KeyValuePair<string, string>> attributes) {
				if (elementPath == repeat) row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach (KeyValuePair<string, string> attribute in attributes) Take(elementPath + "@" + attribute.Key, attribute.Value);
			}

			protected override void End(string elementPath, string text) {
				if (elementPath != repeat) {
					Take(elementPath, text);
					return;
				}
				context.Uz().Ut("*");
				foreach (string[] map in maps) {
					string value;
					if (row.TryGetValue(map[1], out value) || outside.TryGetValue(map[1], out value)) context.yg(map[1], value);
				}
				row = null;
				context.Fl();
				if (++count == limit) {
					stopped = true;
					owner.f();
				}
			}

			private void Take(string valuePath, string value) {
				foreach (string[] map in maps) {
					if (!string.Equals(map[0], valuePath, StringComparison.OrdinalIgnoreCase)) continue;
					Dictionary<string, string> target = Inside(valuePath) && row != null ? row : outside;
					string known;
					if (!target.TryGetValue(map[1], out known)) target[map[1]] = value;
					else if (map[2] != "") target[map[1]] = known + map[2] + value;
				}
			}
		}
	}
}

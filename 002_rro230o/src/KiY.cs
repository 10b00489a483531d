// KiY: the base of the feed operations: the connection, the op's input, its context and query, and the feed's paths.
using System;
using EvdeFen.Sql;

namespace rro230o {
	class KiY {
		internal XR l;
		internal pWg w;
		internal pCS C;
		internal QueryInfo N;
		/// <summary>The feed path, ending in "/".</summary>
		internal string S;
		/// <summary>The item element under the feed path.</summary>
		internal string Y;
		/// <summary>The item's key element.</summary>
		internal string W;

		internal void T(pCS context) {
			C = context;
			l = (XR)context.Uw("connection");
			N = (QueryInfo)context.Uw("query");
			w = context.Fw();
			YW.Uj(context.Ug(), w, false);
		}

		/// <summary>Sets the feed path, item element and key from the op's format, or the connection's.</summary>
		internal void M() {
			string format = YW.su(w.Ua("format"), l == null ? null : l.GetConnectionProperty("Format"));
			if (YW.sy(format, "ATOM")) {
				S = "/feed/";
				Y = "entry";
				W = "id";
			} else {
				S = "/rss/channel/";
				Y = "item";
				W = "guid";
			}
		}
	}

	/// <summary>The statement a query runs, as the ops see it.</summary>
	class QueryInfo {
		private readonly SqlStatement statement;
		public QueryInfo(SqlStatement statement) { this.statement = statement; }
		public SqlStatement GetStatement() { return statement; }
		/// <summary>The query as a SELECT; another statement, such as an EXEC, reads like a SELECT without a LIMIT.</summary>
		public SqlSelectStatement GetSelect() { return statement as SqlSelectStatement ?? new SqlSelectStatement(); }
	}
}

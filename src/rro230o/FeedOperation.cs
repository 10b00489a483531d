// FeedOperation: the base of the feed operations: the connection, the op's input, its context and query, and the feed's paths.
using System;
using EvdeFen.Sql;

namespace rro230o {
	class FeedOperation {
		internal FeedConnection Connection;
		internal AttributeItem Input;
		internal OperationContext Context;
		internal QueryInfo Query;
		/// <summary>The feed path, ending in "/".</summary>
		internal string FeedPath;
		/// <summary>The item element under the feed path.</summary>
		internal string ItemElement;
		/// <summary>The item's key element.</summary>
		internal string KeyElement;

		internal void Initialize(OperationContext context) {
			Context = context;
			Connection = (FeedConnection)context.GetVariable("connection");
			Query = (QueryInfo)context.GetVariable("query");
			Input = context.NewItem();
			EngineUtil.CopyAttributes(context.GetInputs(), Input, false);
		}

		/// <summary>Sets the feed path, item element and key from the op's format, or the connection's.</summary>
		internal void SetFeedPaths() {
			string format = EngineUtil.ValueOrDefault(Input.Get("format"), Connection == null ? null : Connection.GetConnectionProperty("Format"));
			if (EngineUtil.EqualsIgnoreCase(format, "ATOM")) {
				FeedPath = "/feed/";
				ItemElement = "entry";
				KeyElement = "id";
			} else {
				FeedPath = "/rss/channel/";
				ItemElement = "item";
				KeyElement = "guid";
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

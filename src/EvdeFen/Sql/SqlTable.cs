// SqlTable (a named table or a sub-query in FROM), SqlJoin and JoinType.
namespace EvdeFen.Sql {
	public enum JoinType { INNER, LEFT, RIGHT, FULL, CROSS, NATURAL, COMMA }

	public class SqlTable {
		private string catalog, schema, name, alias;
		private readonly SqlSelectStatement query;

		public SqlTable(string name) : this(null, null, name, null) { }

		public SqlTable(string catalog, string schema, string name, string alias) {
			this.catalog = catalog;
			this.schema = schema;
			this.name = name;
			this.alias = alias;
		}

		public SqlTable(SqlSelectStatement query, string alias) {
			this.query = query;
			this.alias = alias;
		}

		public string GetCatalog() { return catalog; }
		public string GetSchema() { return schema; }
		public string GetName() { return name; }
		public void SetName(string name) { this.name = name; }
		public string GetAlias() { return alias; }
		public void SetAlias(string alias) { this.alias = alias; }
		public SqlSelectStatement GetQuery() { return query; }
		// True for a table read from the data source (not a sub-query, not a join).
		public virtual bool IsSourceTable() { return query == null; }
	}

	// left JOIN right [ON condition]; FROM a, b is a COMMA join without condition.
	public class SqlJoin : SqlTable {
		private readonly SqlTable left, right;
		private readonly JoinType type;
		private readonly SqlExpression condition;

		public SqlJoin(SqlTable left, SqlTable right, JoinType type, SqlExpression condition) : base(null, null, null, null) {
			this.left = left;
			this.right = right;
			this.type = type;
			this.condition = condition;
		}

		public SqlTable GetLeft() { return left; }
		public SqlTable GetRight() { return right; }
		public JoinType GetJoinType() { return type; }
		public SqlExpression GetCondition() { return condition; }
		public override bool IsSourceTable() { return false; }
	}
}

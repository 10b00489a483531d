// Expression base and the column family: column references, wildcards, functions, constants, sub-queries, CASE, ORDER BY items.
namespace EvdeFen.Sql {
	public abstract class SqlExpression {
		/// <summary>
		/// Every node renders itself back to SQL text through SqlBuilder, so the subclasses here do
		/// not override ToString.
		/// </summary>
		public override string ToString() { return SqlBuilder.CreateBuilder().BuildExpression(this); }
	}

	// A value-producing expression that may stand in a select list with an alias.
	public abstract class SqlColumn : SqlExpression {
		/// <summary>
		/// table is the qualifying table or null. Subclasses that are not column references pass
		/// null for most of these and keep their own data in their own fields.
		/// </summary>
		protected SqlTable table;
		protected string name, alias;
		protected SqlExpression valueExpr;

		protected SqlColumn(SqlTable table, string name, string alias, SqlExpression valueExpr) {
			this.table = table;
			this.name = name;
			this.alias = alias;
			this.valueExpr = valueExpr;
		}

		public SqlTable GetTable() { return table; }
		public string GetColumnName() { return name; }
		public string GetAlias() { return alias; }
		/// <summary>
		/// This setter is mutable so the parser can attach an alias after the expression has been
		/// parsed. null means no alias.
		/// </summary>
		public void SetAlias(string alias) { this.alias = alias; }
		public SqlExpression GetValueExpr() { return valueExpr; }
	}

	// [table.]name; with a valueExpr it is an output column named name that computes valueExpr.
	public class SqlGeneralColumn : SqlColumn {
		/// <summary>
		/// The parser wraps any select item that is not already a column, such as a criteria, in
		/// one of these. That wrapper has a null table and name and carries the expression in
		/// valueExpr.
		/// </summary>
		public SqlGeneralColumn(SqlTable table, string name, string alias, SqlExpression valueExpr) : base(table, name, alias, valueExpr) { }
	}

	public class SqlWildcardColumn : SqlGeneralColumn {
		public SqlWildcardColumn() : this(null) { }
		/// <summary>
		/// The name "*" marks the wildcard. The parameterless form is a bare *, and passing a table
		/// gives t.*. Alias and value are always null.
		/// </summary>
		public SqlWildcardColumn(SqlTable table) : base(table, "*", null, null) { }
	}

	// A function call: name(parameters) [OVER (...)]; COUNT(*) has a SqlWildcardColumn parameter.
	public class SqlFormulaColumn : SqlColumn {
		private readonly SqlCollection<SqlExpression> parameters;
		private readonly SqlOverClause over;
		/// <summary>
		/// distinct is set after construction by the parser when DISTINCT precedes the arguments.
		/// </summary>
		private bool distinct;

		/// <summary>
		/// A null parameter list becomes an empty one, so GetParameters never returns null. The
		/// function name is kept in the base name field, and a null overClause means there is no
		/// OVER.
		/// </summary>
		public SqlFormulaColumn(string name, string alias, SqlCollection<SqlExpression> parameters, SqlOverClause overClause) : base(null, name, alias, null) {
			this.parameters = parameters ?? new SqlCollection<SqlExpression>();
			this.over = overClause;
		}

		public string GetFunctionName() { return name; }
		public SqlCollection<SqlExpression> GetParameters() { return parameters; }
		public SqlOverClause GetOverClause() { return over; }
		public bool IsDistinct() { return distinct; }
		public void SetDistinct(bool distinct) { this.distinct = distinct; }
	}

	public class SqlOverClause {
		private readonly SqlCollection<SqlExpression> partitionBy;
		private readonly SqlCollection<SqlOrderSpec> orderBy;

		/// <summary>
		/// Null lists become empty ones, so OVER () with neither PARTITION BY nor ORDER BY holds
		/// two empty collections.
		/// </summary>
		public SqlOverClause(SqlCollection<SqlExpression> partitionBy, SqlCollection<SqlOrderSpec> orderBy) {
			this.partitionBy = partitionBy ?? new SqlCollection<SqlExpression>();
			this.orderBy = orderBy ?? new SqlCollection<SqlOrderSpec>();
		}

		public SqlCollection<SqlExpression> GetPartitionBy() { return partitionBy; }
		public SqlCollection<SqlOrderSpec> GetOrderBy() { return orderBy; }
	}

	// A literal, or a parameter (@name) when the value type is PARAMETER.
	public class SqlConstantColumn : SqlColumn {
		private readonly SqlValue value;

		public SqlConstantColumn(SqlValue value) : this(value, null) { }
		public SqlConstantColumn(SqlValue value, string alias) : base(null, null, alias, null) { this.value = value; }

		public SqlValue GetValue() { return value; }
		public bool IsParameter() { return value.GetValueType() == SqlValueType.PARAMETER; }
		public string GetParameterName() { return IsParameter() ? value.GetValueAsString("").TrimStart('@') : null; }
	}

	public class SqlSubQueryColumn : SqlColumn {
		private readonly SqlSelectStatement query;

		/// <summary>
		/// All base fields start null, and an alias may be set later through SetAlias.
		/// </summary>
		public SqlSubQueryColumn(SqlSelectStatement query) : base(null, null, null, null) { this.query = query; }

		public SqlSelectStatement GetQuery() { return query; }
	}

	// CASE [input] WHEN .. THEN .. [ELSE ..] END; with an input, each WHEN holds a value compared to it.
	public class SqlCaseColumn : SqlColumn {
		private readonly SqlExpression input, elseExpr;
		private readonly SqlCollection<SqlCaseWhen> whens;

		/// <summary>
		/// input is null for the searched form (CASE WHEN cond ...), and elseExpr is null when
		/// there is no ELSE. whens is stored as given, and the parser always supplies at least one.
		/// </summary>
		public SqlCaseColumn(SqlExpression input, SqlCollection<SqlCaseWhen> whens, SqlExpression elseExpr) : base(null, null, null, null) {
			this.input = input;
			this.whens = whens;
			this.elseExpr = elseExpr;
		}

		public SqlExpression GetInput() { return input; }
		public SqlCollection<SqlCaseWhen> GetWhens() { return whens; }
		public SqlExpression GetElse() { return elseExpr; }
	}

	/// <summary>
	/// condition is a boolean expression in a searched CASE, or a value compared with the input in
	/// a simple CASE.
	/// </summary>
	public class SqlCaseWhen {
		private readonly SqlExpression condition, result;

		public SqlCaseWhen(SqlExpression condition, SqlExpression result) {
			this.condition = condition;
			this.result = result;
		}

		public SqlExpression GetCondition() { return condition; }
		public SqlExpression GetResult() { return result; }
	}

	/// <summary>
	/// One ORDER BY item. descending is false both for ASC and when no direction is written.
	/// </summary>
	public class SqlOrderSpec {
		private readonly SqlExpression expr;
		private readonly bool descending;

		public SqlOrderSpec(SqlExpression expr, bool descending) {
			this.expr = expr;
			this.descending = descending;
		}

		public SqlExpression GetExpression() { return expr; }
		public bool IsDescending() { return descending; }
	}
}

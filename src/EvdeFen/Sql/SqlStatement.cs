// Statement kinds of the syntax tree: SELECT, INSERT, UPDATE, DELETE and EXEC.
namespace EvdeFen.Sql {
	/// <summary>
	/// Holds what every statement kind shares: the target table, a column list and an optional
	/// condition. The subclasses add their own clauses on top.
	/// </summary>
	public abstract class SqlStatement {
		protected SqlTable table;
		/// <summary>
		/// Starts empty rather than null, and SetColumns replaces a null argument with a new empty
		/// collection, so GetColumns can be enumerated without a null check.
		/// </summary>
		protected SqlCollection<SqlColumn> columns = new SqlCollection<SqlColumn>();
		protected SqlExpression criteria;

		public virtual SqlTable GetTable() { return table; }
		public void SetTable(SqlTable table) { this.table = table; }
		public virtual SqlCollection<SqlColumn> GetColumns() { return columns; }
		public void SetColumns(SqlCollection<SqlColumn> columns) { this.columns = columns ?? new SqlCollection<SqlColumn>(); }
		// The WHERE condition, or null.
		public SqlExpression GetCriteria() { return criteria; }
		public void SetCriteria(SqlExpression criteria) { this.criteria = criteria; }

		/// <summary>
		/// Renders the statement back to SQL text through a new SqlBuilder on each call, so the
		/// text comes from the builder's handling of the concrete subclass.
		/// </summary>
		public override string ToString() {
			SqlBuilder builder = SqlBuilder.CreateBuilder();
			builder.SetStatement(this);
			return builder.Build();
		}
	}

	/// <summary>
	/// Adds the grouping and ordering clauses that query kinds share. The setters never leave
	/// either collection null, while HAVING may be null.
	/// </summary>
	public abstract class SqlQueryStatement : SqlStatement {
		protected SqlCollection<SqlExpression> groupBy = new SqlCollection<SqlExpression>();
		protected SqlExpression having;
		protected SqlCollection<SqlOrderSpec> orderBy = new SqlCollection<SqlOrderSpec>();

		public SqlCollection<SqlExpression> GetGroupBy() { return groupBy; }
		public void SetGroupBy(SqlCollection<SqlExpression> groupBy) { this.groupBy = groupBy ?? new SqlCollection<SqlExpression>(); }
		public SqlExpression GetHaving() { return having; }
		public void SetHaving(SqlExpression having) { this.having = having; }
		public SqlCollection<SqlOrderSpec> GetOrderBy() { return orderBy; }
		public void SetOrderBy(SqlCollection<SqlOrderSpec> orderBy) { this.orderBy = orderBy ?? new SqlCollection<SqlOrderSpec>(); }
	}

	// GetTable() is the whole FROM item (a SqlJoin for joins); GetTables() lists its leaf tables.
	public class SqlSelectStatement : SqlQueryStatement {
		private bool distinct;
		/// <summary>
		/// -1 marks a clause as absent. GetLimit treats any negative value as absent and 0 as a
		/// real value, so TOP 0 or LIMIT 0 is kept.
		/// </summary>
		private int top = -1, limit = -1, offset = -1;

		public bool IsDistinct() { return distinct; }
		public void SetDistinct(bool distinct) { this.distinct = distinct; }
		public int GetTop() { return top; }
		public void SetTop(int top) { this.top = top; }
		// LIMIT n, else TOP n, else -1.
		public int GetLimit() { return limit >= 0 ? limit : top; }
		public void SetLimit(int limit) { this.limit = limit; }
		/// <summary>
		/// Returns only the LIMIT value, with no fall-back to TOP. For example, with TOP 5 and no
		/// LIMIT, GetLimit gives 5 but this gives -1.
		/// </summary>
		internal int GetLimitClause() { return limit; }
		public int GetOffset() { return offset; }
		public void SetOffset(int offset) { this.offset = offset; }

		/// <summary>
		/// Flattens the FROM tree into its leaf tables from left to right, so (a JOIN b) JOIN c
		/// gives a, b, c. A new collection is built on each call, so adding to it or removing from
		/// it leaves the statement unchanged.
		/// </summary>
		public SqlCollection<SqlTable> GetTables() {
			SqlCollection<SqlTable> result = new SqlCollection<SqlTable>();
			AddLeaves(table, result);
			return result;
		}

		/// <summary>
		/// Recurses into both sides of each SqlJoin. A null table, as in a statement with no FROM,
		/// adds nothing. A sub-query table is added as one leaf and is not descended into.
		/// </summary>
		private static void AddLeaves(SqlTable t, SqlCollection<SqlTable> result) {
			SqlJoin join = t as SqlJoin;
			if (join != null) {
				AddLeaves(join.GetLeft(), result);
				AddLeaves(join.GetRight(), result);
			} else if (t != null) {
				result.Add(t);
			}
		}
	}

	// INSERT INTO table [(columns)] VALUES (values).
	public class SqlXsertStatement : SqlStatement {
		/// <summary>
		/// Pairs with GetColumns by position when columns are given. The setter replaces null with
		/// an empty collection.
		/// </summary>
		private SqlCollection<SqlExpression> values = new SqlCollection<SqlExpression>();

		public SqlCollection<SqlExpression> GetValues() { return values; }
		public void SetValues(SqlCollection<SqlExpression> values) { this.values = values ?? new SqlCollection<SqlExpression>(); }
	}

	// UPDATE table SET column(i) = value(i), ... [WHERE criteria].
	public class SqlUpdateStatement : SqlStatement {
		/// <summary>
		/// Nothing in this class compares this count with the column count, so matching the two
		/// lists is left to the code that builds the statement.
		/// </summary>
		private SqlCollection<SqlExpression> values = new SqlCollection<SqlExpression>();

		public SqlCollection<SqlExpression> GetValues() { return values; }
		public void SetValues(SqlCollection<SqlExpression> values) { this.values = values ?? new SqlCollection<SqlExpression>(); }
	}

	/// <summary>
	/// Needs nothing beyond the base table and criteria, so a null criteria gives a DELETE with no
	/// WHERE clause.
	/// </summary>
	public class SqlDeleteStatement : SqlStatement { }

	// EXEC procedure arg, ...; GetTable() names the procedure.
	public class SqlExecStatement : SqlStatement {
		/// <summary>
		/// Has no setter, so arguments are added to the returned collection in place and keep the
		/// order in which they were added.
		/// </summary>
		private readonly SqlCollection<SqlExecParameter> parameters = new SqlCollection<SqlExecParameter>();

		/// <summary>
		/// The procedure name is stored as the table's name, so a statement with no table gives
		/// null.
		/// </summary>
		public string GetProcedureName() { return table == null ? null : table.GetName(); }
		public SqlCollection<SqlExecParameter> GetParameters() { return parameters; }
	}

	// [@]name = value, or a positional value when the name is null.
	public class SqlExecParameter {
		private readonly string name;
		private readonly bool variable;
		private readonly SqlExpression value;

		/// <summary>
		/// A null name makes the parameter positional. The value is stored as given.
		/// </summary>
		public SqlExecParameter(string name, bool variable, SqlExpression value) {
			this.name = name;
			this.variable = variable;
			this.value = value;
		}

		public string GetName() { return name; }
		public bool IsVariable() { return variable; }
		public SqlExpression GetValue() { return value; }
	}
}

// Boolean expressions: comparisons, LIKE, AND/OR, NOT, IN, BETWEEN, IS [NOT] NULL, EXISTS.
namespace EvdeFen.Sql {
	/// <summary>
	/// Marker base for boolean nodes. It adds nothing to SqlExpression, so code tells predicates
	/// apart by type tests.
	/// </summary>
	public abstract class SqlCriteria : SqlExpression { }

	/// <summary>
	/// LIKE and NOT_LIKE share this enum with the comparisons, so the parser builds LIKE as a
	/// SqlComparisonCriteria.
	/// </summary>
	public enum SqlComparisonType { EQUAL, NOT_EQUAL, LESS, LESS_EQUAL, GREATER, GREATER_EQUAL, LIKE, NOT_LIKE }

	public class SqlComparisonCriteria : SqlCriteria {
		private readonly SqlExpression left, right;
		private readonly SqlComparisonType op;

		/// <summary>
		/// Arguments go left, operator, right. SqlLogicalCriteria differs: its operator comes
		/// first.
		/// </summary>
		public SqlComparisonCriteria(SqlExpression left, SqlComparisonType op, SqlExpression right) {
			this.left = left;
			this.op = op;
			this.right = right;
		}

		public SqlExpression GetLeft() { return left; }
		public SqlComparisonType GetOperator() { return op; }
		public SqlExpression GetRight() { return right; }
	}

	public enum SqlLogicalType { AND, OR }

	/// <summary>
	/// The parser builds chains left-associatively, so a OR b OR c becomes OR(OR(a, b), c).
	/// </summary>
	public class SqlLogicalCriteria : SqlCriteria {
		private readonly SqlExpression left, right;
		private readonly SqlLogicalType op;

		public SqlLogicalCriteria(SqlLogicalType op, SqlExpression left, SqlExpression right) {
			this.op = op;
			this.left = left;
			this.right = right;
		}

		public SqlLogicalType GetOperator() { return op; }
		public SqlExpression GetLeft() { return left; }
		public SqlExpression GetRight() { return right; }
	}

	/// <summary>
	/// NOT nests directly, so NOT NOT x gives two SqlNotCriteria. NOT EXISTS is also expressed by
	/// wrapping in this node.
	/// </summary>
	public class SqlNotCriteria : SqlCriteria {
		private readonly SqlExpression inner;

		public SqlNotCriteria(SqlExpression inner) { this.inner = inner; }

		public SqlExpression GetInner() { return inner; }
	}

	// expr [NOT] IN (values) or expr [NOT] IN (sub-query); exactly one of values/query is set.
	public class SqlInCriteria : SqlCriteria {
		private readonly SqlExpression expr;
		private readonly SqlCollection<SqlExpression> values;
		private readonly SqlSelectStatement query;
		private readonly bool not;

		/// <summary>
		/// This form leaves query null and the other constructor leaves values null, so callers
		/// must test which one is set.
		/// </summary>
		public SqlInCriteria(SqlExpression expr, SqlCollection<SqlExpression> values, bool not) {
			this.expr = expr;
			this.values = values;
			this.not = not;
		}

		public SqlInCriteria(SqlExpression expr, SqlSelectStatement query, bool not) {
			this.expr = expr;
			this.query = query;
			this.not = not;
		}

		public SqlExpression GetExpression() { return expr; }
		public SqlCollection<SqlExpression> GetValues() { return values; }
		public SqlSelectStatement GetQuery() { return query; }
		public bool IsNot() { return not; }
	}

	public class SqlBetweenCriteria : SqlCriteria {
		private readonly SqlExpression expr, low, high;
		private readonly bool not;

		/// <summary>
		/// The bounds are kept in written order, and nothing here orders or checks them.
		/// </summary>
		public SqlBetweenCriteria(SqlExpression expr, SqlExpression low, SqlExpression high, bool not) {
			this.expr = expr;
			this.low = low;
			this.high = high;
			this.not = not;
		}

		public SqlExpression GetExpression() { return expr; }
		public SqlExpression GetLow() { return low; }
		public SqlExpression GetHigh() { return high; }
		public bool IsNot() { return not; }
	}

	public class SqlIsNullCriteria : SqlCriteria {
		private readonly SqlExpression expr;
		private readonly bool not;

		/// <summary>
		/// not is true for IS NOT NULL.
		/// </summary>
		public SqlIsNullCriteria(SqlExpression expr, bool not) {
			this.expr = expr;
			this.not = not;
		}

		public SqlExpression GetExpression() { return expr; }
		public bool IsNot() { return not; }
	}

	/// <summary>
	/// This node has no negation flag, so NOT EXISTS is a SqlNotCriteria wrapping it.
	/// </summary>
	public class SqlExistsCriteria : SqlCriteria {
		private readonly SqlSelectStatement query;

		public SqlExistsCriteria(SqlSelectStatement query) { this.query = query; }

		public SqlSelectStatement GetQuery() { return query; }
	}
}

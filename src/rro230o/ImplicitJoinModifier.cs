// The join modifiers: WhereToJoinConditionModifier (WHERE criteria into implicit joins), ImplicitJoinModifier (implicit joins made explicit), RightJoinModifier (RIGHT to LEFT), OuterToInnerJoinModifier (outer joins the WHERE makes inner).
using System;
using System.Collections.Generic;
using System.Linq;
using EvdeFen.Sql;

namespace rro230o {
	/// <summary>Moves each WHERE condition that links the two sides of a comma join into that join's condition.</summary>
	class WhereToJoinConditionModifier : StatementModifier {
		public WhereToJoinConditionModifier(StatementModifier inner, IList<Exception> errors) : base(inner, errors) { }

		protected override void ModifyStatement(SqlStatement statement, IDataMetadata metadata) {
			SqlSelectStatement q = statement as SqlSelectStatement;
			if (q == null || q.GetCriteria() == null || !(q.GetTable() is SqlJoin)) return;
			List<SqlExpression> where = Conjuncts(q.GetCriteria());
			int before = where.Count;
			SqlTable table = Attach(q, q.GetTable(), where, metadata);
			if (where.Count == before) return;
			q.SetTable(table);
			q.SetCriteria(And(where));
		}

		/// <summary>Only joins whose rows all reach the WHERE unchanged are entered: not the NULL-filled side of an outer join.</summary>
		private static SqlTable Attach(SqlSelectStatement q, SqlTable t, List<SqlExpression> where, IDataMetadata metadata) {
			SqlJoin j = t as SqlJoin;
			if (j == null) return t;
			JoinType k = j.GetJoinType();
			bool inner = k == JoinType.COMMA || k == JoinType.INNER || k == JoinType.CROSS;
			SqlTable left = inner || k == JoinType.LEFT ? Attach(q, j.GetLeft(), where, metadata) : j.GetLeft();
			SqlTable right = inner || k == JoinType.RIGHT ? Attach(q, j.GetRight(), where, metadata) : j.GetRight();
			SqlExpression condition = j.GetCondition();
			if (k == JoinType.COMMA) {
				List<SqlTable> l = Leaves(left), r = Leaves(right);
				foreach (SqlExpression c in where.ToList()) {
					List<SqlTable> reads = Reads(q, c, metadata);
					if (reads == null || !reads.Any(l.Contains) || !reads.Any(r.Contains) || !reads.All(x => l.Contains(x) || r.Contains(x))) continue;
					condition = condition == null ? c : new SqlLogicalCriteria(SqlLogicalType.AND, condition, c);
					where.Remove(c);
				}
			}
			return left == j.GetLeft() && right == j.GetRight() && condition == j.GetCondition() ? t : new SqlJoin(left, right, k, condition);
		}
	}

	/// <summary>
	/// Makes comma joins explicit: one with a condition (put there by the inner WhereToJoinConditionModifier) becomes an INNER JOIN; one without
	/// becomes a join of the given type, except NATURAL, which would join on other columns, so it stays a comma join.
	/// </summary>
	class ImplicitJoinModifier : StatementModifier {
		private readonly JoinType type;

		public ImplicitJoinModifier(StatementModifier inner, IList<Exception> errors, JoinType type) : base(inner, errors) { this.type = type; }

		protected override void ModifyStatement(SqlStatement statement, IDataMetadata metadata) {
			if (statement is SqlSelectStatement) statement.SetTable(Explicit(statement.GetTable()));
		}

		private SqlTable Explicit(SqlTable t) {
			SqlJoin j = t as SqlJoin;
			if (j == null) return t;
			SqlTable left = Explicit(j.GetLeft()), right = Explicit(j.GetRight());
			JoinType k = j.GetJoinType();
			if (k == JoinType.COMMA) k = j.GetCondition() != null ? JoinType.INNER : type == JoinType.NATURAL ? JoinType.COMMA : type;
			return left == j.GetLeft() && right == j.GetRight() && k == j.GetJoinType() ? t : new SqlJoin(left, right, k, j.GetCondition());
		}
	}

	/// <summary>
	/// Turns a RIGHT JOIN b into b LEFT JOIN a. A bare * first becomes each table's t.*, so the columns keep their order;
	/// when the tables cannot be told apart by name the query is left as it is.
	/// </summary>
	class RightJoinModifier : StatementModifier {
		public RightJoinModifier(StatementModifier inner, IList<Exception> errors) : base(inner, errors) { }

		protected override void ModifyStatement(SqlStatement statement, IDataMetadata metadata) {
			SqlSelectStatement q = statement as SqlSelectStatement;
			if (q == null || !HasRight(q.GetTable())) return;
			List<string> names = Leaves(q.GetTable()).Select(Name).ToList();
			SqlCollection<SqlColumn> columns = new SqlCollection<SqlColumn>();
			foreach (SqlColumn c in q.GetColumns()) {
				if (!(c is SqlWildcardColumn) || c.GetTable() != null) columns.Add(c);
				else if (names.Any(EngineUtil.IsEmpty) || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() < names.Count) return;
				else foreach (string name in names) columns.Add(new SqlWildcardColumn(new SqlTable(name)));
			}
			q.SetColumns(columns);
			q.SetTable(Swap(q.GetTable()));
		}

		private static bool HasRight(SqlTable t) {
			SqlJoin j = t as SqlJoin;
			return j != null && (j.GetJoinType() == JoinType.RIGHT || HasRight(j.GetLeft()) || HasRight(j.GetRight()));
		}

		private static SqlTable Swap(SqlTable t) {
			SqlJoin j = t as SqlJoin;
			if (j == null) return t;
			if (j.GetJoinType() == JoinType.RIGHT) return new SqlJoin(Swap(j.GetRight()), Swap(j.GetLeft()), JoinType.LEFT, j.GetCondition());
			return new SqlJoin(Swap(j.GetLeft()), Swap(j.GetRight()), j.GetJoinType(), j.GetCondition());
		}
	}

	/// <summary>
	/// A LEFT JOIN whose right side a WHERE condition needs non-NULL (a comparison, IN, BETWEEN or IS NOT NULL on one
	/// of its columns) keeps only matched rows, so it becomes an INNER JOIN.
	/// </summary>
	class OuterToInnerJoinModifier : StatementModifier {
		public OuterToInnerJoinModifier(StatementModifier inner, IList<Exception> errors) : base(inner, errors) { }

		protected override void ModifyStatement(SqlStatement statement, IDataMetadata metadata) {
			SqlSelectStatement q = statement as SqlSelectStatement;
			if (q == null || q.GetCriteria() == null || !(q.GetTable() is SqlJoin)) return;
			List<SqlTable> needed = new List<SqlTable>();
			foreach (SqlExpression c in Conjuncts(q.GetCriteria()))
				foreach (SqlGeneralColumn r in Operands(c)) {
					SqlTable t = Owner(q, r, metadata);
					if (t != null) needed.Add(t);
				}
			q.SetTable(Inner(q.GetTable(), needed));
		}

		private static IEnumerable<SqlExpression> Direct(SqlExpression c) {
			if (c is SqlComparisonCriteria) return new[] { ((SqlComparisonCriteria)c).GetLeft(), ((SqlComparisonCriteria)c).GetRight() };
			if (c is SqlInCriteria) return new[] { ((SqlInCriteria)c).GetExpression() };
			if (c is SqlBetweenCriteria) return new[] { ((SqlBetweenCriteria)c).GetExpression() };
			if (c is SqlIsNullCriteria && ((SqlIsNullCriteria)c).IsNot()) return new[] { ((SqlIsNullCriteria)c).GetExpression() };
			return new SqlExpression[0];
		}

		private static IEnumerable<SqlGeneralColumn> Operands(SqlExpression c) { return Direct(c).Select(Ref).Where(r => r != null); }

		private static SqlTable Inner(SqlTable t, List<SqlTable> needed) {
			SqlJoin j = t as SqlJoin;
			if (j == null) return t;
			JoinType k = j.GetJoinType();
			if (k == JoinType.LEFT && Leaves(j.GetRight()).Any(needed.Contains)) k = JoinType.INNER;
			bool inner = k == JoinType.COMMA || k == JoinType.INNER || k == JoinType.CROSS;
			SqlTable left = inner || k == JoinType.LEFT ? Inner(j.GetLeft(), needed) : j.GetLeft();
			SqlTable right = inner || k == JoinType.RIGHT ? Inner(j.GetRight(), needed) : j.GetRight();
			return left == j.GetLeft() && right == j.GetRight() && k == j.GetJoinType() ? t : new SqlJoin(left, right, k, j.GetCondition());
		}
	}
}

// The grouping and criteria modifiers: ConstantGroupByModifier (constant columns in GROUP BY), EmptyGroupByModifier (the empty GROUP BY ()), MinimizeDmlCriteriaModifier (criteria of INSERT/UPDATE/DELETE made minimal).
using System;
using System.Collections.Generic;
using System.Linq;
using EvdeFen.Sql;

namespace rro230o {
	/// <summary>
	/// Constant columns in GROUP BY: a whole number n naming the n-th column of the select list (not an aggregate) becomes its expression;
	/// any other constant groups nothing and is dropped when other columns group.
	/// </summary>
	class ConstantGroupByModifier : StatementModifier {
		public ConstantGroupByModifier(StatementModifier inner, IList<Exception> errors) : base(inner, errors) { }

		protected override void ModifyStatement(SqlStatement statement, IDataMetadata metadata) {
			SqlQueryStatement q = statement as SqlQueryStatement;
			if (q == null || q.GetGroupBy().Size() == 0) return;
			SqlCollection<SqlColumn> columns = q.GetColumns();
			List<SqlExpression> group = new List<SqlExpression>();
			foreach (SqlExpression e in q.GetGroupBy()) {
				object n = IsConstant(e) ? ((SqlConstantColumn)e).GetValue().GetOriginalValue() : null;
				if (!(n is long)) {
					group.Add(e);
					continue;
				}
				int at = (int)Math.Min((long)n, int.MaxValue) - 1;
				bool named = at >= 0 && at < columns.Size() && !columns.Take(at + 1).Any(c => c is SqlWildcardColumn) && !HasAggregate(columns.Get(at));
				group.Add(named ? Copy(columns.Get(at)) : e);
			}
			if (group.Any(e => !IsConstant(e))) group.RemoveAll(IsConstant);
			q.SetGroupBy(new SqlCollection<SqlExpression>(group));
		}
	}

	/// <summary>
	/// GROUP BY () groups all rows into one: the clause goes, and when no aggregate or HAVING makes the query grouped
	/// then, HAVING TRUE keeps it one group.
	/// </summary>
	class EmptyGroupByModifier : StatementModifier {
		public EmptyGroupByModifier(StatementModifier inner, IList<Exception> errors) : base(inner, errors) { }

		internal static bool IsEmptySet(SqlExpression e) {
			SqlFormulaColumn f = e as SqlFormulaColumn;
			return f != null && f.GetFunctionName().Length == 0 && f.GetParameters().Size() == 0;
		}

		protected override void ModifyStatement(SqlStatement statement, IDataMetadata metadata) {
			SqlQueryStatement q = statement as SqlQueryStatement;
			if (q == null || q.GetGroupBy().Size() != 1 || !IsEmptySet(q.GetGroupBy().Get(0))) return;
			q.SetGroupBy(null);
			if (q.GetHaving() == null && !q.GetColumns().Any(HasAggregate)) q.SetHaving(Literal(true));
		}
	}

	/// <summary>Makes the WHERE of an INSERT, UPDATE or DELETE minimal, as MinimizeCriteriaModifier does for a query.</summary>
	class MinimizeDmlCriteriaModifier : StatementModifier {
		public MinimizeDmlCriteriaModifier(StatementModifier inner, IList<Exception> errors) : base(inner, errors) { }

		protected override void ModifyStatement(SqlStatement statement, IDataMetadata metadata) {
			if (!(statement is SqlQueryStatement)) statement.SetCriteria(MinimizeCriteriaModifier.Minimize(statement.GetCriteria()));
		}
	}
}

// The join and criteria normalizers SqlNormalizer adds by option: NestedJoinNormalizer, EquiInnerJoinNormalizer, FullOuterJoinNormalizer, SemiAntiJoinInNormalizer, SemiAntiJoinExistsNormalizer, PredictTrueNormalizer, OrToInNormalizer, DummyTableNormalizer.
using System;
using System.Collections.Generic;
using System.Linq;
using EvdeFen.Sql;

namespace rro230o {
	/// <summary>NestedJoin: a (b JOIN c ON x) ON y, all inner joins, becomes (a CROSS JOIN b) JOIN c ON x AND y.</summary>
	internal sealed class NestedJoinNormalizer : StatementNormalizer {
		public NestedJoinNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.NestedJoin, metadata, errors) { }

		protected internal override bool CanApply(SqlStatement statement) { return IsValidQuery(statement); }

		protected internal override void Apply(SqlStatement statement) {
			StatementModifier.Each(statement, Errors, s => { if (s is SqlSelectStatement) s.SetTable(Flatten(s.GetTable())); });
		}

		internal static bool Inner(JoinType k) { return k == JoinType.INNER || k == JoinType.CROSS || k == JoinType.COMMA; }

		private static SqlTable Flatten(SqlTable t) {
			SqlJoin j = t as SqlJoin;
			if (j == null) return t;
			SqlTable left = Flatten(j.GetLeft()), right = Flatten(j.GetRight());
			SqlJoin r = right as SqlJoin;
			if (r == null || !Inner(j.GetJoinType()) || !Inner(r.GetJoinType())) return new SqlJoin(left, right, j.GetJoinType(), j.GetCondition());
			SqlExpression condition = StatementModifier.And(StatementModifier.Conjuncts(r.GetCondition()).Concat(StatementModifier.Conjuncts(j.GetCondition())));
			return Flatten(new SqlJoin(new SqlJoin(left, r.GetLeft(), JoinType.CROSS, null), r.GetRight(), condition == null ? JoinType.CROSS : JoinType.INNER, condition));
		}
	}

	/// <summary>EquiInnerJoin: an inner join keeps only column = column conditions; its others move to the WHERE.</summary>
	internal sealed class EquiInnerJoinNormalizer : StatementNormalizer {
		public EquiInnerJoinNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.EquiInnerJoin, metadata, errors) { }

		protected internal override bool CanApply(SqlStatement statement) { return IsValidQuery(statement) && statement.GetTable() is SqlJoin; }

		protected internal override void Apply(SqlStatement statement) {
			StatementModifier.Each(statement, Errors, s => {
				if (!(s is SqlSelectStatement)) return;
				List<SqlExpression> moved = new List<SqlExpression>();
				s.SetTable(Equi(s.GetTable(), moved));
				s.SetCriteria(StatementModifier.And(StatementModifier.Conjuncts(s.GetCriteria()).Concat(moved)));
			});
		}

		private static bool IsEqui(SqlExpression e) {
			SqlComparisonCriteria c = e as SqlComparisonCriteria;
			return c != null && c.GetOperator() == SqlComparisonType.EQUAL && StatementModifier.Ref(c.GetLeft()) != null && StatementModifier.Ref(c.GetRight()) != null;
		}

		/// <summary>Only joins whose rows all reach the WHERE are changed: not those on the NULL-filled side of an outer join.</summary>
		private static SqlTable Equi(SqlTable t, List<SqlExpression> moved) {
			SqlJoin j = t as SqlJoin;
			if (j == null) return t;
			JoinType k = j.GetJoinType();
			SqlTable left = NestedJoinNormalizer.Inner(k) || k == JoinType.LEFT ? Equi(j.GetLeft(), moved) : j.GetLeft();
			SqlTable right = NestedJoinNormalizer.Inner(k) || k == JoinType.RIGHT ? Equi(j.GetRight(), moved) : j.GetRight();
			SqlExpression condition = j.GetCondition();
			if (k == JoinType.INNER && condition != null) {
				List<SqlExpression> parts = StatementModifier.Conjuncts(condition);
				moved.AddRange(parts.Where(p => !IsEqui(p)));
				condition = StatementModifier.And(parts.Where(IsEqui));
				if (condition == null) k = JoinType.CROSS;
			}
			return new SqlJoin(left, right, k, condition);
		}
	}

	/// <summary>
	/// FullOuterJoin: a FULL JOIN could only be rewritten as a LEFT JOIN united with the unmatched right rows, and the
	/// tree has no UNION; the query layer runs FULL joins itself, so there is never anything to apply.
	/// </summary>
	internal sealed class FullOuterJoinNormalizer : StatementNormalizer {
		public FullOuterJoinNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.FullOuterJoin, metadata, errors) { }

		protected internal override bool CanApply(SqlStatement statement) { return false; }

		protected internal override void Apply(SqlStatement statement) { }
	}

	/// <summary>SemiAntiJoinIN: a top-level [NOT] EXISTS correlated by one equality becomes [NOT] IN (see SubQueryCriteriaModifier).</summary>
	internal sealed class SemiAntiJoinInNormalizer : StatementNormalizer {
		public SemiAntiJoinInNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.SemiAntiJoinIN, metadata, errors) { }

		protected internal override bool CanApply(SqlStatement statement) { return IsValidQuery(statement); }

		protected internal override void Apply(SqlStatement statement) { new SubQueryCriteriaModifier(Option, null, Errors).Modify(statement, Metadata); }
	}

	/// <summary>SemiAntiJoinEXISTS: a top-level x [NOT] IN (SELECT y ..) becomes [NOT] EXISTS (see SubQueryCriteriaModifier).</summary>
	internal sealed class SemiAntiJoinExistsNormalizer : StatementNormalizer {
		public SemiAntiJoinExistsNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.SemiAntiJoinEXISTS, metadata, errors) { }

		protected internal override bool CanApply(SqlStatement statement) { return IsValidQuery(statement); }

		protected internal override void Apply(SqlStatement statement) { new SubQueryCriteriaModifier(Option, null, Errors).Modify(statement, Metadata); }
	}

	/// <summary>PredictTrue: conditions of the WHERE, HAVING or a join that are known to be TRUE (TRUE, 1 = 1) are dropped.</summary>
	internal sealed class PredictTrueNormalizer : StatementNormalizer {
		public PredictTrueNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.PredictTrue, metadata, errors) { }

		protected internal override bool CanApply(SqlStatement statement) { return IsValidQuery(statement); }

		private static SqlExpression WithoutTrueConditions(SqlExpression e) { return StatementModifier.And(StatementModifier.Conjuncts(e).Where(c => MinimizeCriteriaModifier.Minimize(c) != null)); }

		private static SqlTable Joins(SqlTable t) {
			SqlJoin j = t as SqlJoin;
			return j == null ? t : new SqlJoin(Joins(j.GetLeft()), Joins(j.GetRight()), j.GetJoinType(), WithoutTrueConditions(j.GetCondition()));
		}

		protected internal override void Apply(SqlStatement statement) {
			StatementModifier.Each(statement, Errors, s => {
				SqlQueryStatement q = s as SqlQueryStatement;
				if (q == null) return;
				q.SetCriteria(WithoutTrueConditions(q.GetCriteria()));
				q.SetHaving(WithoutTrueConditions(q.GetHaving()));
				q.SetTable(Joins(q.GetTable()));
			});
		}
	}

	/// <summary>ReplaceOrLogicalOperatorWithInClause: a = 1 OR a = 2 OR a IN (3) becomes a IN (1, 2, 3).</summary>
	internal sealed class OrToInNormalizer : StatementNormalizer {
		public OrToInNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.ReplaceOrLogicalOperatorWithInClause, metadata, errors) { }

		protected internal override bool CanApply(SqlStatement statement) { return IsValidQuery(statement) && statement.GetCriteria() != null; }

		protected internal override void Apply(SqlStatement statement) {
			StatementModifier.Each(statement, Errors, s => s.SetCriteria(StatementModifier.Map(s.GetCriteria(), Merge)));
		}

		private static void Disjuncts(SqlExpression e, List<SqlExpression> list) {
			SqlLogicalCriteria l = e as SqlLogicalCriteria;
			if (l == null || l.GetOperator() != SqlLogicalType.OR) list.Add(e);
			else {
				Disjuncts(l.GetLeft(), list);
				Disjuncts(l.GetRight(), list);
			}
		}

		/// <summary>The column and values of a = constant or a IN (constants), or null.</summary>
		private static SqlGeneralColumn Test(SqlExpression e, out IEnumerable<SqlExpression> values) {
			values = null;
			SqlComparisonCriteria c = e as SqlComparisonCriteria;
			if (c != null && c.GetOperator() == SqlComparisonType.EQUAL && StatementModifier.Ref(c.GetLeft()) != null && c.GetRight() is SqlConstantColumn) values = new[] { c.GetRight() };
			SqlInCriteria i = e as SqlInCriteria;
			if (i != null && !i.IsNot() && i.GetValues() != null && StatementModifier.Ref(i.GetExpression()) != null && i.GetValues().All(v => v is SqlConstantColumn)) values = i.GetValues();
			return values == null ? null : StatementModifier.Ref(c != null ? c.GetLeft() : i.GetExpression());
		}

		private static SqlExpression Merge(SqlExpression e) {
			SqlLogicalCriteria l = e as SqlLogicalCriteria;
			if (l == null || l.GetOperator() != SqlLogicalType.OR) return e;
			List<SqlExpression> parts = new List<SqlExpression>(), result = new List<SqlExpression>();
			Disjuncts(e, parts);
			Dictionary<string, SqlInCriteria> lists = new Dictionary<string, SqlInCriteria>(StringComparer.OrdinalIgnoreCase);
			foreach (SqlExpression p in parts) {
				IEnumerable<SqlExpression> values;
				SqlGeneralColumn column = Test(p, out values);
				SqlInCriteria known;
				if (column == null) result.Add(p);
				else if (lists.TryGetValue(column.ToString(), out known)) foreach (SqlExpression v in values) known.GetValues().Add(v);
				else {
					known = new SqlInCriteria(column, new SqlCollection<SqlExpression>(values), false);
					lists[column.ToString()] = known;
					result.Add(known);
				}
			}
			if (result.Count == parts.Count) return e;
			SqlExpression or = null;
			foreach (SqlExpression p in result) or = or == null ? p : new SqlLogicalCriteria(SqlLogicalType.OR, or, p);
			return or;
		}
	}

	/// <summary>DummyTable: SELECT .. FROM DUAL reads no table: the query layer evaluates it once without FROM.</summary>
	internal sealed class DummyTableNormalizer : StatementNormalizer {
		public DummyTableNormalizer(IList<Exception> errors) : base(NormalizationOptions.DummyTable, null, errors) { }

		private static bool IsDual(SqlTable t) { return t != null && t.IsSourceTable() && t.GetCatalog() == null && t.GetSchema() == null && EngineUtil.EqualsIgnoreCase(t.GetName(), "DUAL"); }

		protected internal override bool CanApply(SqlStatement statement) { return statement is SqlSelectStatement && StatementModifier.Nested(statement).Any(s => IsDual(s.GetTable())); }

		protected internal override void Apply(SqlStatement statement) {
			StatementModifier.Each(statement, Errors, s => { if (s is SqlSelectStatement && IsDual(s.GetTable())) s.SetTable(null); });
		}
	}
}

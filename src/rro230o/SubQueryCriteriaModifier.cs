// SubQueryCriteriaModifier: the modifier of WHERE criteria with sub-queries: their plain form, or semi/anti joins written as IN or as EXISTS.
using System;
using System.Collections.Generic;
using System.Linq;
using EvdeFen.Sql;

namespace rro230o {
	/// <summary>
	/// CriteriaWithSubQuery: a sub-query compared on the left moves to the right, and what an EXISTS or IN sub-query
	/// selects or sorts that cannot change its answer is dropped. SemiAntiJoinEXISTS: a top-level x [NOT] IN (SELECT y ..)
	/// becomes [NOT] EXISTS (SELECT y .. AND y = x). SemiAntiJoinIN: a top-level [NOT] EXISTS (.. WHERE .. AND i = o),
	/// o of the outer query, becomes o [NOT] IN (SELECT i ..). NULLs give the same rows both ways.
	/// </summary>
	class SubQueryCriteriaModifier : StatementModifier {
		private readonly NormalizationOptions option;

		public SubQueryCriteriaModifier(NormalizationOptions option, StatementModifier inner, IList<Exception> errors) : base(inner, errors) { this.option = option; }

		protected override void ModifyStatement(SqlStatement statement, IDataMetadata metadata) {
			SqlQueryStatement q = statement as SqlQueryStatement;
			if (q == null) return;
			if (option == NormalizationOptions.CriteriaWithSubQuery) {
				q.SetCriteria(Map(q.GetCriteria(), Plain));
				if (q.GetHaving() != null) q.SetHaving(Map(q.GetHaving(), Plain));
			} else {
				q.SetCriteria(And(Conjuncts(q.GetCriteria()).Select(c => option == NormalizationOptions.SemiAntiJoinEXISTS ? ToExists(c) : ToIn(c, metadata))));
			}
		}

		private static readonly SqlComparisonType[] mirror = {
			SqlComparisonType.EQUAL, SqlComparisonType.NOT_EQUAL, SqlComparisonType.GREATER, SqlComparisonType.GREATER_EQUAL,
			SqlComparisonType.LESS, SqlComparisonType.LESS_EQUAL, SqlComparisonType.LIKE, SqlComparisonType.NOT_LIKE
		};

		internal static SqlComparisonType Mirror(SqlComparisonType op) { return mirror[(int)op]; }

		private static bool Simple(SqlSelectStatement s) {
			return s.GetGroupBy().Size() == 0 && s.GetHaving() == null && s.GetLimit() < 0 && s.GetOffset() < 0 && !s.GetColumns().Any(HasAggregate);
		}

		private static SqlExpression Plain(SqlExpression e) {
			SqlComparisonCriteria c = e as SqlComparisonCriteria;
			if (c != null && c.GetLeft() is SqlSubQueryColumn && !(c.GetRight() is SqlSubQueryColumn) && c.GetOperator() < SqlComparisonType.LIKE)
				return new SqlComparisonCriteria(c.GetRight(), Mirror(c.GetOperator()), c.GetLeft());
			SqlSelectStatement s = e is SqlExistsCriteria || e is SqlInCriteria ? SubQuery(e) : null;
			if (s != null && s.GetLimit() < 0 && s.GetOffset() < 0) {
				s.SetOrderBy(null);
				if (e is SqlExistsCriteria && Simple(s) && !s.IsDistinct())
					s.SetColumns(new SqlCollection<SqlColumn> { new SqlConstantColumn(new SqlValue(SqlValueType.NUMBER, "1")) });
			}
			return e;
		}

		/// <summary>True when every column an expression reads names a table the sub-query does not have.</summary>
		private static bool Outer(SqlExpression e, SqlSelectStatement sub) {
			List<string> inner = Leaves(sub.GetTable()).Select(Name).ToList();
			bool outer = !HasSubQuery(e);
			Visit(e, x => {
				SqlGeneralColumn r = Ref(x);
				if (r != null && (r.GetTable() == null || inner.Any(n => EngineUtil.EqualsIgnoreCase(n, Name(r.GetTable()))))) outer = false;
			});
			return outer && Any(e, x => Ref(x) != null);
		}

		private static SqlExpression ToExists(SqlExpression c) {
			SqlInCriteria i = c as SqlInCriteria;
			SqlSelectStatement s = i == null ? null : i.GetQuery();
			if (s == null || !Simple(s) || s.GetColumns().Size() != 1 || s.GetColumns().Get(0) is SqlWildcardColumn || !Outer(i.GetExpression(), s)) return c;
			SqlExpression y = Copy(s.GetColumns().Get(0)), x = i.GetExpression();
			s.SetCriteria(And(Conjuncts(s.GetCriteria()).Concat(new[] { new SqlComparisonCriteria(y, SqlComparisonType.EQUAL, x) })));
			if (!i.IsNot()) return new SqlExistsCriteria(s);
			return new SqlLogicalCriteria(SqlLogicalType.AND, new SqlIsNullCriteria(Copy(x), true), new SqlNotCriteria(new SqlExistsCriteria(s)));
		}

		private static SqlExpression ToIn(SqlExpression c, IDataMetadata metadata) {
			bool not = c is SqlNotCriteria;
			SqlExistsCriteria e = (not ? ((SqlNotCriteria)c).GetInner() : c) as SqlExistsCriteria;
			SqlSelectStatement s = e == null ? null : e.GetQuery();
			if (s == null || !Simple(s)) return c;
			List<SqlExpression> where = Conjuncts(s.GetCriteria());
			foreach (SqlComparisonCriteria eq in where.OfType<SqlComparisonCriteria>().Where(x => x.GetOperator() == SqlComparisonType.EQUAL)) {
				for (int side = 0; side < 2; side++) {
					SqlExpression o = side == 0 ? eq.GetLeft() : eq.GetRight(), i = side == 0 ? eq.GetRight() : eq.GetLeft();
					List<SqlTable> reads = Reads(s, i, metadata);
					if (!Outer(o, s) || reads == null || reads.Count == 0) continue;
					where.Remove(eq);
					s.SetCriteria(And(where));
					s.SetColumns(new SqlCollection<SqlColumn> { AsColumn(i, null) });
					s.SetDistinct(false);
					s.SetOrderBy(null);
					if (!not) return new SqlInCriteria(o, s, false);
					return new SqlLogicalCriteria(SqlLogicalType.OR, new SqlIsNullCriteria(Copy(o), false), new SqlInCriteria(o, s, true));
				}
			}
			return c;
		}
	}
}

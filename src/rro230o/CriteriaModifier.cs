// The modifiers that rewrite through a SqlParser's statement: CriteriaModifier (criteria), NotCriteriaModifier (NOT), FormulaAliasModifier (formula aliases), MinimizeCriteriaModifier (minimal criteria), ConstantOperationModifier (constant operations).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvdeFen.Sql;

namespace rro230o {
	/// <summary>Puts the column first in a comparison with a constant: 'Ann' = a becomes a = 'Ann', 5 &lt; a becomes a &gt; 5.</summary>
	class CriteriaModifier {
		public void Modify(SqlParser parser) {
			foreach (SqlQueryStatement q in StatementModifier.Nested(parser.GetStatement()).OfType<SqlQueryStatement>()) {
				q.SetCriteria(StatementModifier.Map(q.GetCriteria(), Swap));
				q.SetHaving(StatementModifier.Map(q.GetHaving(), Swap));
				q.SetTable(StatementModifier.MapJoins(q.GetTable(), Swap));
			}
		}

		private static SqlExpression Swap(SqlExpression e) {
			SqlComparisonCriteria c = e as SqlComparisonCriteria;
			if (c == null || c.GetOperator() >= SqlComparisonType.LIKE || !(c.GetLeft() is SqlConstantColumn) || c.GetRight() is SqlConstantColumn) return e;
			return new SqlComparisonCriteria(c.GetRight(), SubQueryCriteriaModifier.Mirror(c.GetOperator()), c.GetLeft());
		}
	}

	/// <summary>Removes NOT from criteria: it moves down through AND and OR (De Morgan) and turns each test into its opposite.</summary>
	class NotCriteriaModifier {
		public void Modify(SqlParser parser) {
			foreach (SqlQueryStatement q in StatementModifier.Nested(parser.GetStatement()).OfType<SqlQueryStatement>()) {
				q.SetCriteria(Push(q.GetCriteria(), false));
				q.SetHaving(Push(q.GetHaving(), false));
				q.SetTable(StatementModifier.MapJoins(q.GetTable(), e => e is SqlLogicalCriteria || e is SqlNotCriteria ? Push(e, false) : e));
			}
		}

		private static readonly SqlComparisonType[] opposite = {
			SqlComparisonType.NOT_EQUAL, SqlComparisonType.EQUAL, SqlComparisonType.GREATER_EQUAL, SqlComparisonType.GREATER,
			SqlComparisonType.LESS_EQUAL, SqlComparisonType.LESS, SqlComparisonType.NOT_LIKE, SqlComparisonType.LIKE
		};

		internal static SqlExpression Push(SqlExpression e, bool negate) {
			if (e is SqlNotCriteria) return Push(((SqlNotCriteria)e).GetInner(), !negate);
			SqlLogicalCriteria l = e as SqlLogicalCriteria;
			if (l != null) {
				SqlLogicalType op = !negate ? l.GetOperator() : l.GetOperator() == SqlLogicalType.AND ? SqlLogicalType.OR : SqlLogicalType.AND;
				return new SqlLogicalCriteria(op, Push(l.GetLeft(), negate), Push(l.GetRight(), negate));
			}
			if (!negate || e == null) return e;
			SqlComparisonCriteria c = e as SqlComparisonCriteria;
			if (c != null) return new SqlComparisonCriteria(c.GetLeft(), opposite[(int)c.GetOperator()], c.GetRight());
			SqlInCriteria i = e as SqlInCriteria;
			if (i != null) return i.GetQuery() != null ? new SqlInCriteria(i.GetExpression(), i.GetQuery(), !i.IsNot()) : new SqlInCriteria(i.GetExpression(), i.GetValues(), !i.IsNot());
			SqlBetweenCriteria b = e as SqlBetweenCriteria;
			if (b != null) return new SqlBetweenCriteria(b.GetExpression(), b.GetLow(), b.GetHigh(), !b.IsNot());
			SqlIsNullCriteria n = e as SqlIsNullCriteria;
			if (n != null) return new SqlIsNullCriteria(n.GetExpression(), !n.IsNot());
			return new SqlNotCriteria(e);
		}
	}

	/// <summary>
	/// A WHERE or HAVING column that names the alias of a formula in the select list reads that formula (an aggregate only
	/// in HAVING). A formula that itself reads a column of that name, or a WHERE whose table has a column of that name, keeps
	/// the name for the column.
	/// </summary>
	class FormulaAliasModifier {
		private readonly IDataMetadata metadata;

		public FormulaAliasModifier(IDataMetadata metadata) { this.metadata = metadata; }

		public void Modify(SqlParser parser) {
			foreach (SqlSelectStatement q in StatementModifier.Nested(parser.GetStatement()).OfType<SqlSelectStatement>()) {
				q.SetCriteria(Replace(q, q.GetCriteria(), false));
				q.SetHaving(Replace(q, q.GetHaving(), true));
			}
		}

		private SqlExpression Replace(SqlSelectStatement q, SqlExpression e, bool aggregates) {
			return StatementModifier.Map(e, x => {
				SqlGeneralColumn r = StatementModifier.Ref(x);
				if (r == null || r.GetTable() != null) return x;
				SqlColumn item = q.GetColumns().FirstOrDefault(c => !(c is SqlWildcardColumn) && StatementModifier.Ref(c) == null && EngineUtil.EqualsIgnoreCase(c.GetAlias(), r.GetColumnName()));
				if (item == null || (!aggregates && StatementModifier.HasAggregate(item)) || StatementModifier.Any(item, y => StatementModifier.Ref(y) != null && EngineUtil.EqualsIgnoreCase(StatementModifier.Ref(y).GetColumnName(), r.GetColumnName()))) return x;
				if (!aggregates && StatementModifier.IsSource(q, r.GetColumnName(), metadata) != false) return x;
				return StatementModifier.Copy(item);
			});
		}
	}

	/// <summary>
	/// Makes criteria minimal: comparisons of two numbers become TRUE or FALSE, TRUE and FALSE fold out of AND and OR,
	/// a repeated condition of an AND goes, and a WHERE or HAVING that is always TRUE goes.
	/// </summary>
	class MinimizeCriteriaModifier {
		public void Modify(SqlParser parser) {
			foreach (SqlQueryStatement q in StatementModifier.Nested(parser.GetStatement()).OfType<SqlQueryStatement>()) {
				q.SetCriteria(Minimize(q.GetCriteria()));
				q.SetHaving(Minimize(q.GetHaving()));
			}
		}

		private static decimal? Number(SqlExpression e) {
			decimal d;
			SqlConstantColumn c = e as SqlConstantColumn;
			return c != null && c.GetValue().GetValueType() == SqlValueType.NUMBER && decimal.TryParse(c.GetValue().GetValueAsString(""), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : (decimal?)null;
		}

		private static bool? Bool(SqlExpression e) {
			SqlConstantColumn c = e as SqlConstantColumn;
			return c != null && c.GetValue().GetValueType() == SqlValueType.BOOLEAN ? (bool)c.GetValue().GetOriginalValue() : (bool?)null;
		}

		private static SqlExpression Fold(SqlExpression e) {
			SqlComparisonCriteria c = e as SqlComparisonCriteria;
			if (c != null && c.GetOperator() < SqlComparisonType.LIKE && Number(c.GetLeft()) != null && Number(c.GetRight()) != null) {
				int k = Number(c.GetLeft()).Value.CompareTo(Number(c.GetRight()).Value);
				bool[] results = { k == 0, k != 0, k < 0, k <= 0, k > 0, k >= 0 };
				return StatementModifier.Literal(results[(int)c.GetOperator()]);
			}
			SqlLogicalCriteria l = e as SqlLogicalCriteria;
			if (l == null) return e;
			bool and = l.GetOperator() == SqlLogicalType.AND;
			bool? a = Bool(l.GetLeft()), b = Bool(l.GetRight());
			if (a == and) return l.GetRight();
			if (b == and) return l.GetLeft();
			if (a == !and || b == !and) return StatementModifier.Literal(!and);
			return e;
		}

		/// <summary>The minimal form of a WHERE or HAVING; null when it is always TRUE.</summary>
		internal static SqlExpression Minimize(SqlExpression e) {
			List<SqlExpression> kept = new List<SqlExpression>();
			List<string> seen = new List<string>();
			foreach (SqlExpression c in StatementModifier.Conjuncts(StatementModifier.Map(e, Fold))) {
				string text = c.ToString();
				bool plain = !StatementModifier.Any(c, x => x is SqlFormulaColumn) && !StatementModifier.HasSubQuery(c);
				if (Bool(c) == true || (plain && seen.Contains(text))) continue;
				seen.Add(text);
				kept.Add(c);
			}
			return StatementModifier.And(kept);
		}
	}

	/// <summary>Works out operations on constants (1 + 2, 'a' || 'b', -(3)) once; one that fails is left for the query to report.</summary>
	class ConstantOperationModifier {
		public void Modify(SqlParser parser) {
			foreach (SqlStatement s in StatementModifier.Nested(parser.GetStatement())) {
				StatementModifier.MapColumns(s, Fold);
				s.SetCriteria(StatementModifier.Map(s.GetCriteria(), Fold));
				s.SetTable(StatementModifier.MapJoins(s.GetTable(), Fold));
				SqlQueryStatement q = s as SqlQueryStatement;
				if (q != null) q.SetHaving(StatementModifier.Map(q.GetHaving(), Fold));
				SqlUpdateStatement u = s as SqlUpdateStatement;
				if (u != null) u.SetValues(new SqlCollection<SqlExpression>(u.GetValues().Select(v => StatementModifier.Map(v, Fold))));
			}
		}

		private static SqlExpression Fold(SqlExpression e) {
			SqlOperationExpression o = e as SqlOperationExpression;
			if (o == null || !StatementModifier.IsConstant(o.GetRight()) || !(o.IsUnary() || StatementModifier.IsConstant(o.GetLeft()))) return e;
			try {
				SqlValue left = o.IsUnary() ? null : ((SqlConstantColumn)o.GetLeft()).GetValue();
				return new SqlConstantColumn(SqlOperationExpression.Evaluate(o.GetOperator(), left, ((SqlConstantColumn)o.GetRight()).GetValue()), o.GetAlias());
			} catch (Exception) {
				return e;
			}
		}
	}
}

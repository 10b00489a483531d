// The column and alias normalizers SqlNormalizer adds by option (DistinctNormalizer, CountDistinctNormalizer, FunctionSubstituteNormalizer, RemoveDistinctIfColumnUniqueNormalizer, StrExprOrderByNormalizer, WrapSubExprNormalizer, ConcatFlattenNormalizer, ExpandAsteriskNormalizer, AnonymousAliasNormalizer, ReplaceAliasNormalizer, ReplaceByAliasNormalizer, ResolveObjectNamesNormalizer, AnnotateTableNameNormalizer, ReplaceAliasInProjectionNormalizer), FunctionSynonyms and NormalizationTrace.
using System;
using System.Collections.Generic;
using System.Linq;
using EvdeFen.Sql;

namespace rro230o {
	/// <summary>The normalization trace switch: when set, SqlNormalizer prints the statement after each step.</summary>
	static class NormalizationTrace {
		internal static bool Enabled = false;
	}

	/// <summary>A function substitution mode: the synonyms it renames to the name the function registry knows.</summary>
	sealed class FunctionSynonyms {
		private readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		private FunctionSynonyms(string pairs) {
			foreach (string pair in pairs.Split(',')) names[pair.Split('=')[0]] = pair.Split('=')[1];
		}

		/// <summary>Core: the synonyms of the core SQL functions; Full: those and the common vendor ones.</summary>
		internal static readonly FunctionSynonyms Core = new FunctionSynonyms("CHARACTER_LENGTH=CHAR_LENGTH,LCASE=LOWER,UCASE=UPPER,SUBSTR=SUBSTRING");
		internal static readonly FunctionSynonyms Full = new FunctionSynonyms("CHARACTER_LENGTH=CHAR_LENGTH,LCASE=LOWER,UCASE=UPPER,SUBSTR=SUBSTRING,LENGTH=LEN,NOW=GETDATE,SYSDATE=GETDATE,POW=POWER,CURDATE=CURRENT_DATE,CURTIME=CURRENT_TIME,UTC_TIMESTAMP=GETUTCDATE");

		/// <summary>The registered name a function is called by, or null when it needs none.</summary>
		internal string Substitute(string name) {
			string target;
			IFunction unused;
			return names.TryGetValue(name, out target) && !FunctionRegistry.GetFunctions().TryGetValue(name, out unused) && FunctionRegistry.GetFunctions().TryGetValue(target, out unused) ? target : null;
		}
	}

	/// <summary>Shared run of the column normalizers: each query of the statement, innermost first.</summary>
	internal abstract class SelectNormalizer : StatementNormalizer {
		protected SelectNormalizer(NormalizationOptions option, IDataMetadata metadata, IList<Exception> errors) : base(option, metadata, errors) { }

		protected internal override bool CanApply(SqlStatement statement) { return IsValidQuery(statement); }

		protected internal override void Apply(SqlStatement statement) {
			StatementModifier.Each(statement, Errors, s => { if (s is SqlSelectStatement) Change((SqlSelectStatement)s); });
		}

		protected abstract void Change(SqlSelectStatement q);

		/// <summary>Applies a change to every clause of a query.</summary>
		protected static void MapAll(SqlSelectStatement q, Func<SqlExpression, SqlExpression> change) {
			StatementModifier.MapColumns(q, change);
			q.SetCriteria(StatementModifier.Map(q.GetCriteria(), change));
			q.SetTable(StatementModifier.MapJoins(q.GetTable(), change));
			StatementModifier.MapGroupBy(q, change);
			q.SetHaving(StatementModifier.Map(q.GetHaving(), change));
			StatementModifier.MapOrderBy(q, change);
		}
	}

	/// <summary>Distinct: SELECT DISTINCT columns becomes SELECT columns GROUP BY columns, when it sorts only by them.</summary>
	internal sealed class DistinctNormalizer : SelectNormalizer {
		public DistinctNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.Distinct, metadata, errors) { }

		protected override void Change(SqlSelectStatement q) {
			SqlCollection<SqlColumn> columns = q.GetColumns();
			if (!q.IsDistinct() || q.GetGroupBy().Size() > 0 || q.GetHaving() != null || columns.Any(c => c is SqlWildcardColumn || StatementModifier.HasAggregate(c))) return;
			List<string> texts = columns.Select(c => StatementModifier.Copy(c).ToString()).ToList();
			if (!q.GetOrderBy().All(o => o.GetExpression() is SqlConstantColumn || texts.Contains(o.GetExpression().ToString())
				|| (StatementModifier.Ref(o.GetExpression()) != null && columns.Any(c => EngineUtil.EqualsIgnoreCase(c.GetAlias(), StatementModifier.Ref(o.GetExpression()).GetColumnName()))))) return;
			q.SetGroupBy(new SqlCollection<SqlExpression>(columns.Select(StatementModifier.Copy)));
			q.SetDistinct(false);
		}
	}

	/// <summary>Count_Distinct: SELECT COUNT(DISTINCT x) FROM .. becomes SELECT COUNT(value) FROM (SELECT DISTINCT x AS value FROM ..).</summary>
	internal sealed class CountDistinctNormalizer : SelectNormalizer {
		public CountDistinctNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.Count_Distinct, metadata, errors) { }

		protected override void Change(SqlSelectStatement q) {
			SqlFormulaColumn count = q.GetColumns().Size() == 1 ? q.GetColumns().Get(0) as SqlFormulaColumn : null;
			if (count == null || !count.IsDistinct() || !EngineUtil.EqualsIgnoreCase(count.GetFunctionName(), "COUNT") || count.GetParameters().Size() != 1 || count.GetOverClause() != null
				|| q.GetTable() == null || q.GetGroupBy().Size() > 0 || q.GetHaving() != null) return;
			SqlSelectStatement inner = new SqlSelectStatement();
			inner.SetDistinct(true);
			inner.GetColumns().Add(StatementModifier.AsColumn(StatementModifier.Copy(count.GetParameters().Get(0)), "value"));
			inner.SetTable(q.GetTable());
			inner.SetCriteria(q.GetCriteria());
			SqlCollection<SqlExpression> value = new SqlCollection<SqlExpression> { new SqlGeneralColumn(null, "value", null, null) };
			q.SetColumns(new SqlCollection<SqlColumn> { new SqlFormulaColumn("COUNT", StatementModifier.Label(count, 1), value, null) });
			q.SetTable(new SqlTable(inner, "T_distinct"));
			q.SetCriteria(null);
		}
	}

	/// <summary>FunctionSubstitute / CoreFunctionSubstitute: functions called by a synonym are called by the name the registry knows.</summary>
	internal sealed class FunctionSubstituteNormalizer : SelectNormalizer {
		private readonly FunctionSynonyms mode;

		public FunctionSubstituteNormalizer(NormalizationOptions option, IDataMetadata metadata, IList<Exception> errors, FunctionSynonyms mode) : base(option, metadata, errors) { this.mode = mode; }

		protected internal override bool CanApply(SqlStatement statement) {
			return IsValidQuery(statement) && StatementModifier.Nested(statement).Any(s => StatementModifier.Clauses(s).Any(e => StatementModifier.Any(e, x => x is SqlFormulaColumn && mode.Substitute(((SqlFormulaColumn)x).GetFunctionName()) != null)));
		}

		protected override void Change(SqlSelectStatement q) {
			MapAll(q, e => {
				SqlFormulaColumn f = e as SqlFormulaColumn;
				string name = f == null ? null : mode.Substitute(f.GetFunctionName());
				if (name == null) return e;
				SqlFormulaColumn r = new SqlFormulaColumn(name, f.GetAlias(), f.GetParameters(), f.GetOverClause());
				r.SetDistinct(f.IsDistinct());
				return r;
			});
		}
	}

	/// <summary>RemoveDistinctIfColumnUnique: DISTINCT goes from a query of one table that selects a key column of it.</summary>
	internal sealed class RemoveDistinctIfColumnUniqueNormalizer : SelectNormalizer {
		public RemoveDistinctIfColumnUniqueNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.RemoveDistinctIfColumnUnique, metadata, errors) { }

		protected override void Change(SqlSelectStatement q) {
			SqlTable t = q.GetTable();
			if (!q.IsDistinct() || t == null || !t.IsSourceTable() || q.GetGroupBy().Size() > 0 || Metadata == null) return;
			ColumnInfo[] columns = Metadata.GetColumns(t.GetCatalog(), t.GetSchema(), t.GetName());
			if (columns != null && q.GetColumns().Any(c => StatementModifier.Ref(c) != null && columns.Any(k => k.IsKey() && EngineUtil.EqualsIgnoreCase(k.GetColumnName(), c.GetColumnName()))))
				q.SetDistinct(false);
		}
	}

	/// <summary>StrExprOrderBy: sorting by a constant that is not a column position (a string, NULL, TRUE) sorts nothing and goes.</summary>
	internal sealed class StrExprOrderByNormalizer : SelectNormalizer {
		public StrExprOrderByNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.StrExprOrderBy, metadata, errors) { }

		protected override void Change(SqlSelectStatement q) {
			q.SetOrderBy(new SqlCollection<SqlOrderSpec>(q.GetOrderBy().Where(o => !StatementModifier.IsConstant(o.GetExpression())
				|| ((SqlConstantColumn)o.GetExpression()).GetValue().GetValueType() == SqlValueType.NUMBER)));
		}
	}

	/// <summary>
	/// WrapSubExpr: the tree keeps each sub-expression as its own node and the builder writes the parentheses precedence
	/// needs, so there is never a sub-expression left to wrap.
	/// </summary>
	internal sealed class WrapSubExprNormalizer : SelectNormalizer {
		public WrapSubExprNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.WrapSubExpr, metadata, errors) { }

		protected internal override bool CanApply(SqlStatement statement) { return false; }

		protected override void Change(SqlSelectStatement q) { }
	}

	/// <summary>ConcatFlatten: CONCAT(a, CONCAT(b, c)) becomes CONCAT(a, b, c).</summary>
	internal sealed class ConcatFlattenNormalizer : SelectNormalizer {
		public ConcatFlattenNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.ConcatFlatten, metadata, errors) { }

		private static bool IsConcat(SqlExpression e) {
			SqlFormulaColumn f = e as SqlFormulaColumn;
			return f != null && EngineUtil.EqualsIgnoreCase(f.GetFunctionName(), "CONCAT") && f.GetOverClause() == null && !f.IsDistinct();
		}

		protected override void Change(SqlSelectStatement q) {
			MapAll(q, e => {
				if (!IsConcat(e) || !((SqlFormulaColumn)e).GetParameters().Any(IsConcat)) return e;
				SqlFormulaColumn f = (SqlFormulaColumn)e;
				SqlCollection<SqlExpression> args = new SqlCollection<SqlExpression>(f.GetParameters().SelectMany(p => IsConcat(p) ? ((SqlFormulaColumn)p).GetParameters() : (IEnumerable<SqlExpression>)new[] { p }));
				return new SqlFormulaColumn(f.GetFunctionName(), f.GetAlias(), args, null);
			});
		}
	}

	/// <summary>ExpandAsterisk: * and t.* become the columns of the tables, when they are all known.</summary>
	internal sealed class ExpandAsteriskNormalizer : SelectNormalizer {
		public ExpandAsteriskNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.ExpandAsterisk, metadata, errors) { }

		protected override void Change(SqlSelectStatement q) {
			List<SqlTable> leaves = StatementModifier.Leaves(q.GetTable());
			SqlCollection<SqlColumn> columns = new SqlCollection<SqlColumn>();
			foreach (SqlColumn c in q.GetColumns()) {
				if (!(c is SqlWildcardColumn)) {
					columns.Add(c);
					continue;
				}
				foreach (SqlTable t in leaves.Where(x => c.GetTable() == null || EngineUtil.EqualsIgnoreCase(StatementModifier.Name(c.GetTable()), StatementModifier.Name(x)))) {
					List<string> names = StatementModifier.Columns(t, Metadata);
					if (names == null || (EngineUtil.IsEmpty(StatementModifier.Name(t)) && leaves.Count > 1)) return;
					foreach (string name in names) columns.Add(new SqlGeneralColumn(EngineUtil.IsEmpty(StatementModifier.Name(t)) ? null : new SqlTable(StatementModifier.Name(t)), name, null, null));
				}
			}
			q.SetColumns(columns);
		}
	}

	/// <summary>AnonymousAlias: a select-list expression without a name gets the one the query layer shows for it (UPPER, Expr2).</summary>
	internal sealed class AnonymousAliasNormalizer : SelectNormalizer {
		public AnonymousAliasNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.AnonymousAlias, metadata, errors) { }

		protected override void Change(SqlSelectStatement q) {
			for (int index = 0; index < q.GetColumns().Size(); index++) {
				SqlColumn c = q.GetColumns().Get(index);
				if (c is SqlWildcardColumn) return;
				if (EngineUtil.IsEmpty(c.GetAlias()) && StatementModifier.Ref(c) == null) c.SetAlias(StatementModifier.Label(c, index + 1));
			}
		}
	}

	/// <summary>
	/// ReplaceAliasInGroupBy / ReplaceAliasInOrderBy: a column named by a select-list alias reads that column's
	/// expression. In ORDER BY the alias comes first, as SQL has it; in GROUP BY only a name no table has is an alias,
	/// and an aggregate cannot be grouped.
	/// </summary>
	internal sealed class ReplaceAliasNormalizer : SelectNormalizer {
		public ReplaceAliasNormalizer(IDataMetadata metadata, IList<Exception> errors, NormalizationOptions option) : base(option, metadata, errors) { }

		protected override void Change(SqlSelectStatement q) {
			bool group = Option == NormalizationOptions.ReplaceAliasInGroupBy;
			Func<SqlExpression, SqlExpression> replace = x => {
				SqlGeneralColumn r = StatementModifier.Ref(x);
				if (r == null || r.GetTable() != null) return x;
				SqlColumn item = q.GetColumns().FirstOrDefault(c => !(c is SqlWildcardColumn) && EngineUtil.EqualsIgnoreCase(c.GetAlias(), r.GetColumnName()));
				SqlGeneralColumn same = item == null ? null : StatementModifier.Ref(item);
				if (item == null || (same != null && same.GetTable() == null && EngineUtil.EqualsIgnoreCase(same.GetColumnName(), r.GetColumnName()))) return x;
				if (group && (StatementModifier.HasAggregate(item) || StatementModifier.IsSource(q, r.GetColumnName(), Metadata) != false)) return x;
				return StatementModifier.Copy(item);
			};
			if (group) q.SetGroupBy(new SqlCollection<SqlExpression>(q.GetGroupBy().Select(e => StatementModifier.Map(e, replace))));
			else q.SetOrderBy(new SqlCollection<SqlOrderSpec>(q.GetOrderBy().Select(o => new SqlOrderSpec(StatementModifier.Map(o.GetExpression(), replace), o.IsDescending()))));
		}
	}

	/// <summary>ReplaceByAliasInGroupBy / ReplaceByAliasInOrderBy: an entry written as an aliased select-list expression names the alias.</summary>
	internal sealed class ReplaceByAliasNormalizer : SelectNormalizer {
		public ReplaceByAliasNormalizer(IDataMetadata metadata, IList<Exception> errors, NormalizationOptions option) : base(option, metadata, errors) { }

		protected override void Change(SqlSelectStatement q) {
			Func<SqlExpression, SqlExpression> byAlias = e => {
				SqlColumn item = q.GetColumns().FirstOrDefault(c => !EngineUtil.IsEmpty(c.GetAlias()) && !(c is SqlWildcardColumn) && EngineUtil.EqualsIgnoreCase(StatementModifier.Copy(c).ToString(), e.ToString()));
				return item == null ? e : new SqlGeneralColumn(null, item.GetAlias(), null, null);
			};
			if (Option == NormalizationOptions.ReplaceByAliasInGroupBy) q.SetGroupBy(new SqlCollection<SqlExpression>(q.GetGroupBy().Select(byAlias)));
			else q.SetOrderBy(new SqlCollection<SqlOrderSpec>(q.GetOrderBy().Select(o => new SqlOrderSpec(byAlias(o.GetExpression()), o.IsDescending()))));
		}
	}

	/// <summary>ResolveObjectNames: a column is written as its table defines it (the case of its name).</summary>
	internal sealed class ResolveObjectNamesNormalizer : SelectNormalizer {
		public ResolveObjectNamesNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.ResolveObjectNames, metadata, errors) { }

		protected override void Change(SqlSelectStatement q) {
			MapAll(q, x => {
				SqlGeneralColumn r = StatementModifier.Ref(x);
				SqlTable owner = r == null ? null : StatementModifier.Owner(q, r, Metadata);
				List<string> names = owner == null ? null : StatementModifier.Columns(owner, Metadata);
				string name = names == null ? null : names.FirstOrDefault(n => EngineUtil.EqualsIgnoreCase(n, r.GetColumnName()));
				return name == null || name == r.GetColumnName() ? x : new SqlGeneralColumn(r.GetTable(), name, r.GetAlias(), null);
			});
		}
	}

	/// <summary>AnnotateTableName (ResolveSingleTableNames): in a query of one named table, each of its columns is qualified by it.</summary>
	internal sealed class AnnotateTableNameNormalizer : SelectNormalizer {
		public AnnotateTableNameNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.AnnotateTableName, metadata, errors) { }

		protected override void Change(SqlSelectStatement q) {
			SqlTable t = q.GetTable();
			if (t == null || t is SqlJoin || EngineUtil.IsEmpty(StatementModifier.Name(t))) return;
			Func<SqlExpression, SqlExpression> annotate = x => {
				SqlGeneralColumn r = StatementModifier.Ref(x);
				if (r == null || r.GetTable() != null || StatementModifier.IsSource(q, r.GetColumnName(), Metadata) != true) return x;
				return new SqlGeneralColumn(new SqlTable(StatementModifier.Name(t)), r.GetColumnName(), r.GetAlias(), null);
			};
			StatementModifier.MapColumns(q, annotate);
			q.SetCriteria(StatementModifier.Map(q.GetCriteria(), annotate));
			StatementModifier.MapGroupBy(q, annotate);
		}
	}

	/// <summary>ReplaceAliasInProjection: a select-list expression that names an earlier column's alias reads that column's expression.</summary>
	internal sealed class ReplaceAliasInProjectionNormalizer : SelectNormalizer {
		public ReplaceAliasInProjectionNormalizer(IDataMetadata metadata, IList<Exception> errors) : base(NormalizationOptions.ReplaceAliasInProjection, metadata, errors) { }

		protected override void Change(SqlSelectStatement q) {
			SqlCollection<SqlColumn> columns = q.GetColumns();
			for (int index = 1; index < columns.Size(); index++) {
				int at = index;
				SqlColumn c = columns.Get(index);
				if (c is SqlWildcardColumn) continue;
				SqlExpression r = StatementModifier.Map(c, x => {
					SqlGeneralColumn g = StatementModifier.Ref(x);
					SqlColumn item = g == null || g.GetTable() != null ? null : columns.Take(at).FirstOrDefault(p => !(p is SqlWildcardColumn) && EngineUtil.EqualsIgnoreCase(p.GetAlias(), g.GetColumnName()));
					return item == null || StatementModifier.IsSource(q, g.GetColumnName(), Metadata) != false ? x : StatementModifier.Copy(item);
				});
				if (r != c) columns.Set(index, StatementModifier.AsColumn(r, c.GetAlias() ?? StatementModifier.Label(c, index + 1)));
			}
		}
	}
}

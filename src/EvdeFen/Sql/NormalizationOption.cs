// NormalizationOptions (the normalization steps) and NormalizationOption, the set of enabled steps SqlNormalizer reads.
namespace EvdeFen.Sql {
	/// <summary>
	/// Each member's numeric value, from 0 for ImplicitCommaJoin up to 43 for
	/// ReplaceOrLogicalOperatorWithInClause, is its bit position in NormalizationOption's 64-bit
	/// mask. There is room for at most 64 members. Past that, C# masks a ulong shift count to its
	/// low six bits, so a member with value 64 would share bit 0 with ImplicitCommaJoin.
	/// </summary>
	public enum NormalizationOptions {
		ImplicitCommaJoin, ImplicitNaturalJoin, ImplicitCrossJoin, ImplicitInnerJoin, ConcatFlatten, OperationExpression, AnonymousAlias,
		ExpandAsterisk, AppendNestedQueryTableName, RightJoin, NestedJoin, EquiInnerJoin, RemoveDistinctIfColumnUnique, StrExprOrderBy,
		CriteriaWithSubQuery, SemiAntiJoinEXISTS, SemiAntiJoinIN, FormulaAlias, TableExprWithQuery, ConstantColumn, Distinct,
		ReplaceAliasInGroupBy, ReplaceAliasInOrderBy, ReplaceByAliasInGroupBy, ReplaceByAliasInOrderBy, Count_Distinct, CriteriaInJoin,
		PredictTrue, CriteriaWithNot, Criteria, MinimizeCriteria, WrapSubExpr, FixUniqueAlias, UniqueAlias, FunctionSubstitute,
		CoreFunctionSubstitute, ResolveTableAlias, DummyTable, ResolveObjectNames, AnnotateTableName, EmptyGroupBy, FullOuterJoin,
		ReplaceAliasInProjection, ReplaceOrLogicalOperatorWithInClause
	}

	/// <summary>
	/// The enabled steps are kept as a bit mask that is fixed at construction. Because nothing can
	/// change it afterwards, the shared DEFAULT_NORMALIZATIONS instance cannot be altered by its
	/// users. Distinct, ExpandAsterisk and the join steps other than comma, cross, inner and right
	/// are not in that default set, so for example DEFAULT_NORMALIZATIONS.NormalizeDistinct() is
	/// false.
	/// </summary>
	public class NormalizationOption {
		// The steps a client-side engine can always apply safely.
		public static readonly NormalizationOption DEFAULT_NORMALIZATIONS = new NormalizationOption(
			NormalizationOptions.ImplicitCommaJoin, NormalizationOptions.ImplicitCrossJoin, NormalizationOptions.ImplicitInnerJoin,
			NormalizationOptions.RightJoin, NormalizationOptions.CriteriaWithNot, NormalizationOptions.CriteriaWithSubQuery,
			NormalizationOptions.TableExprWithQuery, NormalizationOptions.FormulaAlias, NormalizationOptions.ReplaceAliasInGroupBy,
			NormalizationOptions.ReplaceAliasInOrderBy, NormalizationOptions.EmptyGroupBy, NormalizationOptions.ConstantColumn,
			NormalizationOptions.UniqueAlias, NormalizationOptions.FixUniqueAlias, NormalizationOptions.AnonymousAlias,
			NormalizationOptions.ResolveTableAlias, NormalizationOptions.OperationExpression, NormalizationOptions.MinimizeCriteria,
			NormalizationOptions.Criteria, NormalizationOptions.CriteriaInJoin);

		/// <summary>
		/// Bit n is set when the option whose value is n is enabled. ImplicitCommaJoin (0) is bit
		/// value 1, and RightJoin (9) is bit value 512.
		/// </summary>
		private readonly ulong flags;

		/// <summary>
		/// Each listed option is ORed into the mask, so duplicates are harmless and calling with no
		/// arguments enables nothing. For example, (ImplicitCrossJoin, RightJoin) has values 2 and
		/// 9, giving 4 | 512 = 516. Passing an explicit null array throws NullReferenceException in
		/// the foreach.
		/// </summary>
		public NormalizationOption(params NormalizationOptions[] enabled) {
			foreach (NormalizationOptions o in enabled) flags |= 1UL << (int)o;
		}

		/// <summary>
		/// A single AND against the option's bit gives the answer. A value cast from outside the
		/// enum still shifts by its low six bits, so (NormalizationOptions)64 reads bit 0.
		/// </summary>
		public bool IsEnabled(NormalizationOptions option) { return (flags & (1UL << (int)option)) != 0; }

		/// <summary>
		/// Each accessor below tests exactly one bit through IsEnabled. Most are named after the
		/// member they test, but a few differ, so check the enum member inside the body rather than
		/// trusting the method name.
		/// </summary>
		public bool NormalizeImplicitCommaJoin() { return IsEnabled(NormalizationOptions.ImplicitCommaJoin); }
		public bool NormalizeImplicitNaturalJoin() { return IsEnabled(NormalizationOptions.ImplicitNaturalJoin); }
		public bool NormalizeImplicitCrossJoin() { return IsEnabled(NormalizationOptions.ImplicitCrossJoin); }
		public bool NormalizeImplicitInnerJoin() { return IsEnabled(NormalizationOptions.ImplicitInnerJoin); }
		public bool NormalizeConcatFlatten() { return IsEnabled(NormalizationOptions.ConcatFlatten); }
		public bool NormalizeOperationExpression() { return IsEnabled(NormalizationOptions.OperationExpression); }
		public bool NormalizeAnonymousAlias() { return IsEnabled(NormalizationOptions.AnonymousAlias); }
		public bool NormalizeExpandAsterisk() { return IsEnabled(NormalizationOptions.ExpandAsterisk); }
		/// <summary>
		/// This accessor tests AppendNestedQueryTableName; its name leaves out "Append".
		/// </summary>
		public bool NormalizeNestedQueryTableName() { return IsEnabled(NormalizationOptions.AppendNestedQueryTableName); }
		public bool NormalizeRightJoin() { return IsEnabled(NormalizationOptions.RightJoin); }
		public bool NormalizeNestedJoin() { return IsEnabled(NormalizationOptions.NestedJoin); }
		public bool NormalizeEquiInnerJoin() { return IsEnabled(NormalizationOptions.EquiInnerJoin); }
		public bool NormalizeRemoveDistinctIfColumnUnique() { return IsEnabled(NormalizationOptions.RemoveDistinctIfColumnUnique); }
		public bool NormalizeStrExprOrderBy() { return IsEnabled(NormalizationOptions.StrExprOrderBy); }
		public bool NormalizeCriteriaWithSubQuery() { return IsEnabled(NormalizationOptions.CriteriaWithSubQuery); }
		public bool NormalizedSemiAntiJoinEXISTS() { return IsEnabled(NormalizationOptions.SemiAntiJoinEXISTS); }
		public bool NormalizedSemiAntiJoinIN() { return IsEnabled(NormalizationOptions.SemiAntiJoinIN); }
		public bool NormalizeFormulaAlias() { return IsEnabled(NormalizationOptions.FormulaAlias); }
		public bool NormalizeTableExprWithQuery() { return IsEnabled(NormalizationOptions.TableExprWithQuery); }
		public bool NormalizeConstantColumn() { return IsEnabled(NormalizationOptions.ConstantColumn); }
		public bool NormalizeDistinct() { return IsEnabled(NormalizationOptions.Distinct); }
		public bool NormalizeReplaceAliasInGroupBy() { return IsEnabled(NormalizationOptions.ReplaceAliasInGroupBy); }
		public bool NormalizeReplaceAliasInOrderBy() { return IsEnabled(NormalizationOptions.ReplaceAliasInOrderBy); }
		public bool NormalizeReplaceByAliasInGroupBy() { return IsEnabled(NormalizationOptions.ReplaceByAliasInGroupBy); }
		public bool NormalizeReplaceByAliasInOrderBy() { return IsEnabled(NormalizationOptions.ReplaceByAliasInOrderBy); }
		/// <summary>
		/// This accessor tests the member spelled Count_Distinct.
		/// </summary>
		public bool NormalizeCountDistinct() { return IsEnabled(NormalizationOptions.Count_Distinct); }
		public bool NormalizeCriteriaInJoin() { return IsEnabled(NormalizationOptions.CriteriaInJoin); }
		public bool NormalizePredictTrue() { return IsEnabled(NormalizationOptions.PredictTrue); }
		public bool NormalizeCriteriaWithNot() { return IsEnabled(NormalizationOptions.CriteriaWithNot); }
		public bool NormalizeCriteria() { return IsEnabled(NormalizationOptions.Criteria); }
		public bool NormalizeMinimizeCriteria() { return IsEnabled(NormalizationOptions.MinimizeCriteria); }
		public bool NormalizeWrapSubExpr() { return IsEnabled(NormalizationOptions.WrapSubExpr); }
		public bool NormalizeFixUniqueAlias() { return IsEnabled(NormalizationOptions.FixUniqueAlias); }
		public bool NormalizeUniqueAlias() { return IsEnabled(NormalizationOptions.UniqueAlias); }
		public bool NormalizedFunctionSubstitute() { return IsEnabled(NormalizationOptions.FunctionSubstitute); }
		public bool NormalizedCoreFunctionSubstitute() { return IsEnabled(NormalizationOptions.CoreFunctionSubstitute); }
		public bool NormalizeResolveTableAlias() { return IsEnabled(NormalizationOptions.ResolveTableAlias); }
		public bool NormalizeDummyTable() { return IsEnabled(NormalizationOptions.DummyTable); }
		public bool NormalizeResolveObjectNames() { return IsEnabled(NormalizationOptions.ResolveObjectNames); }
		/// <summary>
		/// This accessor tests the AnnotateTableName bit; it does not test ResolveObjectNames.
		/// </summary>
		public bool NormalizeResolveSingleTableNames() { return IsEnabled(NormalizationOptions.AnnotateTableName); }
		public bool NormalizeEmptyGroupBy() { return IsEnabled(NormalizationOptions.EmptyGroupBy); }
		public bool NormalizeFullOuterJoin() { return IsEnabled(NormalizationOptions.FullOuterJoin); }
		public bool NormalizeReplaceAliasInProjection() { return IsEnabled(NormalizationOptions.ReplaceAliasInProjection); }
		public bool NormalizeReplaceOrLogicalOperatorWithInClause() { return IsEnabled(NormalizationOptions.ReplaceOrLogicalOperatorWithInClause); }
	}
}

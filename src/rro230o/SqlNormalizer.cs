/*
 * Runs a configurable pipeline of normalization steps over one SQL statement. Each Normalize call
 * rebuilds the step list from the options object: RegisterNormalizers checks the options in a
 * fixed order and calls AddNormalizer, which maps an option value to a StatementNormalizer
 * subclass built with the shared metadata and error list. Normalize then runs the steps in
 * registration order on the same statement, and each edits it in place. A step skips any statement
 * its CanApply rejects, and errors that steps catch are appended to the caller's list rather than
 * stopping the run.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
/// <summary>
/// Normalization execution engine
/// </summary>
internal sealed class SqlNormalizer {

    /// <summary>
    /// Read by RegisterNormalizers at the start of every Normalize call, so the step list follows
    /// what the options object reports at that moment.
    /// </summary>
    private readonly EvdeFen.Sql.NormalizationOption       options;  // applied options
    /// <summary>
    /// The same list is handed to every step, so after Normalize returns the caller finds errors
    /// from all steps in one place.
    /// </summary>
    private readonly IList<Exception>                    errors;   // exception list
    /// <summary>
    /// Handed to every step except DummyTableNormalizer, which is built with the error list only.
    /// </summary>
    private readonly EvdeFen.Sql.IDataMetadata             metadata;
    /// <summary>
    /// Replaced at the start of each Normalize call, so steps never carry over from one run to the
    /// next.
    /// </summary>
    private          IterableList<StatementNormalizer>            normalizers = new IterableList<StatementNormalizer>();
    /// <summary>
    /// No steps are built here; they are created on each Normalize call.
    /// </summary>
    public SqlNormalizer(EvdeFen.Sql.NormalizationOption options, EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) {
        this.options  = options;
        this.errors   = errors;
        this.metadata = metadata;
    }

    /// <summary>
    /// Edits the statement in place and returns nothing, so the caller reads the statement and the
    /// error list afterwards. Calling it twice applies every step again to the already normalized
    /// statement.
    /// </summary>
    public void Normalize(EvdeFen.Sql.SqlStatement statement) {
        // Steps are built afresh from the options at the start of each run. The call order inside
        // RegisterNormalizers is the order in which they run.
        normalizers = new IterableList<StatementNormalizer>();
        RegisterNormalizers(options);
        // show normalization information
        if (NormalizationTrace.Enabled) {
            Console.Out.WriteLine("***** Entering normalization *****");
            Console.Out.WriteLine(statement.ToString());
        }
        // The using block disposes the iterator even if a step throws.
        using (ListIterator<StatementNormalizer> enumerator = this.normalizers.GetIterator()) {
            while (enumerator.MoveNext()) {
                StatementNormalizer normalizer = enumerator.Current;
                // An exception that a step does not catch itself leaves this loop, so no later
                // step runs. Several steps catch their own failures into errors.
                normalizer.Normalize(statement);
                // show normalization information
                if (NormalizationTrace.Enabled) {
                    // Written even when CanApply skipped the step, so an unchanged dump can mean
                    // either a skipped step or one that changed nothing.
                    Console.Out.WriteLine("*****After <" + normalizer.GetOption() + "> *****");
                    Console.Out.WriteLine(statement.ToString());
                }
            }
        }			
    }

    /// <summary>
    /// The order of the checks below is the run order, whatever order the options were set in. For
    /// example, with OperationExpression and Criteria both on, the OperationExpression step runs
    /// well before the Criteria step.
    /// </summary>
    private void RegisterNormalizers(EvdeFen.Sql.NormalizationOption option) {
        // At most one implicit join step is added: comma wins over natural, natural over cross,
        // and cross over inner. For example, with comma and inner both on, only the comma step is
        // registered.
        if (option.NormalizeImplicitCommaJoin()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.ImplicitCommaJoin);
        } else {
            if (option.NormalizeImplicitNaturalJoin()) {
                AddNormalizer(EvdeFen.Sql.NormalizationOptions.ImplicitNaturalJoin);
            } else {
                if (option.NormalizeImplicitCrossJoin()) {
                    AddNormalizer(EvdeFen.Sql.NormalizationOptions.ImplicitCrossJoin);
                } else {
                    if (option.NormalizeImplicitInnerJoin()) {
                        AddNormalizer(EvdeFen.Sql.NormalizationOptions.ImplicitInnerJoin);
                    }
                }
            }
        }
        // Each remaining check is independent, so any number of these steps may be added.
        if (option.NormalizeConcatFlatten()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.ConcatFlatten);
        }
        if (option.NormalizeOperationExpression()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.OperationExpression);    // operation expression normalization
        }
        if (option.NormalizeAnonymousAlias()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.AnonymousAlias);
        }
        if (option.NormalizeExpandAsterisk()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.ExpandAsterisk);
        }
        // NestedQueryTableNameNormalizer skips only a SELECT whose main table is a source table
        // and whose table list has one entry.
        if (option.NormalizeNestedQueryTableName()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.AppendNestedQueryTableName);
        }
        if (option.NormalizeRightJoin()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.RightJoin);
        }
        if (option.NormalizeNestedJoin()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.NestedJoin);
        }
        if (option.NormalizeEquiInnerJoin()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.EquiInnerJoin);
        }
        if (option.NormalizeRemoveDistinctIfColumnUnique()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.RemoveDistinctIfColumnUnique);
        }
        if (option.NormalizeStrExprOrderBy()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.StrExprOrderBy);
        }
        // The subquery criteria step runs before both semi and anti join steps, with the EXISTS
        // step before the IN step.
        if (option.NormalizeCriteriaWithSubQuery()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.CriteriaWithSubQuery);
        }
        if (option.NormalizedSemiAntiJoinEXISTS()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.SemiAntiJoinEXISTS);
        }
        if (option.NormalizedSemiAntiJoinIN()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.SemiAntiJoinIN);
        }
        if (option.NormalizeFormulaAlias()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.FormulaAlias);
        }
        // TableExprWithQueryNormalizer runs its own ResolveTableAliasModifier as the outer
        // modifier of its chain, separately from the ResolveTableAlias step registered further
        // down.
        if (option.NormalizeTableExprWithQuery()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.TableExprWithQuery);
        }
        if (option.NormalizeRemoveDistinctIfColumnUnique()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.RemoveDistinctIfColumnUnique);
        }        
        // This step uses ConstantGroupByModifier and acts only on queries that pass IsValidQuery.
        if (option.NormalizeConstantColumn()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.ConstantColumn);
        }
        if (option.NormalizeDistinct()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.Distinct);
        }
        // Both ReplaceAlias checks come before both ReplaceByAlias checks, and each check adds its
        // own step instance carrying its own option.
        if (option.NormalizeReplaceAliasInGroupBy()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.ReplaceAliasInGroupBy);
        }
        if (option.NormalizeReplaceAliasInOrderBy()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.ReplaceAliasInOrderBy);
        }
        if (option.NormalizeReplaceByAliasInGroupBy()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.ReplaceByAliasInGroupBy);
        }
        if (option.NormalizeReplaceByAliasInOrderBy()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.ReplaceByAliasInOrderBy);
        }
        if (option.NormalizeCountDistinct()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.Count_Distinct);
        }
        // CriteriaInJoin is backed by OuterToInnerJoinModifier and runs before the NOT, criteria
        // and minimize steps that follow.
        if (option.NormalizeCriteriaInJoin()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.CriteriaInJoin);
        }
        if (option.NormalizePredictTrue()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.PredictTrue);
        }
        // The NOT step runs before the general criteria step, which runs before MinimizeCriteria.
        // All three rewrite through SqlParser, though MinimizeCriteria also handles insert, update
        // and delete without it.
        if (option.NormalizeCriteriaWithNot()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.CriteriaWithNot);
        }
        if (option.NormalizeCriteria()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.Criteria);
        }
        if (option.NormalizeMinimizeCriteria()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.MinimizeCriteria);
        }
        if (option.NormalizeWrapSubExpr()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.WrapSubExpr);
        }        
        // FixUniqueAlias suffixes duplicate SELECT column aliases before the broader UniqueAlias
        // step runs.
        if (option.NormalizeFixUniqueAlias()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.FixUniqueAlias);
        }
        if (option.NormalizeUniqueAlias()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.UniqueAlias);
        }
        // Both substitute checks may pass, in which case the full synonym set is applied before
        // the core one.
        if (option.NormalizedFunctionSubstitute()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.FunctionSubstitute);
        }
        if (option.NormalizedCoreFunctionSubstitute()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.CoreFunctionSubstitute);
        }
        // ResolveTableAlias runs after both alias steps, so it sees the aliases they produced.
        if (option.NormalizeResolveTableAlias()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.ResolveTableAlias);
        }
        if (option.NormalizeDummyTable()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.DummyTable);
        }
        if (option.NormalizeResolveObjectNames()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.ResolveObjectNames);
        }
        // The ResolveSingleTableNames check registers the AnnotateTableName option.
        if (option.NormalizeResolveSingleTableNames()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.AnnotateTableName);
        }
        // EmptyGroupByNormalizer acts only when a valid query's GROUP BY has exactly one entry.
        if (option.NormalizeEmptyGroupBy()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.EmptyGroupBy);
        }
        if (option.NormalizeFullOuterJoin()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.FullOuterJoin);
        }
		if (option.NormalizeReplaceAliasInProjection()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.ReplaceAliasInProjection);
		}
		if (option.NormalizeReplaceOrLogicalOperatorWithInClause()) {
            AddNormalizer(EvdeFen.Sql.NormalizationOptions.ReplaceOrLogicalOperatorWithInClause);
		}
    }

    /// <summary>
    /// Turns one option value into one step and appends it to normalizers. An option with no case
    /// here adds nothing and raises no error. Most steps take metadata and errors; the cases below
    /// note the ones that differ.
    /// </summary>
    private void AddNormalizer(EvdeFen.Sql.NormalizationOptions option) {
        switch (option) {
            // The four implicit join options share one class, which reads the option to choose its
            // join type.
            case EvdeFen.Sql.NormalizationOptions.ImplicitCommaJoin:
                this.normalizers.Add(new ImplicitJoinNormalizer(option, metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.ImplicitNaturalJoin:
                this.normalizers.Add(new ImplicitJoinNormalizer(option, metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.ImplicitCrossJoin:
                this.normalizers.Add(new ImplicitJoinNormalizer(option, metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.ImplicitInnerJoin:
                this.normalizers.Add(new ImplicitJoinNormalizer(option, metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.TableExprWithQuery:
                // Built with the option value, which it forwards to the base class.
                this.normalizers.Add(new TableExprWithQueryNormalizer(option, metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.CriteriaWithSubQuery:
                this.normalizers.Add(new CriteriaWithSubQueryNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.CriteriaWithNot:
                this.normalizers.Add(new CriteriaWithNotNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.Criteria:
                this.normalizers.Add(new CriteriaNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.ResolveTableAlias:
                this.normalizers.Add(new ResolveTableAliasNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.FixUniqueAlias:
                this.normalizers.Add(new FixUniqueAliasNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.UniqueAlias:
                this.normalizers.Add(new UniqueAliasNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.CriteriaInJoin:
                this.normalizers.Add(new CriteriaInJoinNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.OperationExpression:
                this.normalizers.Add(new OperationExpressionNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.AppendNestedQueryTableName:
                this.normalizers.Add(new NestedQueryTableNameNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.RightJoin:
                this.normalizers.Add(new RightJoinNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.MinimizeCriteria:
                this.normalizers.Add(new MinimizeCriteriaNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.ConstantColumn:
                this.normalizers.Add(new ConstantColumnNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.EmptyGroupBy:
                this.normalizers.Add(new EmptyGroupByNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.FormulaAlias:
                this.normalizers.Add(new FormulaAliasNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.NestedJoin:
                this.normalizers.Add(new NestedJoinNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.Distinct:
                this.normalizers.Add(new DistinctNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.Count_Distinct:
                this.normalizers.Add(new CountDistinctNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.PredictTrue:
                this.normalizers.Add(new PredictTrueNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.EquiInnerJoin:
                this.normalizers.Add(new EquiInnerJoinNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.FullOuterJoin:
                this.normalizers.Add(new FullOuterJoinNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.SemiAntiJoinIN:
                this.normalizers.Add(new SemiAntiJoinInNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.SemiAntiJoinEXISTS:
                this.normalizers.Add(new SemiAntiJoinExistsNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.FunctionSubstitute:
                // Both substitute options use FunctionSubstituteNormalizer and differ only in the
                // option value and the synonym set passed: Full here, Core below.
                this.normalizers.Add(new FunctionSubstituteNormalizer(EvdeFen.Sql.NormalizationOptions.FunctionSubstitute, metadata, errors, FunctionSynonyms.Full));
                break;
            case EvdeFen.Sql.NormalizationOptions.CoreFunctionSubstitute:
                this.normalizers.Add(new FunctionSubstituteNormalizer(EvdeFen.Sql.NormalizationOptions.CoreFunctionSubstitute, metadata, errors, FunctionSynonyms.Core));
                break;
            case EvdeFen.Sql.NormalizationOptions.RemoveDistinctIfColumnUnique:
                this.normalizers.Add(new RemoveDistinctIfColumnUniqueNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.StrExprOrderBy:
                this.normalizers.Add(new StrExprOrderByNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.WrapSubExpr:
                this.normalizers.Add(new WrapSubExprNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.ConcatFlatten:
                this.normalizers.Add(new ConcatFlattenNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.ExpandAsterisk:
                this.normalizers.Add(new ExpandAsteriskNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.AnonymousAlias:
                this.normalizers.Add(new AnonymousAliasNormalizer(metadata, errors));
                break;
            // The group-by and order-by variants share one class, and the option passed in is what
            // tells the two instances apart.
            case EvdeFen.Sql.NormalizationOptions.ReplaceAliasInGroupBy:
            case EvdeFen.Sql.NormalizationOptions.ReplaceAliasInOrderBy:
                this.normalizers.Add(new ReplaceAliasNormalizer(metadata, errors, option));
                break;
            // The ReplaceByAlias pair shares its class in the same way as the pair above.
            case EvdeFen.Sql.NormalizationOptions.ReplaceByAliasInGroupBy:
            case EvdeFen.Sql.NormalizationOptions.ReplaceByAliasInOrderBy:
                this.normalizers.Add(new ReplaceByAliasNormalizer(metadata, errors, option));
                break;
            case EvdeFen.Sql.NormalizationOptions.DummyTable:
                // Built without metadata, unlike every other step here.
                this.normalizers.Add(new DummyTableNormalizer(errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.ResolveObjectNames:
                this.normalizers.Add(new ResolveObjectNamesNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.AnnotateTableName:
                this.normalizers.Add(new AnnotateTableNameNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.ReplaceAliasInProjection:
                this.normalizers.Add(new ReplaceAliasInProjectionNormalizer(metadata, errors));
                break;
            case EvdeFen.Sql.NormalizationOptions.ReplaceOrLogicalOperatorWithInClause:
                this.normalizers.Add(new OrToInNormalizer(metadata, errors));
                break;
        }
    }
}
}

/*
 * One class serves the four implicit join options. The option given at construction picks the join
 * type of the ImplicitJoinModifier that Apply runs over a valid query. SqlNormalizer registers at
 * most one of these steps per run.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
/// <summary>
/// Normalization for implicit joins
/// </summary>
internal sealed class ImplicitJoinNormalizer : StatementNormalizer {

    /// <summary>
    /// Apply does anything only when option is ImplicitCommaJoin, ImplicitNaturalJoin,
    /// ImplicitCrossJoin or ImplicitInnerJoin.
    /// </summary>
    public ImplicitJoinNormalizer(EvdeFen.Sql.NormalizationOptions option, EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(option, metadata, errors) {
    }

    /// <summary>
    /// Only a cross join passes null as the first modifier argument. The other join types pass a
    /// WhereToJoinConditionModifier.
    /// </summary>
    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        ImplicitJoinModifier modifier = null;
        if (EvdeFen.Sql.NormalizationOptions.ImplicitCrossJoin == Option) {
            modifier = new ImplicitJoinModifier(null, this.Errors, EvdeFen.Sql.JoinType.CROSS);
        } else {
            if (EvdeFen.Sql.NormalizationOptions.ImplicitNaturalJoin == Option) {
                // Each non-cross branch builds its own WhereToJoinConditionModifier, which shares
                // the same error list.
                modifier = new ImplicitJoinModifier(new WhereToJoinConditionModifier(null, Errors), this.Errors, EvdeFen.Sql.JoinType.NATURAL);
            } else {
                if (EvdeFen.Sql.NormalizationOptions.ImplicitCommaJoin == Option) {
                    modifier = new ImplicitJoinModifier(new WhereToJoinConditionModifier(null, Errors), this.Errors, EvdeFen.Sql.JoinType.COMMA);
                } else {
                    if (EvdeFen.Sql.NormalizationOptions.ImplicitInnerJoin == Option) {
                        modifier = new ImplicitJoinModifier(new WhereToJoinConditionModifier(null, Errors), this.Errors, EvdeFen.Sql.JoinType.INNER);
                    }
                }
            }
        }
        // Any other option leaves modifier null, so the statement is left untouched and no error
        // is recorded.
        if (modifier == null) {
            // nothing to do
        } else {
            modifier.Modify((EvdeFen.Sql.SqlQueryStatement)statement, Metadata);
        }
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        return StatementNormalizer.IsValidQuery(statement);
    }
}
}

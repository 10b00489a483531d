/*
 * A normalization step for the EmptyGroupBy option that runs an EmptyGroupByModifier on a valid
 * query, but only when that query has a GROUP BY with one entry.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
internal sealed class EmptyGroupByNormalizer : StatementNormalizer {

    public EmptyGroupByNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.EmptyGroupBy, metadata, errors) {
    }

    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        new EmptyGroupByModifier(null, Errors).Modify(statement, Metadata);
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        // A null GROUP BY or one with two or more entries returns false. For example, GROUP BY a
        // qualifies, while GROUP BY a, b does not.
        return StatementNormalizer.IsValidQuery(statement) && ((EvdeFen.Sql.SqlQueryStatement)statement).GetGroupBy() != null && ((EvdeFen.Sql.SqlQueryStatement)statement).GetGroupBy().Size() == 1;
    }
}
}

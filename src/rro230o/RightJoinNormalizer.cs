/*
 * A normalization step for the RightJoin option that runs a RightJoinModifier over queries passing
 * IsValidQuery, with the metadata and the shared error list.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
internal sealed class RightJoinNormalizer : StatementNormalizer {

    public RightJoinNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.RightJoin, metadata, errors) {
    }

    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        // Null means no inner modifier is wrapped.
        RightJoinModifier modifier = new RightJoinModifier(null, Errors);
        modifier.Modify((EvdeFen.Sql.SqlQueryStatement)statement, Metadata);
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        return StatementNormalizer.IsValidQuery(statement);
    }
}
}

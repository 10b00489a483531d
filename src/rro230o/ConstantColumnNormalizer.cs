/*
 * A normalization step for the ConstantColumn option that runs a ConstantGroupByModifier over the
 * statement, with the shared metadata and error list, when the statement passes IsValidQuery.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
internal sealed class ConstantColumnNormalizer : StatementNormalizer {

    public ConstantColumnNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.ConstantColumn, metadata, errors) {
    }

    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        // A null first argument means no inner modifier is wrapped, and the cast below holds
        // because Normalize calls Apply only after CanApply passes.
        ConstantGroupByModifier modifier = new ConstantGroupByModifier(null, Errors);
        modifier.Modify((EvdeFen.Sql.SqlQueryStatement)statement, Metadata);
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        return StatementNormalizer.IsValidQuery(statement);
    }
}
}

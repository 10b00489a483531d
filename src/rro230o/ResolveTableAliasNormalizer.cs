/*
 * A normalization step for the ResolveTableAlias option that runs a ResolveTableAliasModifier over
 * queries passing IsValidQuery.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
internal sealed class ResolveTableAliasNormalizer : StatementNormalizer {

    public ResolveTableAliasNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.ResolveTableAlias, metadata, errors) {
    }

    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        // The cast holds because CanApply requires a SqlQueryStatement, and null means no inner
        // modifier is wrapped.
        new ResolveTableAliasModifier(null, Errors).Modify((EvdeFen.Sql.SqlQueryStatement)statement, Metadata);
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        return StatementNormalizer.IsValidQuery(statement);
    }
}
}

/*
 * A normalization step for the UniqueAlias option that runs a UniqueAliasModifier over queries
 * passing IsValidQuery, with the metadata and the shared error list.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
/// <summary>
/// Normalization for making all the aliases of table or column names unique
/// </summary>
internal sealed class UniqueAliasNormalizer : StatementNormalizer {

    public UniqueAliasNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.UniqueAlias, metadata, errors) {
    }

    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        // Null means no inner modifier is wrapped, and the cast below relies on CanApply.
        StatementModifier modifier = new UniqueAliasModifier(null, Errors);
        modifier.Modify((EvdeFen.Sql.SqlQueryStatement)statement, Metadata);
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        return StatementNormalizer.IsValidQuery(statement);
    }
}
}

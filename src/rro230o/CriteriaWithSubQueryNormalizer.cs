/*
 * A normalization step for the CriteriaWithSubQuery option that runs a SubQueryCriteriaModifier
 * over queries passing IsValidQuery, with the metadata and the shared error list.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
/// <summary>
/// Normalization for criteria with sub query
/// </summary>
internal sealed class CriteriaWithSubQueryNormalizer : StatementNormalizer {

    public CriteriaWithSubQueryNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.CriteriaWithSubQuery, metadata, errors) {
    }

    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        // Unlike most modifiers built by these steps, this one is also given its option value.
        // Null means it wraps no inner modifier.
        SubQueryCriteriaModifier modifier = new SubQueryCriteriaModifier(EvdeFen.Sql.NormalizationOptions.CriteriaWithSubQuery, null, Errors);
        modifier.Modify((EvdeFen.Sql.SqlQueryStatement)statement, Metadata);
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        return StatementNormalizer.IsValidQuery(statement);
    }
}
}

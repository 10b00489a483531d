/*
 * A normalization step for the CriteriaInJoin option that hands a query passing IsValidQuery to an
 * OuterToInnerJoinModifier, along with the metadata and the shared error list.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
internal sealed class CriteriaInJoinNormalizer : StatementNormalizer {

    public CriteriaInJoinNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.CriteriaInJoin, metadata, errors) {
    }

    /// <summary>
    /// Reached only through Normalize after CanApply has accepted the statement, so the cast to
    /// SqlQueryStatement holds.
    /// </summary>
    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        // The modifier is called through its StatementModifier type.
        OuterToInnerJoinModifier modifier = new OuterToInnerJoinModifier(null, Errors);
        ((StatementModifier)modifier).Modify((EvdeFen.Sql.SqlQueryStatement)statement, Metadata);
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        return StatementNormalizer.IsValidQuery(statement);
    }
}
}

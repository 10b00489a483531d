/*
 * For the CriteriaWithNot option, wraps a query that passes IsValidQuery in an SqlParser and has a
 * NotCriteriaModifier rewrite it through that parser.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
/// <summary>
/// Normalization for eliminating NOT operator
/// </summary>
internal sealed class CriteriaWithNotNormalizer : StatementNormalizer {

    public CriteriaWithNotNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.CriteriaWithNot, metadata, errors) {
    }
    
    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        // Parser construction sits outside the try, so only exceptions from NotCriteriaModifier
        // are added to Errors. This keeps the pipeline going for later steps.
        EvdeFen.Sql.SqlParser parser = new EvdeFen.Sql.SqlParser(statement);
        try {
            new NotCriteriaModifier().Modify(parser);
        } catch (Exception e) {
            Errors.Add(e);
        }
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        return StatementNormalizer.IsValidQuery(statement);
    }
}
}

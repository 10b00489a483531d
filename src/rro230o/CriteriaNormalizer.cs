/*
 * For the Criteria option, wraps a query that passes IsValidQuery in an SqlParser and lets a
 * CriteriaModifier rewrite it through that parser.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
/// <summary>
/// Normalization for criteria
/// </summary>
internal sealed class CriteriaNormalizer : StatementNormalizer {

    public CriteriaNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.Criteria, metadata, errors) {
    }

    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        // The parser is built outside the try, so only failures from the modifier are collected in
        // Errors. Collecting them lets later steps in SqlNormalizer still run.
        EvdeFen.Sql.SqlParser parser = new EvdeFen.Sql.SqlParser(statement);
        try {
            new CriteriaModifier().Modify(parser);
        } catch (Exception e) {
            Errors.Add(e);
        }
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        return StatementNormalizer.IsValidQuery(statement);
    }
}
}

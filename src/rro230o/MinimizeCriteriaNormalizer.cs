/*
 * For the MinimizeCriteria option, minimizes criteria in queries through a parser-based modifier.
 * Insert, update and delete statements are handled by a metadata-based modifier instead. CanApply
 * accepts either kind.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
internal sealed class MinimizeCriteriaNormalizer : StatementNormalizer {

    public MinimizeCriteriaNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.MinimizeCriteria, metadata, errors) {
    }

    /// <summary>
    /// Queries are rewritten through the parser, while insert, update and delete go through MinimizeDmlCriteriaModifier.
    /// Parser failures are recorded in Errors.
    /// </summary>
    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        if (StatementNormalizer.IsValidQuery(statement)) {
            try {
                // Here the parser is built inside the try, so a failure to construct it is also
                // collected.
                new MinimizeCriteriaModifier().Modify(new EvdeFen.Sql.SqlParser(statement));
            } catch (Exception e) {
                Errors.Add(e);
            }
        } else {
            // CanApply already required one of the two checks to hold, so reaching this branch
            // means an insert, update or delete.
            if (StatementNormalizer.IsValidModification(statement)) {
                MinimizeDmlCriteriaModifier modifier = new MinimizeDmlCriteriaModifier(null, Errors);
                // Unlike the query branch, no try surrounds this call.
                modifier.Modify(statement, Metadata);
            }
        }
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        return StatementNormalizer.IsValidQuery(statement) || StatementNormalizer.IsValidModification(statement);
    }
}
}

using System;
using System.Collections.Generic;
namespace rro230o {
internal sealed class MinimizeCriteriaNormalizer : StatementNormalizer {

    public MinimizeCriteriaNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.MinimizeCriteria, metadata, errors) {
    }

    /// <summary>
    /// Queries are rewritten through the parser, while insert, update and delete go through TCX.
    /// Parser failures are recorded in Errors.
    /// </summary>
    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        if (StatementNormalizer.IsValidQuery(statement)) {
            try {
                new TCn().Modify(new EvdeFen.Sql.SqlParser(statement));
            } catch (Exception e) {
                Errors.Add(e);
            }
        } else {
            if (StatementNormalizer.IsValidModification(statement)) {
                TCX modifier = new TCX(null, Errors);
                modifier.o(statement, Metadata);
            }
        }
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        bool result = StatementNormalizer.IsValidQuery(statement) || StatementNormalizer.IsValidModification(statement);
        return result;
    }
}
}

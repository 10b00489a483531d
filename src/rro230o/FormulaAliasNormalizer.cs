/*
 * For the FormulaAlias option, lets a FormulaAliasModifier, built with the metadata, rewrite a
 * query through an SqlParser, and adds any exception to Errors.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
internal sealed class FormulaAliasNormalizer : StatementNormalizer {

    public FormulaAliasNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.FormulaAlias, metadata, errors) {
    }

    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        try {
            new FormulaAliasModifier(Metadata).Modify(new EvdeFen.Sql.SqlParser(statement));
        } catch (Exception e) {
            Errors.Add(e);
        }
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        bool result;
        if (!(statement is EvdeFen.Sql.SqlQueryStatement)) {
            result = false;
        } else {
            // Looser than IsValidQuery: a query with a null table still qualifies, and only an
            // empty column list stops the step.
            result = !(statement.GetColumns().Size() == 0);
        }
        return result;
    }
}
}

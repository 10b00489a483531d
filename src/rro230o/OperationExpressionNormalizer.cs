/*
 * For the OperationExpression option, lets a ConstantOperationModifier rewrite the statement
 * through an SqlParser, and adds any exception to Errors.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
internal sealed class OperationExpressionNormalizer : StatementNormalizer {

    public OperationExpressionNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.OperationExpression, metadata, errors) {
    }

    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        try {
            new ConstantOperationModifier().Modify(new EvdeFen.Sql.SqlParser(statement));
        } catch (Exception e) {
            Errors.Add(e);
        }
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        // Broader than IsValidQuery: any query qualifies, even one with no columns or table, and
        // so does any update statement.
        return (statement is EvdeFen.Sql.SqlQueryStatement) || (statement is EvdeFen.Sql.SqlUpdateStatement);
    }
}
}

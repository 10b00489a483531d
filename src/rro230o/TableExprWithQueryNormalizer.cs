using System;
using System.Collections.Generic;
namespace rro230o {
/// <summary>
/// Normalization for table expression with query
/// </summary>
internal sealed class TableExprWithQueryNormalizer : StatementNormalizer {

    public TableExprWithQueryNormalizer(EvdeFen.Sql.NormalizationOptions option, EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(option, metadata, errors) {
    }

    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        // Each modifier wraps the one built before it, so ResolveTableAliasModifier is outermost and receives the call.
        // Changing the construction order changes the nesting.
        StatementModifier modifier = new TableExpressionNameModifier(null, Errors);
        modifier = new TableExpressionMergeModifier(modifier, Errors);
        modifier = new ResolveTableAliasModifier(modifier, Errors);
        modifier.Modify((EvdeFen.Sql.SqlQueryStatement)statement, Metadata);
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        return StatementNormalizer.IsValidQuery(statement);
    }
}
}

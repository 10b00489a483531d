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
        // Each modifier wraps the one built before it, so TWC is outermost and receives the call.
        // Changing the construction order changes the nesting.
        TEV modifier = new TCb(null, Errors);
        modifier = new TCH(modifier, Errors);
        modifier = new TWC(modifier, Errors);
        modifier.o((EvdeFen.Sql.SqlQueryStatement)statement, Metadata);
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        bool result = StatementNormalizer.IsValidQuery(statement);
        return result;
    }
}
}

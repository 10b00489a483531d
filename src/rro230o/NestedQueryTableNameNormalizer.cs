/*
 * Runs a SubQueryAliasModifier for the AppendNestedQueryTableName option on valid queries. A
 * SELECT that reads from exactly one source table is excluded.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
internal sealed class NestedQueryTableNameNormalizer : StatementNormalizer {

    public NestedQueryTableNameNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.AppendNestedQueryTableName, metadata, errors) {
    }

    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        StatementModifier modifier = new SubQueryAliasModifier(null, Errors);
        modifier.Modify(statement, Metadata);
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        bool result;
        if (!StatementNormalizer.IsValidQuery(statement)) {
            result = false;
        } else {
            EvdeFen.Sql.SqlQueryStatement query = (EvdeFen.Sql.SqlQueryStatement)statement;
            // False only for a SELECT whose main table is a source table and whose table list has
            // one entry. For example, a second table or a non-source main table yields true.
            if ((query is EvdeFen.Sql.SqlSelectStatement) && 
                query.GetTable().IsSourceTable() && 
                ((EvdeFen.Sql.SqlSelectStatement)query).GetTables().Size() == 1) {
                result = false;
            } else {
                result = true;
            }
        }
        return result;
    }
}
}

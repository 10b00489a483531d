/*
 * Gives duplicate column aliases in a SELECT numeric suffixes so that they become distinct. Apply
 * passes the query to FixAliases, which acts only on SqlSelectStatement: it takes the column list
 * and has RenameDuplicateAliases replace clashing columns in place with renamed copies. It then
 * stores the list back on the statement. Any exception is added to Errors instead of leaving
 * Apply.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
internal sealed class FixUniqueAliasNormalizer : StatementNormalizer {

    public FixUniqueAliasNormalizer(EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) : base(EvdeFen.Sql.NormalizationOptions.FixUniqueAlias, metadata, errors) {
    }

    protected internal override void Apply(EvdeFen.Sql.SqlStatement statement) {
        try {
            FixAliases((EvdeFen.Sql.SqlQueryStatement)statement);
        } catch (Exception e) {
            Errors.Add(e);
        }
    }

    protected internal override bool CanApply(EvdeFen.Sql.SqlStatement statement) {
        return StatementNormalizer.IsValidQuery(statement);
    }
    
    /// <summary>
    /// Returns the same object it was given. Apply ignores the result, because the changes reach
    /// the statement through SetColumns.
    /// </summary>
    private static EvdeFen.Sql.SqlQueryStatement FixAliases(EvdeFen.Sql.SqlQueryStatement query) {
        EvdeFen.Sql.SqlQueryStatement result;
        // Queries that are not SqlSelectStatement pass through untouched.
        if (query is EvdeFen.Sql.SqlSelectStatement) {
            EvdeFen.Sql.SqlSelectStatement select = (EvdeFen.Sql.SqlSelectStatement)query;
            EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn> columns = select.GetColumns();
            // The statement's own table is the fallback used when only one of two compared columns
            // names a table.
            RenameDuplicateAliases(columns, select.GetTable());
            select.SetColumns(columns);            
            result = select;
        } else {
            result = query;
        }
        return result;
    }

    /// <summary>
    /// Columns are visited from last to first, and each is compared with all other columns,
    /// including ones already renamed. For example, if EngineUtil.EqualsIgnoreCase matches only equal aliases, three
    /// columns aliased "a" with no table become "a", "a1", "a2": the last one counts 2 matches, the
    /// middle one counts 1 because "a2" no longer matches, and the first counts none.
    /// </summary>
    private static void RenameDuplicateAliases(EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn> columns, EvdeFen.Sql.SqlTable table) {
        // A null column list leaves the statement as it is.
        if (columns == null) {
            // nothing to do
        } else {
            int index = columns.Size() - 1;
            for (; index >= 0; --index) {
                EvdeFen.Sql.SqlColumn column = columns.Get(index);
                // Only non-wildcard general columns and formula columns get renamed. Columns of
                // any kind that have an alias still count as matches for them.
                if (((column is EvdeFen.Sql.SqlGeneralColumn) && !(column is EvdeFen.Sql.SqlWildcardColumn)) || (column is EvdeFen.Sql.SqlFormulaColumn)) {
                    string alias = column.GetAlias();
                    int count = 0;
                    // A column with no alias keeps a count of zero and is never renamed. Other
                    // columns without an alias are never counted.
                    if (alias != null) {
                        for (int otherIndex = 0; otherIndex < columns.Size(); otherIndex++) {
                            EvdeFen.Sql.SqlColumn other = columns.Get(otherIndex);
                            if (otherIndex == index) {
                                // skip the column itself
                            } else {
                                if (other.GetAlias() != null) {
                                    bool same = false;
                                    // Equal aliases match only if their tables count as the same.
                                    // When both columns name a table, the two table aliases are
                                    // compared; when only one does, its table alias is compared
                                    // with the statement's table alias; when neither does, they
                                    // match. For example, t.a and an unqualified a match under
                                    // FROM t.
                                    if (EngineUtil.EqualsIgnoreCase(alias, other.GetAlias())) {
                                        if (other.GetTable() != null && column.GetTable() != null) {
                                            string otherTableAlias = other.GetTable().GetAlias();
                                            string tableAlias = column.GetTable().GetAlias();
                                            if (EngineUtil.EqualsIgnoreCase(otherTableAlias, tableAlias)) {
                                                same = true;
                                            }
                                        } else {
                                            if (other.GetTable() != null) {
                                                string otherTableAlias = other.GetTable().GetAlias();
                                                string tableAlias = table.GetAlias();
                                                if (EngineUtil.EqualsIgnoreCase(otherTableAlias, tableAlias)) {
                                                    same = true;
                                                }
                                            } else {
                                                if (column.GetTable() != null) {
                                                    string otherTableAlias = column.GetTable().GetAlias();
                                                    string tableAlias = table.GetAlias();
                                                    if (EngineUtil.EqualsIgnoreCase(otherTableAlias, tableAlias)) {
                                                        same = true;
                                                    }
                                                } else {
                                                    same = true;
                                                }
                                            }
                                        }
                                    }
                                    if (same) {
                                        count++;
                                    }
                                }
                            }
                        }
                    }
                    if (count > 0) {
                        string newAlias = alias + count;
                        // The suffix grows past an alias already in use, e.g. "a", "a", "a1"
                        // become "a", "a2", "a1".
                        for (int otherIndex = 0; otherIndex < columns.Size(); otherIndex++) {
                            // This clash check ignores tables, so any other column already using
                            // the candidate alias forces a higher suffix.
                            if (otherIndex != index && EngineUtil.EqualsIgnoreCase(newAlias, columns.Get(otherIndex).GetAlias())) {
                                newAlias = alias + ++count;
                                // Setting the index to -1 restarts the scan at 0 after the loop
                                // increment, so each new candidate is checked against every column
                                // again.
                                otherIndex = -1;
                            }
                        }
                        // A new column object carrying the new alias replaces the old one. A
                        // general column keeps its table, name and value expression; a formula
                        // column keeps its name, parameters and OVER clause.
                        if (column is EvdeFen.Sql.SqlGeneralColumn) {
                            column = new EvdeFen.Sql.SqlGeneralColumn(column.GetTable(), column.GetColumnName(), newAlias, column.GetValueExpr());
                        } else {
                            if (column is EvdeFen.Sql.SqlFormulaColumn) {
                                column = new EvdeFen.Sql.SqlFormulaColumn(column.GetColumnName(), newAlias, ((EvdeFen.Sql.SqlFormulaColumn)column).GetParameters(), ((EvdeFen.Sql.SqlFormulaColumn)column).GetOverClause());
                            }
                        }
                        // Written back at the same index, so columns visited later, which sit at
                        // lower indexes, compare against the new alias.
                        columns.Set(index, column);
                    }
                }
            }
        }
    }
}
}

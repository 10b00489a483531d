/*
 * Base class for each normalization step. A subclass fixes its option, supplies CanApply to decide
 * whether a statement fits, and supplies Apply to rewrite it in place. Callers go through
 * Normalize, which calls Apply only after CanApply returns true. Metadata and the shared error
 * list are held for subclasses.
 */
using System;
using System.Collections.Generic;
namespace rro230o {
/// <summary>
/// Base class of a single normalization step
/// </summary>
internal abstract class StatementNormalizer {
    
    protected internal readonly EvdeFen.Sql.NormalizationOptions Option;
    protected internal readonly EvdeFen.Sql.IDataMetadata        Metadata;
    protected internal readonly IList<Exception>               Errors;

    protected internal abstract void Apply(EvdeFen.Sql.SqlStatement statement);
    protected internal abstract bool CanApply(EvdeFen.Sql.SqlStatement statement);

    protected internal StatementNormalizer(EvdeFen.Sql.NormalizationOptions option, EvdeFen.Sql.IDataMetadata metadata, IList<Exception> errors) {
        this.Option = option;
        Metadata    = metadata;
        Errors      = errors;
    }

    /// <summary>
    /// A rejected statement is skipped silently, with nothing added to Errors.
    /// </summary>
    public void Normalize(EvdeFen.Sql.SqlStatement statement) {
        if (!CanApply(statement)) {
            // normalization not applicable for this SQL
        } else {
            Apply(statement);
        }
    }

    /// <summary>
    /// True only for a SqlQueryStatement that has at least one column and a non-null table. For
    /// example, a query with columns but no table is rejected.
    /// </summary>
    protected internal static bool IsValidQuery(EvdeFen.Sql.SqlStatement statement) {
        bool result;
        if (!(statement is EvdeFen.Sql.SqlQueryStatement)) {
            result = false;
        } else {
            result = true;
            if (((EvdeFen.Sql.SqlQueryStatement)statement).GetColumns().Size() == 0) {
                result = false;
            }
            if (((EvdeFen.Sql.SqlQueryStatement)statement).GetTable() == null) {
                result = false;
            }
        }
        return result;
    }

    protected internal static bool IsValidModification(EvdeFen.Sql.SqlStatement statement) {
        bool result;
        if ((statement is EvdeFen.Sql.SqlXsertStatement) || 
            (statement is EvdeFen.Sql.SqlUpdateStatement) ||
            (statement is EvdeFen.Sql.SqlDeleteStatement)) {
            // Insert, update and delete all need a table. Insert and update also need at least one
            // column, while a delete may have none.
            result = (statement.GetColumns().Size() != 0 || (statement is EvdeFen.Sql.SqlDeleteStatement)) && statement.GetTable() != null;
        } else {
            result = false;
        }
        return result;
    }

    /// <summary>
    /// SqlNormalizer uses this value in its trace output after each step.
    /// </summary>
    public EvdeFen.Sql.NormalizationOptions GetOption() {
        return this.Option;
    }
}
}

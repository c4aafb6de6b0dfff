using Microsoft.Data.SqlClient;
using System;
using System.Data;

namespace JasmineLocalAPI.Helpers;

/// <summary>
/// Helper methods for database operations
/// </summary>
public static class DatabaseHelper
{
    /// <summary>
    /// Create a new connection using the POS connection string
    /// </summary>
    public static SqlConnection CreateConnection()
    {
        // Every call creates a new unopened connection; the caller owns it and must dispose it.
        return new SqlConnection(AppConfig.POSConnString);
    }

    /// <summary>
    /// Open and return a connection
    /// </summary>
    public static SqlConnection OpenConnection()
    {
        // The caller must dispose the returned open connection.
        var conn = CreateConnection();
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Execute a SELECT query and return a DataTable
    /// </summary>
    public static (string status, string message, DataTable? data) ExecuteQuery(string sql, Action<SqlParameterCollection>? configureParams = null)
    {
        try
        {
            using var conn = CreateConnection();
            conn.Open();

            using var cmd = new SqlCommand(sql, conn);
            // Parameters are added through the callback so values stay separate from the SQL text;
            // with no callback the SQL runs as written.
            configureParams?.Invoke(cmd.Parameters);

            using var adapter = new SqlDataAdapter(cmd);
            var dataTable = new DataTable();
            adapter.Fill(dataTable);

            return ("OK", "Query executed successfully", dataTable);
        }
        catch (Exception ex)
        {
            return ("Error", ex.Message, null);
        }
    }

    /// <summary>
    /// Execute a non-query (INSERT, UPDATE, DELETE)
    /// </summary>
    public static (string status, string message, int rowsAffected) ExecuteNonQuery(string sql, Action<SqlParameterCollection>? configureParams = null)
    {
        try
        {
            using var conn = CreateConnection();
            conn.Open();

            using var cmd = new SqlCommand(sql, conn);
            configureParams?.Invoke(cmd.Parameters);

            // For INSERT, UPDATE and DELETE this is the number of rows changed; other statements
            // give -1. Failures return 0, which looks the same as a successful change of no rows.
            int rowsAffected = cmd.ExecuteNonQuery();
            return ("OK", "Command executed successfully", rowsAffected);
        }
        catch (Exception ex)
        {
            return ("Error", ex.Message, 0);
        }
    }

    /// <summary>
    /// Execute a SELECT query with explicit parameters
    /// </summary>
    public static (string status, string message, DataTable? data) ExecuteQuery(string sql, params SqlParameter[] parameters)
    {
        return ExecuteQuery(sql, p =>
        {
            // A null or empty params array gives a command with no parameters.
            if (parameters != null && parameters.Length > 0)
            {
                p.AddRange(parameters);
            }
        });
    }

    /// <summary>
    /// Execute a non-query with explicit parameters
    /// </summary>
    public static (string status, string message, int rowsAffected) ExecuteNonQuery(string sql, params SqlParameter[] parameters)
    {
        return ExecuteNonQuery(sql, p =>
        {
            if (parameters != null && parameters.Length > 0)
            {
                p.AddRange(parameters);
            }
        });
    }
}

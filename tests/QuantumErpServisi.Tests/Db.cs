/*
 * Runs one SQL text per call on a new connection built from the same Erp_EntitiyEntities
 * connection string the service reads. It returns the rows of the first result set, with NULL
 * columns as DBNull.Value.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;

namespace QuantumErpServisi.Tests
{
    /// <summary>Puts rows into the ERP database and reads them back, values as @p0, @p1, ...</summary>
    internal static class Db
    {
        internal static List<object[]> Query(string sql, params object[] values)
        {
            using (var connection = new SqlConnection(ConfigurationManager.ConnectionStrings["Erp_EntitiyEntities"].ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                // AddWithValue infers each type from the value. A null value leaves the parameter
                // unsent and the command fails, so pass DBNull.Value for NULL.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                var rows = new List<object[]>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                return rows;
            }
        }
    }
}

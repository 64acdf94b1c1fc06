using System.Configuration;
using System.Data.SqlClient;

namespace Kutuphanem
{
    /// <summary>
    /// Runs a command against the ERP database named by the Erp_EntitiyEntities connection string,
    /// on a connection of its own that it opens and closes.
    /// </summary>
    public static class sqlsorgularım
    {
        public static int sqlkomutcalistir(string sql)
        {
            return sqlkomutcalistir_komut_nesne(new SqlCommand(sql), true);
        }

        /// <summary>
        /// With hataFirlat false a failing command returns -1 instead of throwing.
        /// </summary>
        public static int sqlkomutcalistir_komut_nesne(SqlCommand komut, bool hataFirlat)
        {
            string baglanti = ConfigurationManager.ConnectionStrings["Erp_EntitiyEntities"].ConnectionString;
            using (var connection = new SqlConnection(baglanti))
            using (komut)
            {
                try
                {
                    connection.Open();
                    komut.Connection = connection;
                    return komut.ExecuteNonQuery();
                }
                catch (SqlException) when (!hataFirlat)
                {
                    return -1;
                }
            }
        }
    }
}

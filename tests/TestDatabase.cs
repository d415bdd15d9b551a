/*
 * Builds an empty database file at a path by running the MFDB.sql script, read from the app's base
 * directory, over a connection from DbProviderFactories. Returns the connection string, so the
 * tests can reach the file later.
 */
using System;
using System.Data.Common;
using System.IO;

namespace Core.Tests
{
    /// <summary>Makes a new database from MFDB.sql through the provider that the config names.</summary>
    internal static class TestDatabase
    {
        public static string Create(string path)
        {
            // Removes any existing file so the script runs against a new, empty database.
            File.Delete(path);
            string connectionString = "Data Source=" + path;
            using (DbConnection connection = DbProviderFactories.GetFactory("SqlServerStandIn").CreateConnection())
            {
                connection.ConnectionString = connectionString;
                connection.Open();
                DbCommand command = connection.CreateCommand();
                command.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MFDB.sql"));
                command.ExecuteNonQuery();
            }
            return connectionString;
        }
    }
}

/*
 * EF Core context for the log table. Each instance builds its SQL Server connection string when it
 * is configured, from files beside the executable or from defaults. The server name comes from
 * ServerName.txt, the login from DbLogin.txt, and the database name from the constructor or the
 * default field.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Melrinix.Logger.Models;
using System;
using System.IO;

namespace Melrinix.Logger.Data
{
    public class LogContext : DbContext
    {
        public DbSet<GLog> GLog { get; set; }

        /// <summary>
        /// This is the Initial Catalog for the parameterless constructor, which is the one the
        /// repositories call.
        /// </summary>
        private readonly string _dbName = "MelrinixLogDb";

        public LogContext()
        {
        }

        public LogContext(string dbName) => _dbName = dbName;

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
            => optionsBuilder.UseSqlServer($@"Data Source={GetServerName()};Initial Catalog={_dbName};Persist Security Info=True;{GetLogin()}");

        /// <summary>
        /// The SQL Server login comes from DbLogin.txt beside the executable: the user on its first
        /// line, the password on its second. Without it no login is given.
        /// </summary>
        private static string GetLogin()
        {
            var loginFile = AppDomain.CurrentDomain.BaseDirectory + "DbLogin.txt";
            if (!File.Exists(loginFile))
                return "";
            var lines = File.ReadAllLines(loginFile);
            // SqlConnectionStringBuilder quotes values that contain semicolons or equals signs.
            // The user name is trimmed, but the password is kept exactly as written.
            return new SqlConnectionStringBuilder { UserID = lines[0].Trim(), Password = lines[1] }.ConnectionString;
        }


        private static string GetServerName()
        {
            var serverFile = AppDomain.CurrentDomain.BaseDirectory + "ServerName.txt";
            if (File.Exists(serverFile))
            {
                var text = File.ReadAllText(serverFile);
                // A blank or whitespace-only file falls through to the machine-name default.
                if (!string.IsNullOrWhiteSpace(text))
                    return text.Trim();
            }

            return Environment.MachineName + "\\MORABSQLE";
        }
    }
}

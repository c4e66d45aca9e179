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
        /// Default database name used by the parameterless constructor, which all repositories
        /// call.
        /// </summary>
        private readonly string _dbName = "MelrinixLogDb";

        public LogContext()
        {
        }

        public LogContext(string dbName) => _dbName = dbName;

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
            => optionsBuilder.UseSqlServer($@"Data Source={GetServerName()};Initial Catalog={_dbName};Persist Security Info=True;User ID = sa; Password = YOUR_PASSWORD;");


        /// <summary>
        /// A non-blank ServerName.txt beside the executable overrides the server; otherwise the
        /// local machine's named instance is used.
        /// </summary>
        private static string GetServerName()
        {
            string path = System.AppDomain.CurrentDomain.BaseDirectory;
            var serverFile = path + "ServerName.txt";
            if (File.Exists(serverFile))
            {
                var text = File.ReadAllText(serverFile);
                if (!string.IsNullOrWhiteSpace(text))
                    return text.Trim();
            }

            return Environment.MachineName + "\\MORABSQLE";
        }
    }
}

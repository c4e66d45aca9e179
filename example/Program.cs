/*
 * Runs the logging library's jobs as a host application would: ExampleApplication answers the
 * IMessageDetails calls with fixed context values, and Main picks the database repository when the
 * first argument is "db" and the text file repository otherwise, both wrapped in GLogService. The
 * service writes in the background, so Main polls through WaitFor after the seven writes and again
 * after Upload, printing what it reads.
 */
using Melrinix.Logger.Data;
using Melrinix.Logger.Models;
using Melrinix.Logger.Repositories;
using Melrinix.Logger.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Diagnostics;
using System.Threading;

namespace Melrinix.Logger.Example
{
    /// <summary>
    /// Plays the host application: supplies its context and calls each job of the library.
    /// </summary>
    public class ExampleApplication : IMessageDetails
    {
        public string GetDescriminator() => "Example";
        public string GetSource() => "Sales";
        public string GetVersion() => "2.1";
        public string GetCompanyName() => "Example Company";
        public string GetLoggedUser() => "admin";
        public string GetBusinessId() => "1001";
        public bool GetIsMain() => true;

        public static void Main(string[] args)
        {
            var storage = args.Length > 0 ? args[0] : "file";
            IGLogRepository repository;
            if (storage == "db")
            {
                // Migrate applies pending EF Core migrations before the repository's first write,
                // so the log table exists even on a fresh database.
                new LogContext().Database.Migrate();
                repository = new DbGLogRepository(new ExampleApplication());
            }
            else
            {
                repository = new TextFileRepository(new ExampleApplication());
            }
            IGLogService service = new GLogService(repository);

            // Earlier runs may have left records in the store, so they are counted first; a null
            // read counts as 0, and with 3 records already stored the wait below looks for 10.
            var before = service.GetByLimit()?.Length ?? 0;
            service.InsertFormOpenned("MainForm");
            service.LoginLog(5, 1920, 1080, 2);
            service.InsertInfoMessages("Backup", "finished");
            service.InserMelrinixError(new InvalidOperationException("Saving failed", new TimeoutException("Server did not answer")));
            service.InsertFormClosed("MainForm");

            // The writes run in the background: wait until all seven records can be read.
            var logs = WaitFor(() => service.GetByLimit(), l => l != null && l.Length >= before + 7);
            Console.WriteLine($"{logs?.Length ?? 0} records stored in {storage}:");
            foreach (var log in logs ?? new IGLog[0])
                Console.WriteLine($"{log.Level} | {log.Source} | {log.Message}");

            service.Upload().Wait();
            logs = WaitFor(() => service.GetByLimit(), l => l != null && l.Length == 0);
            Console.WriteLine($"{logs?.Length} records left after the upload");
        }

        /// <summary>
        /// Reads once, then every 100 ms until done holds or 10 seconds pass, and returns the last
        /// read either way; done gets null as it is, so both conditions check for it.
        /// </summary>
        private static IGLog[] WaitFor(Func<IGLog[]> read, Func<IGLog[], bool> done)
        {
            var watch = Stopwatch.StartNew();
            var logs = read();
            while (!done(logs) && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(100);
                logs = read();
            }
            return logs;
        }
    }
}

/*
 * TestApplication supplies the fixed context that the tests assert against, such as source "Sales"
 * and version "2.1". WaitFor and the upload check are shared by both storages' tests. Parallel
 * runs are turned off because the test classes share the text file and the database.
 */
using Melrinix.Logger.Models;
using Melrinix.Logger.Services;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melrinix.Logger.Tests
{
    /// <summary>
    /// The host application's context, a wait for the background writes, and the upload check
    /// that each storage runs.
    /// </summary>
    public class TestApplication : IMessageDetails
    {
        public string GetDescriminator() => "Tests";
        public string GetSource() => "Sales";
        public string GetVersion() => "2.1";
        public string GetCompanyName() => "Test Company";
        public string GetLoggedUser() => "tester";
        public string GetBusinessId() => "42";
        public bool GetIsMain() => true;

        public static IGLog[] WaitFor(Func<IGLog[]> read, Func<IGLog[], bool> done)
        {
            var watch = Stopwatch.StartNew();
            var logs = read();
            // A null read never counts as done; only a final null fails here, and a non-null read
            // that never meets done is still returned, for the caller's asserts to fail on.
            while (!(logs != null && done(logs)) && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
                logs = read();
            }
            Assert.NotNull(logs);
            return logs;
        }

        public static void UploadPostsTheRecordsThenDeletesThem(IGLogService service)
        {
            // A new Guid makes the text findable in the web service's listing, even when older
            // uploads are listed there too.
            var text = "upload " + Guid.NewGuid();
            service.InsertInfoMessages("Upload", text);
            WaitFor(service.GetByLimit, l => l.Length == 1);

            service.Upload().Wait();

            using (var client = new HttpClient())
                Assert.Contains(text, client.GetStringAsync("https://logs.example/api/v1/logs").Result);
            Assert.Empty(WaitFor(service.GetByLimit, l => l.Length == 0));
        }
    }
}

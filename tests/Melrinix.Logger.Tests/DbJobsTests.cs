/*
 * Tests the database repository through GLogService against the database that LogContext connects
 * to. xUnit builds a new instance for each test, so the constructor migrates and empties the GLog
 * table before every test. Writes land in the background, so each read polls through
 * TestApplication.WaitFor. Logs builds records whose HappenedAt values are a set number of seconds
 * apart, which makes the order of reads checkable.
 */
using Melrinix.Logger.Data;
using Melrinix.Logger.Models;
using Melrinix.Logger.Repositories;
using Melrinix.Logger.Services;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using Xunit;

namespace Melrinix.Logger.Tests
{
    public class DbJobsTests
    {
        private readonly GLogService _service = new GLogService(new DbGLogRepository(new TestApplication()));

        public DbJobsTests()
        {
            using (var context = new LogContext())
            {
                context.Database.Migrate();
                context.Database.ExecuteSqlRaw("delete from GLog");
            }
        }

        /// <summary>
        /// Succeeds once at least count records read back; more than count also passes.
        /// </summary>
        private IGLog[] WaitFor(int count) => TestApplication.WaitFor(_service.GetByLimit, l => l.Length >= count);

        /// <summary>
        /// Record i is GetUsersLog(i), timed i * secondsApart seconds after the first; with
        /// secondsApart -1, each record is a second older than the one before it.
        /// </summary>
        private IGLog[] Logs(int count, int secondsApart)
        {
            var first = DateTimeOffset.UtcNow;
            return Enumerable.Range(0, count).Select(i =>
            {
                var log = _service.GetUsersLog(i);
                log.HappenedAt = first.AddSeconds(i * secondsApart);
                return log;
            }).ToArray();
        }

        [Fact]
        public void TheLoginComesFromDbLoginTxt()
        {
            var login = new SqlConnectionStringBuilder(new LogContext().Database.GetConnectionString());
            Assert.Equal(("tester", "test password"), (login.UserID, login.Password));
        }

        [Fact]
        public void InsertedRecordComesBackWithItsIdAndFields()
        {
            var log = _service.GetScreenLog(800, 600);
            _service.Insert(log);

            var stored = Assert.Single(WaitFor(1));
            Assert.True(stored.Id > 0);
            Assert.Equal((log.HappenedAt, log.Level, log.Descriminator, log.Source, log.Message),
                (stored.HappenedAt, stored.Level, stored.Descriminator, stored.Source, stored.Message));
        }

        [Fact]
        public void InsertBulkOfFiveKeepsItsOrderAndGetsItsIds()
        {
            var logs = Logs(5, 1);
            _service.InsertBulk(logs);

            // The Ids reach the records handed in once EF Core has read them back.
            var stored = TestApplication.WaitFor(_service.GetByLimit, l => l.Length == 5 && logs.All(log => log.Id > 0));
            Assert.Equal(logs.Select(l => l.Message), stored.Select(l => l.Message));
            Assert.Equal(logs.Select(l => l.Id), stored.Select(l => l.Id));
            // The Ids must be ascending in the read order, which here is also the insert order.
            Assert.Equal(stored.Select(l => l.Id).OrderBy(id => id), stored.Select(l => l.Id));
        }

        [Fact]
        public void GetByLimitReturnsTheHundredOldest()
        {
            var logs = Logs(105, -1);
            _service.InsertBulk(logs);

            var stored = WaitFor(100);
            // Of the 105 records, the oldest are those built last, indexes 104 down to 5, so the
            // read must return them oldest first and leave out indexes 0 to 4.
            Assert.Equal(logs.Reverse().Take(100).Select(l => l.HappenedAt), stored.Select(l => l.HappenedAt));
        }

        [Fact]
        public void DeleteRemovesExactlyTheGivenIds()
        {
            _service.LoginLog(3, 1024, 768, 1);
            var stored = WaitFor(3);

            // Deletes the first and third of three, so only the middle record may remain.
            _service.Delete(new[] { stored[0].Id, stored[2].Id });

            var left = TestApplication.WaitFor(_service.GetByLimit, l => l.Length < 3);
            Assert.Equal(stored[1].Id, Assert.Single(left).Id);
        }

        [Fact]
        public void UploadPostsTheRecordsThenDeletesThem() => TestApplication.UploadPostsTheRecordsThenDeletesThem(_service);
    }
}

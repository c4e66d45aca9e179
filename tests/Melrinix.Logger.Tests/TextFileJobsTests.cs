/*
 * Tests the text file repository through GLogService on "Glog.txt" in the working folder, which is
 * deleted before each test. Each record's Message holds a JSON MessageDto carrying the
 * application's context, and Text takes that DTO's own Message, the readable line. Writes land in
 * the background, so the tests poll with TestApplication.WaitFor before asserting.
 */
using Melrinix.Logger.Models;
using Melrinix.Logger.Repositories;
using Melrinix.Logger.Services;
using Melrinix.Logger.Utilities;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Melrinix.Logger.Tests
{
    public class TextFileJobsTests
    {
        private readonly GLogService _service = new GLogService(new TextFileRepository(new TestApplication()));

        public TextFileJobsTests()
        {
            File.Delete("Glog.txt");
        }

        private IGLog[] WaitFor(int count) => TestApplication.WaitFor(_service.GetByLimit, l => l.Length >= count);

        private static string Text(IGLog log) => JsonConvert.DeserializeObject<GLog.MessageDto>(log.Message).Message;

        [Fact]
        public void ErrorKeepsThreeLevelsOfTheChainWithTheApplicationContext()
        {
            // The chain is four exceptions deep; the record must keep level 3 and drop level 4.
            var ex = new Exception("level 1", new Exception("level 2", new Exception("level 3", new Exception("level 4"))));
            _service.InserMelrinixError(ex);

            var log = Assert.Single(WaitFor(1));
            Assert.Equal(Enums.LogLevel.Error, log.Level);
            Assert.Equal("Sales|2.1", log.Source);
            Assert.Equal("Tests", log.Descriminator);
            Assert.Equal(TimeSpan.Zero, log.HappenedAt.Offset);
            var dto = JsonConvert.DeserializeObject<GLog.MessageDto>(log.Message);
            Assert.Equal(("2.1", "Test Company", Environment.MachineName, true, "tester", "42"),
                (dto.Version, dto.CompanyName, dto.MachineName, dto.IsMain, dto.LoggedUser, dto.BusinessId));
            Assert.Contains("Exception: level 3", dto.Message);
            Assert.DoesNotContain("level 4", dto.Message);
        }

        [Fact]
        public void FormOpenedAndClosedAreInfoRecords()
        {
            _service.InsertFormOpenned("Orders");
            _service.InsertFormClosed("Orders");

            var logs = WaitFor(2);
            Assert.All(logs, l => Assert.Equal(Enums.LogLevel.Info, l.Level));
            // Sorting the texts makes the check independent of the order the two records read back
            // in; "Form Closed" sorts first.
            Assert.Equal(new[] { "Form Closed : Orders", "Form Openned : Orders" }, logs.Select(Text).OrderBy(t => t));
        }

        [Fact]
        public void InfoMessageIsAWarnRecord()
        {
            _service.InsertInfoMessages("Backup", "done");

            var log = Assert.Single(WaitFor(1));
            Assert.Equal(Enums.LogLevel.Warn, log.Level);
            Assert.Equal("Info Message : Backup : done", Text(log));
        }

        [Fact]
        public void LoginLogWritesUsersScreenAndDongles()
        {
            _service.LoginLog(5, 1920, 1080, 2);

            // LoginLog's three records must read back in this order: users, screen area, dongles.
            Assert.Equal(new[] { "Users Count : 5", "Screen WorkingArea : Width :1920 --- Height : 1080", "Dongles Number : 2" },
                WaitFor(3).Select(Text));
        }

        [Fact]
        public void GetByLimitSkipsAnEntryThatDoesNotParse()
        {
            // The file starts with a separator followed by text that is no record; the read must
            // skip it and still return the two records inserted after it, in order.
            File.WriteAllText("Glog.txt", "|---Separator---|not a record\n");
            _service.InsertBulk(new[] { _service.GetUsersLog(1), _service.GetDonglesNumberLog(3) });

            Assert.Equal(new[] { "Users Count : 1", "Dongles Number : 3" }, WaitFor(2).Select(Text));
        }

        [Fact]
        public void DeleteEmptiesTheFile()
        {
            _service.Insert(_service.GetUsersLog(1));
            WaitFor(1);

            // Only Id 0 is passed, yet the test expects the file to end up empty.
            _service.Delete(new long[] { 0 });

            Assert.Empty(TestApplication.WaitFor(_service.GetByLimit, l => l.Length == 0));
            Assert.Equal("", File.ReadAllText("Glog.txt"));
        }

        [Fact]
        public void DeleteKeepsTheRecordsWrittenAfterTheRead()
        {
            _service.Insert(_service.GetUsersLog(1));
            var read = WaitFor(1);
            _service.Insert(_service.GetDonglesNumberLog(2));
            WaitFor(2);

            // read holds only the first record; the second is written after that read, and Delete
            // must leave it in place.
            _service.Delete(read.Select(l => l.Id).ToArray());

            var left = TestApplication.WaitFor(_service.GetByLimit, l => l.Length < 2);
            Assert.Equal("Dongles Number : 2", Text(Assert.Single(left)));
        }

        [Fact]
        public void UploadPostsTheRecordsThenDeletesThem() => TestApplication.UploadPostsTheRecordsThenDeletesThem(_service);

        [Fact]
        public void UploadStopsWhenTheServiceRefusesTheBatch()
        {
            // Forty-nine records plus one default GLog, a batch the test expects the web service
            // to refuse; Upload must still end within 10 seconds, and all 50 records must remain.
            _service.InsertBulk(Enumerable.Range(0, 49).Select(i => _service.GetUsersLog(i)).Append(new GLog()).ToArray());
            WaitFor(50);

            Assert.True(_service.Upload().Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(50, _service.GetByLimit().Length);
        }
    }
}

using Melrinix.Logger.Repositories;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melrinix.Logger.Models;

namespace Melrinix.Logger.Services
{
    /// <summary>
    /// Thin pass-through; every call goes straight to the injected repository, which decides
    /// storage and threading.
    /// </summary>
    public class GLogService : IGLogService
    {
        private readonly IGLogRepository _gLog;

        public GLogService(IGLogRepository gLog)
        {
            _gLog = gLog;
        }

        public void Delete(long[] ids) => _gLog.Delete(ids);
        public IGLog[] GetByLimit() => _gLog.GetByLimit();

        public IGLog GetDonglesNumberLog(int donglesNumber) => _gLog.GetDonglesNumberLog(donglesNumber);

        public IGLog GetScreenLog(double width, double height) => _gLog.GetScreenLog(width, height);

        public IGLog GetUsersLog(int usersCount) => _gLog.GetUsersLog(usersCount);

        /// <summary>
        /// Returns at once; the record is written in the background after the exception text is
        /// built.
        /// </summary>
        public void InserMelrinixError(Exception ex) => _gLog.InserMelrinixError(ex);

        public void Insert(IGLog gLog) => _gLog.Insert(gLog);

        public void InsertBulk(IGLog[] gLogs) => _gLog.InsertBulk(gLogs);
        public void InsertBulk(IEnumerable<IGLog> gLogs) => _gLog.InsertBulk(gLogs);

        public void InsertFormClosed(string formName) => _gLog.InsertFormClosed(formName);

        public void InsertFormOpenned(string formName) => _gLog.InsertFormOpenned(formName);

        public void InsertInfoMessages(string name, string message) => _gLog.InsertInfoMessages(name, message);

        public void LoginLog(int usersCount, double width, double height, int donglesNumber) => _gLog.LoginLog(usersCount, width, height, donglesNumber);

        /// <summary>
        /// The returned task completes without throwing even when the upload fails, because the
        /// repository swallows errors.
        /// </summary>
        public Task Upload() => _gLog.Upload();
    }
}

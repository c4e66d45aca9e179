/*
 * Passes each logging call straight to the injected repository and adds no behaviour of its own.
 * Timing, threading and error handling are whatever the repository does.
 */
using Melrinix.Logger.Repositories;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melrinix.Logger.Models;

namespace Melrinix.Logger.Services
{
    public class GLogService : IGLogService
    {
        private readonly IGLogRepository _gLogRepository;

        public GLogService(IGLogRepository gLogRepository)
        {
            _gLogRepository = gLogRepository;
        }

        public void Delete(long[] ids) => _gLogRepository.Delete(ids);
        /// <summary>
        /// Can return null when the database repository's read fails.
        /// </summary>
        public IGLog[] GetByLimit() => _gLogRepository.GetByLimit();

        public IGLog GetDonglesNumberLog(int donglesNumber) => _gLogRepository.GetDonglesNumberLog(donglesNumber);

        public IGLog GetScreenLog(double width, double height) => _gLogRepository.GetScreenLog(width, height);

        public IGLog GetUsersLog(int usersCount) => _gLogRepository.GetUsersLog(usersCount);

        /// <summary>
        /// The repository's error method is async void, so this returns before the record is
        /// written.
        /// </summary>
        public void InserMelrinixError(Exception ex) => _gLogRepository.InserMelrinixError(ex);

        public void Insert(IGLog gLog) => _gLogRepository.Insert(gLog);

        /// <summary>
        /// The array overload exists beside the IEnumerable one, and both end at the same
        /// repository method.
        /// </summary>
        public void InsertBulk(IGLog[] gLogs) => _gLogRepository.InsertBulk(gLogs);
        public void InsertBulk(IEnumerable<IGLog> gLogs) => _gLogRepository.InsertBulk(gLogs);

        public void InsertFormClosed(string formName) => _gLogRepository.InsertFormClosed(formName);

        public void InsertFormOpenned(string formName) => _gLogRepository.InsertFormOpenned(formName);

        public void InsertInfoMessages(string name, string message) => _gLogRepository.InsertInfoMessages(name, message);

        public void LoginLog(int usersCount, double width, double height, int donglesNumber) => _gLogRepository.LoginLog(usersCount, width, height, donglesNumber);

        /// <summary>
        /// Returns the repository's task, so awaiting it waits for the whole upload loop.
        /// </summary>
        public Task Upload() => _gLogRepository.Upload();
    }
}

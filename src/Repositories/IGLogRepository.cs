/*
 * Contract for log storage and log events, implemented through BaseGLogRepository. In the shown
 * implementations, Insert, InsertBulk and Delete return before their work finishes.
 */
using Melrinix.Logger.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Melrinix.Logger.Repositories
{
    public interface IGLogRepository
    {
        void Insert(IGLog gLog);
        void InsertBulk(IEnumerable<IGLog> gLogs);
        void InserMelrinixError(Exception ex);
        void InsertFormOpenned(string formName);
        void InsertFormClosed(string formName);
        void InsertInfoMessages(string name, string message);
        void Delete(long[] ids);
        void LoginLog(int usersCount, double width, double height, int donglesNumber);

        /// <summary>
        /// These three build records without storing them, so LoginLog can write them in one batch.
        /// </summary>
        IGLog GetScreenLog(double width, double height);
        IGLog GetUsersLog(int usersCount);
        IGLog GetDonglesNumberLog(int donglesNumber);

        IGLog[] GetByLimit();

        Task Upload();

    }
}

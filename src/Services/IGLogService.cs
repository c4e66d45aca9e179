/*
 * Defines a contract for creating, storing, deleting, reading and uploading IGLog entries, with
 * helpers that build entries from screen size, user count and dongle count.
 */
using System.Collections.Generic;
using Melrinix.Logger.Models;
using System.Threading.Tasks;
using System;

namespace Melrinix.Logger.Services
{
    public interface IGLogService
    {
        void Insert(IGLog gLog);
        void InsertBulk(IEnumerable<IGLog> gLogs);
        void InserMelrinixError(Exception ex);
        void InsertFormOpenned(string formName);
        void InsertFormClosed(string formName);
        void InsertInfoMessages(string name, string message);
        void Delete(long[] ids);
        void LoginLog(int usersCount, double width, double height, int donglesNumber);
        IGLog GetScreenLog(double width, double height);
        IGLog GetUsersLog(int usersCount);
        IGLog GetDonglesNumberLog(int donglesNumber);
        IGLog[] GetByLimit();
        /// <summary>
        /// The only asynchronous member; callers should await the returned Task.
        /// </summary>
        Task Upload();
    }
}

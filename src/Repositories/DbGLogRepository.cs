/*
 * Database storage for log records through LogContext. Each operation opens its own context, and
 * inserts and deletes run in the background through DoAction.
 */
using Microsoft.EntityFrameworkCore;
using Melrinix.Logger.Data;
using Melrinix.Logger.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melrinix.Logger.Repositories
{
    public class DbGLogRepository : BaseGLogRepository
    {
        public DbGLogRepository(IMessageDetails messageDetails) : base(messageDetails)
        {
        }

        /// <summary>
        /// Batch size for GetByLimit, and therefore for each upload pass.
        /// </summary>
        private static readonly int limit = 100;

        public override IGLog[] GetByLimit()
        {
            try
            {
                using (var context = new LogContext())
                {
                    // Returns the oldest records first by HappenedAt, at most 100 of them.
                    var logs = context.GLog.OrderBy(c => c.HappenedAt).Take(limit).ToList();
                    return logs.Cast<IGLog>().ToArray();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override void Insert(IGLog gLog)
        {
            DoAction(() =>
            {
                using (var context = new LogContext())
                {
                    // The cast needs the concrete GLog type, because only that type is mapped.
                    context.GLog.Add((GLog) gLog);
                    context.SaveChanges();
                }
            });
        }

        public override void InsertBulk(IEnumerable<IGLog> gLogs)
        {
            DoAction(() =>
            {
                // The cast runs in the background, so a lazily built sequence is enumerated there,
                // after the call has returned.
                var logs = gLogs.Cast<GLog>().ToList();
                using (var context = new LogContext())
                {
                    context.GLog.AddRange(logs);
                    context.SaveChanges();
                }
            });
        }

        public override void Delete(long[] ids)
        {
            DoAction(() =>
            {
                using (var context = new LogContext())
                {
                    // Builds one numbered placeholder per id so the values are passed as
                    // parameters. For example, ids 7 and 9 give "delete from Glog where Id in
                    // ({0},{1})".
                    var parameters = string.Join(",", ids.Select((id, index) => "{" + index + "}"));
                    context.Database.ExecuteSqlRaw("delete from Glog where Id in (" + parameters + ")", ids.Cast<object>().ToArray());
                }
            });
        }
    }
}

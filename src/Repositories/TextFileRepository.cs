/*
 * Stores log records in Glog.txt as JSON entries, each preceded by a separator marker. Reads parse
 * the whole file, and writes append in the background under a shared lock. Delete rewrites the
 * file without the records that were already read.
 */
using Melrinix.Logger.Data;
using Melrinix.Logger.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melrinix.Logger.Repositories
{
    public class TextFileRepository : BaseGLogRepository
    {
        public TextFileRepository(IMessageDetails messageDetails) : base(messageDetails)
        {
        }

        /// <summary>
        /// This is a relative path, so the file's location follows the process's current directory.
        /// </summary>
        private static readonly string _glogPath = "Glog.txt";
        private static readonly string[] _separator = { "|---Separator---|" };

        /// <summary>
        /// Background writes overlap; appends from two threads at once overwrite each other.
        /// </summary>
        private static readonly object _fileLock = new object();

        /// <summary>
        /// Each entry is the separator, then the record's JSON, then a newline, which the JSON
        /// reader ignores as whitespace.
        /// </summary>
        private static string ToEntry(IGLog gLog) =>
            $"{string.Join("",_separator)}{JsonConvert.SerializeObject(gLog)}{Environment.NewLine}";

        public override IGLog[] GetByLimit()
        {
            try
            {
                if (!System.IO.File.Exists(_glogPath))
                    return new IGLog[] { };
                
                var fileContent = System.IO.File.ReadAllText(_glogPath);
                // Removes every occurrence of this type-name text from the file before parsing.
                fileContent = fileContent.Replace("Sales.Model.GeneralLog.GLog", "");

                // The file starts with a separator, so the first piece is empty and is skipped
                // below.
                var entries = fileContent.Split(_separator, StringSplitOptions.None);
                var logs = new List<GLog>();

                foreach (var item in entries)
                {
                    if (string.IsNullOrEmpty(item?.Trim()))
                    {
                        continue;
                    }
                    // An entry that fails to parse is dropped, so one damaged record does not
                    // block the rest. Every parsed record is returned, not a limited batch.
                    try
                    {
                        logs.Add(JsonConvert.DeserializeObject<GLog>(item));
                    }
                    catch
                    {
                        //ignored
                    }
                }
                return logs.Cast<IGLog>().ToArray();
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
                // The lock is static, so it orders appends among all instances of this class
                // within one process.
                lock (_fileLock)
                    System.IO.File.AppendAllText(_glogPath, ToEntry(gLog));
            });
        }

        public override void InsertBulk(IEnumerable<IGLog> gLogs)
        {
            DoAction(() =>
            {
                // All entries are joined first, so the batch goes in a single append.
                var fileContent = string.Concat(gLogs.Select(ToEntry));
                lock (_fileLock)
                    System.IO.File.AppendAllText(_glogPath, fileContent);
            });
        }

        /// <summary>
        /// File records carry no Id; GetByLimit reads them in file order and writes only append, so
        /// the given ids stand for the first records. Those go, with entries that do not parse;
        /// records written after the read stay.
        /// </summary>
        public override void Delete(long[] ids)
        {
            DoAction(() =>
            {
                lock (_fileLock)
                    System.IO.File.WriteAllText(_glogPath, string.Concat(GetByLimit().Skip(ids.Length).Select(ToEntry)));
            });
        }
    }
}

/*
 * Shared log-writing logic for repositories. Subclasses provide storage through GetByLimit,
 * Insert, InsertBulk and Delete. This class turns events such as errors, forms opening and
 * closing, and login statistics into GLog records built from the injected IMessageDetails. Upload
 * reads stored records in batches, posts each batch as JSON over HTTP, and deletes it on success.
 * DoAction is the helper subclasses use to move storage work off the caller's thread.
 */
using Melrinix.Logger.Models;
using Melrinix.Logger.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Melrinix.Logger.Repositories
{
    public abstract class BaseGLogRepository:IGLogRepository
    {
        private readonly IMessageDetails _messageDetails;
        
        public abstract IGLog[] GetByLimit();

        public abstract void Insert(IGLog gLog);

        public abstract void InsertBulk(IEnumerable<IGLog> gLogs);
        public abstract void Delete(long[] ids);

        protected BaseGLogRepository( IMessageDetails messageDetails)
        {
            _messageDetails = messageDetails;
        }

        /// <summary>
        /// Runs the action on the thread pool and returns at once. Exceptions are swallowed, so
        /// callers never learn whether a write succeeded, and a null action does nothing.
        /// </summary>
        internal static void DoAction(Action action)
        {
            Task.Run(() =>
            {
                try
                {
                    action?.Invoke();
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Writes the message and stack trace of the exception and of at most two inner exceptions,
        /// stopping earlier when the chain ends. With four nested levels, the innermost one is left
        /// out.
        /// </summary>
        internal static string ExceptionTree(Exception ex)
        {
            var sb= new StringBuilder();
            var counter = 0;

            do
            {

                sb.AppendLine("Exception: " + ex.Message);
                sb.AppendLine("Stack Trace: " + ex.StackTrace);
                sb.AppendLine();
                ex = ex.InnerException;
                counter++;
            } while (ex!=null && counter<3);

            return sb.ToString();
        }

        /// <summary>
        /// Because this is async void, the caller returns before the record is even built. The
        /// exception text is formatted on the thread pool, and then Insert is called.
        /// </summary>
        public async void InserMelrinixError(Exception ex)
        {
            var message = await Task.Run(() => ExceptionTree(ex));
            var gLog = new GLog(Enums.LogLevel.Error, message, _messageDetails);
            Insert(gLog);
        }

        public void InsertFormOpenned(string formName)
        {
            var message = "Form Openned : " + formName;
            var gLog = new GLog(Enums.LogLevel.Info, message, _messageDetails);
            Insert(gLog);
        }

        public void InsertFormClosed(string formName)
        {
            var message = "Form Closed : " + formName;
            var gLog = new GLog(Enums.LogLevel.Info, message, _messageDetails);
            Insert(gLog);
        }

        public IGLog GetUsersLog(int usersCount)
        {
            var message = $"Users Count : {usersCount}";
            return new GLog(Enums.LogLevel.Info, message, _messageDetails);
        }

        public void InsertInfoMessages(string name, string message)
        {
            var logMessage = $"Info Message : {name} : {message}";
            // Info messages are stored at Warn level.
            var gLog = new GLog(Enums.LogLevel.Warn, logMessage, _messageDetails);
            Insert(gLog);
        }

        public IGLog GetScreenLog(double width,double height)
        {
            var message = $"Screen WorkingArea : Width :{width} --- Height : {height}";
            return new GLog(Enums.LogLevel.Info, message, _messageDetails);
        }

        /// <summary>
        /// The three login records go through a single InsertBulk so they are written together.
        /// </summary>
        public void LoginLog(int usersCount, double width, double height, int donglesNumber)
        {
            IGLog[] logs =
            {
                GetUsersLog(usersCount),
                GetScreenLog(width,height),
                GetDonglesNumberLog(donglesNumber)
            };
            InsertBulk(logs);
        }

        public IGLog GetDonglesNumberLog(int donglesNumber)
        {
            var message = $"Dongles Number : {donglesNumber}";
            return new GLog(Enums.LogLevel.Info, message, _messageDetails);
        }

        /// <summary>
        /// Each call creates a new client and sets the process-wide ServicePointManager to TLS 1.2
        /// with Expect100Continue, which affects every other connection in the process. The timeout
        /// defaults to 15 minutes; a positive timeOut replaces it in minutes, so 2 gives two
        /// minutes.
        /// </summary>
        private static HttpClient GetHttpClient(bool withHeader=true,int timeOut=0)
        {
            HttpClient client = new HttpClient();
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.Timeout = TimeSpan.FromMinutes(15);
            if (timeOut > 0)
                client.Timeout = TimeSpan.FromMinutes(timeOut);
            return client;
        }

        /// <summary>
        /// Sends stored records in batches and deletes each batch only after a success status; a
        /// failed post ends the upload and leaves the rows for the next call.
        /// </summary>
        public async Task Upload()
        {
            try
            {
                // If the ping does not succeed, nothing is read or sent.
                var connected = PingGoogle();

                if (!connected)
                    return;

                using var client = GetHttpClient();

                var logs = GetByLimit();

                while (logs.Length>0)
                {
                    var json = JsonConvert.SerializeObject(logs);
                    var data = new StringContent(json, Encoding.UTF8, "application/json");

                    // The whole batch goes in one POST body as a JSON array of records.
                    using var res = await client.PostAsync("https://logs.example/api/v1/logs", data);

                    var apiResult = await res.Content.ReadAsStringAsync();

                    if (res.IsSuccessStatusCode)
                    {
                        var ids = logs.Select(c => c.Id).ToArray();
                        Delete(ids);
                    }
                    else
                        return;
                    logs=GetByLimit();
                    // After a successful post, the loop continues only while the next read returns
                    // at least 50 records, so a batch of 49 waits for a later call.
                    if (logs.Length < 50)
                        return;
                }
                
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Sends one ping with a 32-byte buffer and a one-second timeout; any failure, including an
        /// exception, counts as offline.
        /// </summary>
        private static bool PingGoogle()
        {
            try
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                var host = "google.com";
                var buffer = new byte[32];
                var timeout = 1000;
                var pingOptions = new System.Net.NetworkInformation.PingOptions();
                var reply = ping.Send(host, timeout, buffer, pingOptions);
                return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

/*
 * Talks to the locking service through a single shared LockingClient and one stored session token.
 * Each public call goes through Do(op, msgs). If no token is held, it first runs BeginSession,
 * then writes the request as text lines, encodes it with EncodeC and decodes the reply with
 * DecodeC. An InvalidSession reply clears the token and repeats the call, so a new session is
 * begun first.
 */
using Locking.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;

namespace Locking.API
{
    public static class Lock
    {
        /// <summary>
        /// Taken from line index 2 of a BeginSession reply and sent as the third request line. It
        /// is cleared on InvalidSession and by ResetSession("?").
        /// </summary>
        private static string mToken;

        // Public API
        public async static Task<bool> Ping()
        {
            try
            {
                // Goes straight to the byte overload with no payload, so no session is begun and
                // no header is written.
                return (await Do(OP.GetVersion, (byte[])null)).IsOK();
            }
            catch { return false; }
        }

        public async static Task<License> GetLicense()
        {
            // If communication fails, Do yields "", and ToLines turns that into an empty array, so
            // License.Parse returns null.
            var data = await GetData("");
            return License.Parse(data);
        }

        public async static Task<bool> RenewLicense()
        {
            var (result, _) = await Do(OP.Renew);
            return result.IsOK();
        }

        public async static Task<bool> ResetSession(string id)
        {
            var (result, _) = await Do(OP.ResetSession, id);
            if (result.IsOK())
            {
                // Only the id "?" drops the local token, so the next call begins a new session.
                if (id == "?") mToken = null;
                return true;
            }
            return false;
        }

        public async static Task<string> GetData(string schema = "")
        {
            var (_, data) = await Do(OP.GetData, schema, "");
            return data;
        }

        public async static Task<IEnumerable<string>> GetLogs()
        {
            var data = await GetData("Logs");
            // The first two reply lines are skipped; on failure the reply is "" and the result is
            // empty.
            var logs = data.ToLines().Skip(2);
            return logs;
        }

        public async static Task<IEnumerable<Session>> GetSessions()
        {
            var data = await GetData("Sessions");
            var lines = data.ToLines();
            // Select is lazy, so Session.Parse runs only when enumerated; blank lines give null
            // items and date errors surface then.
            var sessions = lines.Skip(2).Select(s => Session.Parse(s));
            return sessions;
        }

        static LockingClient sClient = null;
        static object _Sync = new object();
        /// <summary>
        /// Under _Sync, a faulted client is thrown away and a new one is made when none exists.
        /// </summary>
        static LockingClient Client
        {
            get
            {
                lock (_Sync)
                {
                    if (sClient?.State == CommunicationState.Faulted)
                        sClient = null;
                    if (sClient == null)
                        sClient = new LockingClient();
                    return sClient;
                }
            }
        }

        private async static Task<(ERR, string)> Do(OP op, params object[] msgs)
        {
            // Layout: two header lines, the token (empty if null), user and OS lines for
            // BeginSession only, then one line per message, with null giving an empty line.
            var sb = new StringBuilder("1\n1")
                .AppendLine();

            // Create a new session if necessary
            if (mToken == null && mToken.IsBlank() && op != OP.BeginSession && op != OP.QuerySession)
            {
                var (result, data) = await Do(OP.BeginSession);
                if (result == ERR.OK)
                {
                    var l = data.ToLines();
                    if (l.Length > 2)
                        mToken = l[2];
                }
            }

            sb.AppendLine(mToken);

            if (op == OP.BeginSession)
            {
                var user = Environment.UserName;
                if (!string.IsNullOrEmpty(Environment.UserDomainName))
                    user += $"@{Environment.UserDomainName}";
                if (!string.IsNullOrEmpty(Environment.MachineName) && !string.Equals(Environment.UserDomainName, Environment.MachineName))
                    user = Environment.MachineName + "\\" + user;
                sb.AppendLine(user);
                sb.AppendLine(Environment.OSVersion.ToString());
            }

            foreach (var m in msgs)
                sb.AppendLine(m?.ToString() ?? "");

            var (err, rdata) = await Do(op, sb.ToString().ToB());
            if (err == ERR.InvalidSession)
            {
                mToken = null;
                return await Do(op, msgs);
            }

            // A failed exchange returns null bytes, which ToS turns into "".
            return (err, rdata.ToS());
        }

        private async static Task<Tuple<ERR, byte[]>> Do(OP op, byte[] data)
        {
            try
            {
                var (err, response) = await Client.PerformAsync((int)op, data.EncodeC());
                return Tuple.Create((ERR)err, response.DecodeC());
            }
            catch
            {
                // After any failure, a faulted client is dropped, an open one is closed and the
                // shared client cleared, so the next call builds a fresh one; the result is
                // Communication with no data.
                ResetIfFaulted();
            }

            if (sClient?.State == CommunicationState.Opened)
                await sClient?.CloseAsync();
            lock (_Sync)
                sClient = null;

            return Tuple.Create(ERR.Communication, (byte[])null);
        }

        public static void ResetIfFaulted()
        {
            if (sClient?.State == CommunicationState.Faulted)
                sClient = null;
        }
    }

}

/*
 * Records one message through ReqRespDNClient.Request.RecordErrMsg when constructed and never
 * changes the running identity; the three arguments go unused and Dispose does nothing.
 */
using System;

namespace ValbeLia
{
    public class Impersonator : IDisposable
    {
        public Impersonator(string username, string domain, string password)
        {
            ReqRespDNClient.Request.RecordErrMsg("Impersonator", "NET8: Impersonation not yet implemented - running as current user");
        }

        public void Dispose()
        {
        }
    }
}

/*
 * Event arguments carrying one QueryRequest, which only the constructor can set.
 */
using System;

namespace Installer.InstallerUtil
{
    public class QueryRequestArgs : EventArgs
    {
        public QueryRequestArgs(QueryRequest queryRequest)
        {
            QueryRequest = queryRequest;
        }

        public QueryRequest QueryRequest { get; private set; }
    
    }
}

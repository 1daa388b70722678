/*
 * Holds a query element, a slot for its result and a wait handle.
 */
using System.Xml.Linq;
using System.Threading;

namespace Installer.InstallerUtil
{
    public class QueryRequest
    {
        public XElement xResult;
        public XElement xQuery;
        public EventWaitHandle waitHandle;    
    }
}

/*
 * Event arguments carrying one XML element, which any holder can replace after construction.
 */
using System.Xml.Linq;
using System;

namespace Installer.InstallerUtil
{
    public class XElementArgs : EventArgs
    {
        public XElement xElement { get; set; }

        public XElementArgs(XElement xElement)
        {
            this.xElement = xElement;
        }
    }
}

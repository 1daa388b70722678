using System;
using System.Management;
using Installer.InstallerUtil;

#region Comment
//Operating System	Version number
//Windows 10 Preview*	10.0*
//Windows Server 2016 Technical Preview*	10.0
//Windows 8.1	6.3*
//Windows Server 2012 R2	6.3*
//Windows 8	6.2
//Windows Server 2012	6.2
//Windows 7	6.1
//Windows Server 2008 R2	6.1
//Windows Server 2008	6.0
//Windows Vista	6.0
//Windows Server 2003 R2	5.2
//Windows Server 2003	5.2
//Windows XP Professional x64 Edition	5.2
//Windows XP	5.1
//Windows 2000	5.0
//
#endregion
namespace InstallTools.Utility
{
    /// <summary>
    /// Numbered in release order, not by version number. Windows 7 and Server 2008 R2 both report
    /// 6.1 but get separate values. NotSet is the zero default.
    /// </summary>
    public enum OSType
    {
        NotSet = 0,
        WindowsXP=1,
        WindowsServer2003=2,
        WindowsVista=3,
        WindowsServer2008=4,
        Windows7=5,
        WindowsServer2008R2=6,
        Windows8=7,
        Windows8_1=8,
        WindowsServer2012=9,
        WindowsServer2012R2=10,
        Windows10=11,
        WindowsServer2016=12,
        NotValid=13
    }

}

namespace Installer
{
    /// <summary>
    /// A request named in the page configuration, and the broker file it comes from.
    /// </summary>
    public class BrokerRequest
    {
        public string RequestName { get; set; }
        public string BrokerFileName { get; set; }
    }
}

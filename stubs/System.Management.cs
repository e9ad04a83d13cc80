// Stand-in for System.Management (WMI), which SerialCommunication's private GetBluetoothPort() asks for
// the Plug and Play entities. Mono ships the assembly, but its ManagementObjectSearcher.Get() throws
// NotImplementedException, and there is no Plug and Play manager here to ask: the query finds no entity.
namespace System.Management
{
    public class ManagementObject
    {
        private readonly Collections.Generic.Dictionary<string, object> _properties = new Collections.Generic.Dictionary<string, object>();

        public object this[string propertyName] { get { return _properties[propertyName]; } }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObject[] Get()
        {
            return new ManagementObject[0];
        }
    }
}

// Stand-in for System.Management's ManagementObject, which works only on Windows:
// one row that ManagementObjectSearcher builds from this machine. Built off Windows only.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        public ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;
    }
}

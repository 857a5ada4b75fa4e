// Stand-in for System.Management, the client of WMI (a Windows service that Mono does not have).
// It answers from an in-memory set of WMI instances that the host fills with
// ManagementClass.AddInstance; class and property names match without regard to case, as in WMI.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementException : Exception
    {
        internal ManagementException(string message) : base(message)
        {
        }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class ManagementClass
    {
        private static readonly List<ManagementObject> instances = new List<ManagementObject>();
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public List<ManagementObject> GetInstances()
        {
            lock (instances)
                return instances.FindAll(instance => string.Equals(instance.ClassName, className, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The host's part: adds an instance of the class, to be filled with SetPropertyValue.
        /// </summary>
        public static ManagementObject AddInstance(string className)
        {
            ManagementObject instance = new ManagementObject(className);
            lock (instances)
                instances.Add(instance);
            return instance;
        }

        public static void RemoveInstances()
        {
            lock (instances)
                instances.Clear();
        }
    }

    public class ManagementObject
    {
        private readonly string path;

        /// <summary>
        /// path is a class name, or a class and key such as win32_logicaldisk.deviceid="C:".
        /// </summary>
        public ManagementObject(string path)
        {
            this.path = path;
            ClassName = path.Split('.')[0];
            Properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);
        }

        internal string ClassName { get; private set; }

        public Dictionary<string, PropertyData> Properties { get; private set; }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }

        public void SetPropertyValue(string propertyName, object value)
        {
            Properties[propertyName] = new PropertyData { Value = value };
        }

        /// <summary>
        /// Binds to the instance of the class whose key property has the value in the path.
        /// </summary>
        public void Get()
        {
            string[] key = path.Substring(ClassName.Length + 1).Split(new[] { '=' }, 2);
            string value = key[1].Trim('"');
            foreach (ManagementObject instance in new ManagementClass(ClassName).GetInstances())
            {
                PropertyData property;
                if (instance.Properties.TryGetValue(key[0], out property) && string.Equals(Convert.ToString(property.Value), value, StringComparison.OrdinalIgnoreCase))
                {
                    Properties = instance.Properties;
                    return;
                }
            }
            throw new ManagementException("Not found");
        }
    }
}

using System.Reflection;

namespace ConnectionManager
{
    /// <summary>
    /// The program's product name and version, as its assembly states them.
    /// </summary>
    public class AppInfo
    {
        public string ProductName;

        public string Version;

        public AppInfo()
        {
            Assembly assembly = typeof(AppInfo).Assembly;
            ProductName = assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
            Version = assembly.GetName().Version.ToString();
        }
    }
}

// Stand-in for Microsoft.WindowsAzure.ConfigurationManager: reads the running program's .config
namespace Microsoft.Azure
{
    using System.Configuration;

    public static class CloudConfigurationManager
    {
        /// <summary>
        /// Returns the appSettings value of the key, null when absent
        /// </summary>
        public static string GetSetting(string strName)
        {
            return ConfigurationManager.AppSettings[strName];
        }
    }
}

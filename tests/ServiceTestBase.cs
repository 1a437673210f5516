/*
 * Gives each test its own service key under HKLM and its own temporary folder, which is where the
 * config file the tests read is kept. The key's ImagePath points to agent.exe in that folder, and
 * the tests reach the config file as agent.exe.config beside it. Dispose removes both the key and
 * the folder. Writing under HKLM needs administrator rights.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace EmailAgentNetConfig.Tests
{
    // registers a service of its own, whose ImagePath points into its own temporary folder
    public abstract class ServiceTestBase : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format is 32 hex digits with no dashes, so each test class instance gets a
        /// distinct service and folder.
        /// </summary>
        protected string m_strService = "EmailAgentNetTest" + Guid.NewGuid().ToString("N");
        protected string m_strDir;
        protected string m_strConfigPath;

        protected ServiceTestBase()
        {
            m_strDir = Path.Combine(Path.GetTempPath(), m_strService);
            Directory.CreateDirectory(m_strDir);
            m_strConfigPath = Path.Combine(m_strDir, "agent.exe") + ".config";
            using (RegistryKey objKey = Registry.LocalMachine.CreateSubKey(ServiceKey()))
            {
                // The image path is stored in quotes; only its folder is created, never agent.exe
                // itself.
                objKey.SetValue("ImagePath", "\"" + Path.Combine(m_strDir, "agent.exe") + "\"");
            }
        }

        public void Dispose()
        {
            // Passing false means Dispose does not throw if the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey(), false);
            Directory.Delete(m_strDir, true);
        }

        private string ServiceKey()
        {
            return @"System\CurrentControlSet\Services\" + m_strService;
        }

        protected XmlDocument LoadConfig()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(m_strConfigPath);
            return xmlDoc;
        }

        protected string LastQueue()
        {
            // If the file has no LastQueue entry, this throws and fails the test.
            return LoadConfig().SelectSingleNode("/configuration/appSettings/add[@key='LastQueue']/@value").Value;
        }
    }
}

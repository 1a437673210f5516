/*
 * Reads and edits the XML config file of a Windows service, which is found through the ImagePath
 * value under the service's registry key. Each queue appears twice in that file: as a section
 * element under configuration/Queues that holds add key/value entries, and as a section
 * declaration inside the Queues sectionGroup under configSections. LoadQueueList must run first,
 * because it resolves m_strConfigPath, creating the file with a default queue if it is missing,
 * and fills the name and path maps. Every other method reloads the file from disk, edits it, and
 * saves it again. Most of them also write the chosen section to the LastQueue appSetting, and
 * failures leave their message in m_strStatus.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;

namespace EmailAgentNetConfig
{
    class EmailAgentConfigManager
    {
        /// <summary>
        /// Key/value entries of the section last loaded or last given defaults; SaveQueueProperties
        /// writes exactly these entries and nothing else.
        /// </summary>
        public Dictionary<string, string> m_objProperties = new Dictionary<string, string>();
        /// <summary>
        /// Message of the most recent failure; it is not cleared when a later call succeeds.
        /// </summary>
        public string m_strStatus = "";
        public string m_strLastQueue = "";     // name of last section used in the application
        /// <summary>
        /// Maps an internal section element name such as "Queue1" to its display QueueName value.
        /// </summary>
        public Dictionary<string, string> m_objQueueNames = new Dictionary<string, string>();
        /// <summary>
        /// Maps a section element name to its QueuePath value; the PathExists overloads search only
        /// this map.
        /// </summary>
        private Dictionary<string, string> m_objQueuePaths = new Dictionary<string, string>();
        private string m_strConfigPath = null;      // path of the app's config file fetched from the registry

        /// <summary>
        /// Returns false with m_strStatus set if the config path cannot be resolved or the file
        /// cannot be read. Because LoadQueueProperties records its own errors in m_strStatus and
        /// does not throw them, a failure there still returns true.
        /// </summary>
        internal bool LoadQueueList(string strService)
        {
            if (!ObtainConfigPath(strService)) return false;

            XmlDocument xmlDoc = new XmlDocument();

            // Both maps are rebuilt from the file, so entries from an earlier load do not survive.
            m_objQueueNames.Clear();
            m_objQueuePaths.Clear();
            try
            {
                xmlDoc.Load(m_strConfigPath);

                XmlNode objQNode = xmlDoc.DocumentElement.SelectSingleNode("/configuration/Queues");
                // Section children with no QueueName or QueuePath entry are left out of the
                // matching map.
                foreach (XmlNode objNode in objQNode.ChildNodes)
                {
                    string strSectionName = objNode.Name;
                    XmlNode objQNameNode = objNode.SelectSingleNode("add[@key='QueueName']");
                    if (objQNameNode != null)
                    {
                        string strQName = objQNameNode.Attributes["value"].InnerText;
                        m_objQueueNames[strSectionName] = strQName;
                    }
                    XmlNode objQPathNode = objNode.SelectSingleNode("add[@key='QueuePath']");
                    if (objQPathNode != null)
                    {
                        string strQPath = objQPathNode.Attributes["value"].InnerText;
                        m_objQueuePaths[strSectionName] = strQPath;
                    }
                }

                m_strLastQueue = GetAppSetting(xmlDoc, "LastQueue");
                // Loading the last-used section also writes LastQueue back and saves the file.
                LoadQueueProperties(m_strLastQueue);
            }
            catch (Exception e)
            {
                m_strStatus = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The name is appended to an XPath, so it must be a valid element name. If the section is
        /// missing, the resulting exception is caught into m_strStatus and m_objProperties stays
        /// empty.
        /// </summary>
        public void LoadQueueProperties(string strName)
        {
            XmlDocument xmlDoc = new XmlDocument();

            // Cleared before loading, so a failed load leaves no properties from the previous
            // queue.
            m_objProperties.Clear();
            try
            {
                xmlDoc.Load(m_strConfigPath);

                XmlNode objSection = xmlDoc.DocumentElement.SelectSingleNode("/configuration/Queues/" + strName);
                foreach (XmlNode objNode in objSection.ChildNodes)
                {
                    // Only add elements that carry both key and value attributes, and have a
                    // non-empty key, are taken; a repeated key keeps its last value.
                    if (objNode.Name != "add") continue;
                    if (objNode.Attributes["key"] == null) continue;
                    if (objNode.Attributes["value"] == null) continue;
                    string strKey = objNode.Attributes["key"].InnerText;
                    string strVal = objNode.Attributes["value"].InnerText;
                    if (strKey != null && strKey.Length > 0)
                    {
                        m_objProperties[strKey] = strVal;
                    }
                }

                AddAppSetting(xmlDoc, "LastQueue", strName);
                xmlDoc.Save(m_strConfigPath);
            }
            catch (Exception e)
            {
                m_strStatus = e.Message;
            }
        }

        // add/edit a section in the config file based on the current m_objProperties
        public bool SaveQueueProperties(string strName)
        {
            XmlDocument xmlDoc = new XmlDocument();

            try
            {
                xmlDoc.Load(m_strConfigPath);

                XmlNode objSectionsNode = xmlDoc.DocumentElement.SelectSingleNode("/configuration/Queues");
                if (objSectionsNode == null)
                {
                    throw new Exception("Could not find the node <configuration><Queues>");
                }

                // The existing section is removed and rebuilt at the end of Queues. Saving
                // therefore moves the queue to the last position, which changes load order and the
                // neighbour DeleteQueue picks. Entries absent from m_objProperties are dropped
                // from the file.
                XmlNode objSectionNode = objSectionsNode.SelectSingleNode(strName);
                if (objSectionNode != null)
                {
                    objSectionsNode.RemoveChild(objSectionNode);
                }

                objSectionNode = xmlDoc.CreateElement(strName);

                foreach (KeyValuePair<string, string> objInfo in m_objProperties)
                {
                    XmlElement objItem = xmlDoc.CreateElement("add");
                    objItem.SetAttribute("key", objInfo.Key);
                    objItem.SetAttribute("value", objInfo.Value);

                    objSectionNode.AppendChild(objItem);
                }

                objSectionsNode.AppendChild(objSectionNode);

                xmlDoc.Save(m_strConfigPath);

                // Reads QueuePath after the file is already saved; if that key is missing, the
                // exception is reported as a failure even though the write has happened.
                m_objQueuePaths[strName] = m_objProperties["QueuePath"];
            }
            catch (Exception e)
            {
                m_strStatus = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces all current properties with the fixed defaults plus the given name and path,
        /// all stored as strings, then writes them through SaveQueueProperties.
        /// </summary>
        public bool SaveDefaultProperties(string strName, string strQName, string strPath)
        {
            m_objProperties.Clear();
            m_objProperties["QueueName"] = strQName;
            m_objProperties["QueuePath"] = strPath;
            m_objProperties["Sessions"] = "64";
            m_objProperties["RepeatAfter"] = "10";
            m_objProperties["PollQueue"] = "10";
            m_objProperties["CancelSending"] = "5";  // cancel sending after 5 minutes
            m_objProperties["DoNotMove"] = "True";
            m_objProperties["Timeout"] = "3";
            m_objProperties["SMTPHost"] = "localhost";
            m_objProperties["SMTPPort"] = "25";
            m_objProperties["POP3"] = "False";
            m_objProperties["POP3Port"] = "110";       // default value
            m_objProperties["POP3Poll"] = "10";           // default value
            m_objProperties["Log"] = "Daily";        // default
            m_objProperties["LogAll"] = "False";      // default
            m_objProperties["DebugFlags"] = "0";      // default

            return SaveQueueProperties(strName);		// save defaults to the given section
        }

        /// <summary>
        /// Returns "" rather than throwing when the key is absent.
        /// </summary>
        public string GetProperty(string strPropName)
        {
            if (m_objProperties.ContainsKey(strPropName))
                return m_objProperties[strPropName];
            return "";
        }

        public bool QueueNameExists(string strName)
        {
            // Compares display names, not section names, using the dictionary's default
            // case-sensitive string comparison.
            return m_objQueueNames.ContainsValue(strName);
        }

        // path will be compared case-insensitive
        public bool PathExists(string strName, string strPath)
        {
            // check if strPath matches with any other currently. Skip if it's the same queue.
            foreach (KeyValuePair<string, string> objPath in m_objQueuePaths)
            {
                // string.Compare with ignoreCase true makes the paths "C:\Q" and "c:\q" count as
                // equal. The entry whose key equals strName is skipped, so a queue does not clash
                // with its own path.
                if (strName != objPath.Key && string.Compare(strPath, objPath.Value, true) == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same case-insensitive check as the overload above, but against every queue, for use when
        /// the queue is new.
        /// </summary>
        public bool PathExists(string strPath)
        {
            foreach (KeyValuePair<string, string> objPath in m_objQueuePaths)
            {
                if (string.Compare(strPath, objPath.Value, true) == 0)
                    return true;
            }
            return false;
        }

        // this method is used to generate a default queue name in case a new queue
        // is added. e.g. "Queue #1"
        public string GenerateUniqueQueueName()
        {
            // Starts at count+1 and steps up past taken names: with two queues it tries "Queue
            // #3", and returns "Queue #4" if "Queue #3" is already used.
            int nNo = m_objQueueNames.Count + 1;
            while (m_objQueueNames.ContainsValue("Queue #" + nNo))
                nNo++;

            return "Queue #" + nNo;
        }

        // this method is used to generate an internal name for a new queue,
        // e.g. "Queue1"
        public string GenerateUniqueInternalQueueName()
        {
            // Starts at 1 and returns the first free section name, so with "Queue1" and "Queue3"
            // present it returns "Queue2".
            int nNo = 1;
            while (m_objQueueNames.ContainsKey("Queue" + nNo))
                nNo++;

            return "Queue" + nNo;
        }

        /// <summary>
        /// The resolved path is cached, so the registry is read only until a lookup succeeds.
        /// </summary>
        private bool ObtainConfigPath(string strService)
        {
            if (m_strConfigPath != null) return true;

            string strKey = @"System\CurrentControlSet\Services\" + strService;
            RegistryKey objReg = Registry.LocalMachine.OpenSubKey(strKey);
            if (objReg == null)
            {
                m_strStatus = "The key HKLM\\" + strKey + " not found in the registry.";
                return false;
            }
            string strPath = (string)objReg.GetValue("ImagePath");
            objReg.Close();
            if (strPath == null || strPath.Length == 0)
            {
                m_strStatus = "The value ImagePath is not found under HKLM\\" + strKey;
                return false;
            }

            // A quoted ImagePath such as "\"app.exe\"" becomes app.exe, giving the config path
            // app.exe.config.
            strPath = strPath.Replace("\"", "");         // strip the quotes around the executable path
            m_strConfigPath = strPath + ".config";

            // IF THE FILE IS NOT FOUND, CREATE ONE BASED ON SERVICE NAME AND ADD THE DEFAULT QUEUE

            if (!File.Exists(m_strConfigPath))
            {
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // The skeleton contains the empty Queues sectionGroup and Queues element,
                    // which AddNewQueue and SaveQueueProperties require.
                    xmlDoc.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8""?><configuration><configSections><sectionGroup name=""Queues""></sectionGroup></configSections><Queues></Queues></configuration>");
                    xmlDoc.Save(m_strConfigPath);

                    // create a "\queue" folder and "main queue"
                    string strDefaultQPath = Path.GetDirectoryName(strPath) + @"\Queue";
                    Directory.CreateDirectory(strDefaultQPath);
                    // This runs after m_strConfigPath is set and the skeleton is saved, because
                    // AddNewQueue loads that file.
                    AddNewQueue("Main Queue", strDefaultQPath);
                }
                catch (Exception e)
                {
                    m_strStatus = "Error creating a new config file: " + e.Message;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds the section declaration and LastQueue first, then writes the default properties as
        /// a separate load-and-save. A failure in that second step leaves the declaration in place.
        /// </summary>
        public bool AddNewQueue(string strQueueName, string strPath)
        {
            string strName = GenerateUniqueInternalQueueName();

            // add a section
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(m_strConfigPath);

                XmlNode objSectionsNode = xmlDoc.DocumentElement.SelectSingleNode("/configuration/configSections/sectionGroup[@name='Queues']");
                if (objSectionsNode == null)
                {
                    throw new Exception("Could not find node <configuration><configSections><sectionGroup name=\"Queues\">");
                }

                // append a new section
                XmlElement objSection = xmlDoc.CreateElement("section");
                objSection.SetAttribute("name", strName);
                // The declaration registers the new section with .NET's NameValueSectionHandler,
                // which reads add key/value entries.
                objSection.SetAttribute("type", "System.Configuration.NameValueSectionHandler");
                objSectionsNode.AppendChild(objSection);

                AddAppSetting(xmlDoc, "LastQueue", strName);

                xmlDoc.Save(m_strConfigPath);
            }
            catch (Exception e)
            {
                m_strStatus = e.Message;
                return false;
            }

            return SaveDefaultProperties(strName, strQueueName, strPath);
        }

        public bool RenameQueue(string strName, string strNewQName)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(m_strConfigPath);

                // Only the QueueName entry is swapped, in place, so the section's other entries
                // and their order are kept.
                XmlNode objQueueNode = xmlDoc.DocumentElement.SelectSingleNode("/configuration/Queues/" + strName);
                if (objQueueNode == null)
                {
                    throw new Exception("Could not find node <configuration><Queues><" + strName + ">");
                }
                XmlNode objQNameNode = objQueueNode.SelectSingleNode("add[@key='QueueName']");
                if (objQNameNode == null)
                {
                    throw new Exception("Could not find node <add key=\"QueueName\">");
                }
                XmlElement objItem = xmlDoc.CreateElement("add");
                objItem.SetAttribute("key", "QueueName");
                objItem.SetAttribute("value", strNewQName);
                // replace old with new
                objQueueNode.ReplaceChild(objItem, objQNameNode);

                AddAppSetting(xmlDoc, "LastQueue", strName);
                xmlDoc.Save(m_strConfigPath);
            }
            catch (Exception e)
            {
                m_strStatus = e.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes both the declaration and the data element; if either is missing it throws before
        /// saving, so the file is left unchanged.
        /// </summary>
        public bool DeleteQueue(string strName)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(m_strConfigPath);

                XmlNode objSectionsNode = xmlDoc.DocumentElement.SelectSingleNode("/configuration/configSections/sectionGroup[@name='Queues']");
                if (objSectionsNode == null)
                {
                    throw new Exception("Could not find node <configuration><configSections><sectionGroup name=\"Queues\">");
                }

                XmlNode objSectionNode = objSectionsNode.SelectSingleNode("section[@name='" + strName + "']");
                if (objSectionNode == null)
                {
                    throw new Exception("Could not find node " + strName + " under <configuration><configSections><sectionGroup name=\"Queues\">");
                }

                objSectionsNode.RemoveChild(objSectionNode);

                XmlNode objProperties = xmlDoc.DocumentElement.SelectSingleNode("/configuration/Queues/" + strName);
                if (objProperties == null)
                {
                    throw new Exception("Could not find node <configuration><Queues><" + strName + ">");
                }

                // Siblings are captured before removal so the next queue, or else the previous
                // one, becomes LastQueue; with no queue left it is set to "".
                XmlNode objNext = objProperties.NextSibling;
                XmlNode objPrev = objProperties.PreviousSibling;

                xmlDoc.DocumentElement.SelectSingleNode("/configuration/Queues").RemoveChild(objProperties);

                string strNextLastQueue = "";
                if (objNext != null)
                    strNextLastQueue = objNext.Name;
                else if (objPrev != null)
                    strNextLastQueue = objPrev.Name;

                AddAppSetting(xmlDoc, "LastQueue", strNextLastQueue);

                xmlDoc.Save(m_strConfigPath);
            }
            catch (Exception e)
            {
                m_strStatus = e.Message;
                return false;
            }
            return true;
        }

        // used to set parameters in appSettings, e.g. LastQueue
        private void AddAppSetting(XmlDocument xmlDoc, string strKey, string strValue)
        {
            XmlNode objAppSettings = xmlDoc.SelectSingleNode("/configuration/appSettings");
            if (objAppSettings == null)
            {
                objAppSettings = xmlDoc.CreateElement("appSettings");
                xmlDoc.DocumentElement.AppendChild(objAppSettings);
            }
            XmlElement objItem = xmlDoc.CreateElement("add");
            objItem.SetAttribute("key", strKey);
            objItem.SetAttribute("value", strValue);

            XmlNode objNode = objAppSettings.SelectSingleNode("add[@key='" + strKey + "']");
            if (objNode == null)
            {
                objAppSettings.AppendChild(objItem);
            }
            else
                objAppSettings.ReplaceChild(objItem, objNode);
        }

        /// <summary>
        /// Returns "" when the entry or its value attribute is missing, which LoadQueueList passes
        /// on as the section name.
        /// </summary>
        private string GetAppSetting(XmlDocument xmlDoc, string strKey)
        {
            XmlNode objNode = xmlDoc.SelectSingleNode("/configuration/appSettings/add[@key='" + strKey + "']");
            if (objNode == null)
                return "";

            if (objNode.Attributes["value"] != null)
                return objNode.Attributes["value"].InnerText;
            return "";
        }
    }
}

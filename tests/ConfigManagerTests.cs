/*
 * Exercises the config manager against a service that the base class registers for each test,
 * checking results through the manager's fields and by reading the config file directly. Open
 * loads the queue list and, if that fails, fails the test with the manager's status. Building a
 * fresh manager with Open is how a test confirms that a change reached the file. The cases cover
 * the default config, an unregistered service, saving, adding, renaming, deleting, and the name
 * and path checks.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace EmailAgentNetConfig.Tests
{
    public class ConfigManagerTests : ServiceTestBase
    {
        private EmailAgentConfigManager Open()
        {
            EmailAgentConfigManager objManager = new EmailAgentConfigManager();
            // Passing the status as the assertion message shows why a load failed.
            Assert.True(objManager.LoadQueueList(m_strService), objManager.m_strStatus);
            return objManager;
        }

        [Fact]
        public void OpenWithoutConfigCreatesMainQueue()
        {
            // With no config file present, loading creates one: queue "Queue1" named "Main Queue",
            // a "Queue" folder next to the image path, and 16 default properties.
            EmailAgentConfigManager objManager = Open();
            Assert.True(Directory.Exists(Path.Combine(m_strDir, "Queue")));
            Assert.Equal("Main Queue", objManager.m_objQueueNames["Queue1"]);
            Assert.Equal("Queue1", objManager.m_strLastQueue);
            Assert.Equal("Queue1", LastQueue());
            Assert.Equal(m_strDir + @"\Queue", objManager.GetProperty("QueuePath"));
            Assert.Equal("64", objManager.GetProperty("Sessions"));
            Assert.Equal(16, objManager.m_objProperties.Count);
        }

        [Fact]
        public void OpenUnregisteredServiceFails()
        {
            EmailAgentConfigManager objManager = new EmailAgentConfigManager();
            Assert.False(objManager.LoadQueueList("NoSuch" + m_strService));
            // The failure status names the registry key that was looked for.
            Assert.Contains(@"HKLM\System\CurrentControlSet\Services\NoSuch" + m_strService, objManager.m_strStatus);
        }

        [Fact]
        public void SelectQueueLoadsItsPropertiesAndRemembersIt()
        {
            EmailAgentConfigManager objManager = Open();
            Assert.True(objManager.AddNewQueue("Second", Path.Combine(m_strDir, "q2")), objManager.m_strStatus);
            objManager.LoadQueueProperties("Queue1");
            Assert.Equal("Main Queue", objManager.GetProperty("QueueName"));
            // Loading Queue1 after Second was added makes Queue1 the LastQueue in the file again.
            Assert.Equal("Queue1", LastQueue());
        }

        [Fact]
        public void SavedPropertiesAreReadBack()
        {
            EmailAgentConfigManager objManager = Open();
            objManager.m_objProperties["Sessions"] = "8";
            Assert.True(objManager.SaveQueueProperties("Queue1"), objManager.m_strStatus);
            // A fresh Open reads from disk and loads the last queue, Queue1, so "8" proves the
            // save was written.
            Assert.Equal("8", Open().GetProperty("Sessions"));
        }

        [Fact]
        public void AddQueueGivesQueue2WithDefaults()
        {
            // The second queue gets the internal name Queue2, becomes the last queue and gets its
            // own section declaration.
            Assert.True(Open().AddNewQueue("Second", Path.Combine(m_strDir, "q2")));
            EmailAgentConfigManager objManager = Open();
            Assert.Equal("Second", objManager.m_objQueueNames["Queue2"]);
            Assert.Equal("Queue2", objManager.m_strLastQueue);
            Assert.Equal("64", objManager.GetProperty("Sessions"));
            Assert.NotNull(LoadConfig().SelectSingleNode("//sectionGroup/section[@name='Queue2']"));
        }

        [Fact]
        public void RenameChangesOnlyQueueName()
        {
            EmailAgentConfigManager objManager = Open();
            string strBefore = LoadConfig().SelectSingleNode("/configuration/Queues/Queue1").OuterXml;
            Assert.True(objManager.RenameQueue("Queue1", "Renamed"), objManager.m_strStatus);
            // Comparing the whole element with only the display name replaced shows that no other
            // key or value changed.
            Assert.Equal(strBefore.Replace("Main Queue", "Renamed"), LoadConfig().SelectSingleNode("/configuration/Queues/Queue1").OuterXml);
        }

        [Fact]
        public void DeleteMovesLastQueueToNextElsePrevious()
        {
            Open().AddNewQueue("Second", Path.Combine(m_strDir, "q2"));
            EmailAgentConfigManager objManager = Open();
            objManager.AddNewQueue("Third", Path.Combine(m_strDir, "q3"));

            // Deleting Queue2 removes both its section declaration and its element, and LastQueue
            // becomes Queue3, the next queue; deleting Queue3, which has no next, falls back to
            // Queue1.
            Assert.True(objManager.DeleteQueue("Queue2"), objManager.m_strStatus);
            XmlDocument xmlDoc = LoadConfig();
            Assert.Null(xmlDoc.SelectSingleNode("//sectionGroup/section[@name='Queue2']"));
            Assert.Null(xmlDoc.SelectSingleNode("/configuration/Queues/Queue2"));
            Assert.Equal("Queue3", LastQueue());

            Assert.True(objManager.DeleteQueue("Queue3"), objManager.m_strStatus);
            Assert.Equal("Queue1", LastQueue());
        }

        [Fact]
        public void PathAndNameChecks()
        {
            EmailAgentConfigManager objManager = Open();
            // The path is found even when uppercased, so path comparison ignores case while the
            // name comparison at the end does not.
            string strPath = objManager.GetProperty("QueuePath").ToUpper();
            Assert.True(objManager.PathExists(strPath));
            Assert.True(objManager.PathExists("Queue2", strPath));
            Assert.False(objManager.PathExists("Queue1", strPath));
            Assert.True(objManager.QueueNameExists("Main Queue"));
            Assert.False(objManager.QueueNameExists("main queue"));
        }

        [Fact]
        public void GeneratedNames()
        {
            EmailAgentConfigManager objManager = new EmailAgentConfigManager();
            objManager.m_objQueueNames["Queue1"] = "Queue #1";
            objManager.m_objQueueNames["Queue3"] = "Queue #3";
            // The display name becomes "Queue #4" while the internal name takes the free slot
            // "Queue2".
            Assert.Equal("Queue #4", objManager.GenerateUniqueQueueName());
            Assert.Equal("Queue2", objManager.GenerateUniqueInternalQueueName());
        }

        [Fact]
        public void ConfigWithoutQueuesFailsTheLoad()
        {
            // A config without a Queues element makes the load fail with a status instead of
            // creating a default queue.
            File.WriteAllText(m_strConfigPath, "<configuration><appSettings /></configuration>");
            EmailAgentConfigManager objManager = new EmailAgentConfigManager();
            Assert.False(objManager.LoadQueueList(m_strService));
            Assert.NotEqual("", objManager.m_strStatus);
        }
    }
}

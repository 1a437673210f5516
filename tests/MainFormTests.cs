/*
 * Drives a shown MainForm the way a user would: it finds controls by their Name, sets the text
 * boxes and clicks Add. It then checks both the config file and the window state.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace EmailAgentNetConfig.Tests
{
    public class MainFormTests : ServiceTestBase
    {
        [Fact]
        public void AddQueueThroughTheWindow()
        {
            using (MainForm objForm = new MainForm(m_strService))
            {
                objForm.Show();
                // Lets the Load handler run, so the combo is filled before anything is clicked.
                Application.DoEvents();
                ComboBox cboQueues = (ComboBox)objForm.Controls.Find("cboQueues", true)[0];
                Button btnAdd = (Button)objForm.Controls.Find("btnAdd", true)[0];
                objForm.Controls.Find("txtName", true)[0].Text = "Second";
                objForm.Controls.Find("txtPath", true)[0].Text = Path.Combine(m_strDir, "q2");

                btnAdd.PerformClick();
                Assert.Equal("Second", LoadConfig().SelectSingleNode("/configuration/Queues/Queue2/add[@key='QueueName']/@value").Value);
                // After a successful add, the reload selects the new queue because it has become
                // the last queue.
                Assert.Equal("Second", cboQueues.SelectedItem);

                // the same name again is refused
                btnAdd.PerformClick();
                // The second click reuses "Second", so no Queue3 is written and the status names
                // the duplicate.
                Assert.Null(LoadConfig().SelectSingleNode("/configuration/Queues/Queue3"));
                Assert.Contains("Second", objForm.Controls.Find("lblStatus", true)[0].Text);
            }
        }
    }
}

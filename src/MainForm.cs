/*
 * Lets a user view and edit the queues of one Windows service through a single config manager
 * object whose public fields hold the shared state. On Load, ReloadQueues clears that state and
 * asks the manager for the queue list. It fills the combo with display names and a parallel list
 * with internal names, then selects the manager's last queue. Picking a queue loads its properties
 * into the grid. Save, Add, Rename and Delete each clear the status and call the manager, then
 * AfterCall either reloads everything or shows the manager's status, while the grid and label are
 * drawn from the manager's fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EmailAgentNetConfig
{
    /// <summary>
    /// Lists the queues of one service by display name, and keeps their internal names, such as
    /// "Queue1", in the same order for every call to the manager.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// The one manager the form works through; its queue names, properties, status and
        /// last-queue fields are read and written directly between calls.
        /// </summary>
        private EmailAgentConfigManager m_objManager = new EmailAgentConfigManager();
        /// <summary>
        /// Index i here is the internal name for combo item i, so the two lists must be cleared and
        /// filled together, as ReloadQueues does.
        /// </summary>
        private List<string> m_objInternalNames = new List<string>();
        private string m_strService;
        private bool m_bLoading = false;       // set while the list is filled, so no queue is loaded twice

        private ComboBox m_cboQueues = new ComboBox();
        private EvnenoDoubleBufferedGroupBox m_grpProperties = new EvnenoDoubleBufferedGroupBox();
        private DataGridView m_dgvProperties = new DataGridView();
        private TextBox m_txtName = new TextBox();
        private TextBox m_txtPath = new TextBox();
        private Label m_lblStatus = new Label();

        public MainForm(string strService)
        {
            m_strService = strService;
            Text = "Email Agent Queues - " + strService;
            ClientSize = new Size(560, 480);

            m_cboQueues.Name = "cboQueues";
            m_cboQueues.DropDownStyle = ComboBoxStyle.DropDownList;
            m_cboQueues.SetBounds(12, 12, 536, 24);
            m_cboQueues.SelectedIndexChanged += OnQueueSelected;

            m_grpProperties.Name = "grpProperties";
            m_grpProperties.Text = "Properties";
            m_grpProperties.SetBounds(12, 44, 536, 300);
            m_dgvProperties.Name = "dgvProperties";
            m_dgvProperties.Dock = DockStyle.Fill;
            m_dgvProperties.Columns.Add("Key", "Key");
            m_dgvProperties.Columns.Add("Value", "Value");
            m_dgvProperties.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            m_grpProperties.Controls.Add(m_dgvProperties);

            AddLabel("Name:", 356);
            m_txtName.Name = "txtName";
            m_txtName.SetBounds(60, 352, 488, 24);
            AddLabel("Path:", 386);
            m_txtPath.Name = "txtPath";
            m_txtPath.SetBounds(60, 382, 488, 24);

            AddButton("btnSave", "Save", 12, OnSave);
            AddButton("btnAdd", "Add", 104, OnAdd);
            AddButton("btnRename", "Rename", 196, OnRename);
            AddButton("btnDelete", "Delete", 288, OnDelete);

            m_lblStatus.Name = "lblStatus";
            m_lblStatus.ForeColor = Color.DarkRed;
            m_lblStatus.SetBounds(12, 450, 536, 24);

            Controls.AddRange(new Control[] { m_cboQueues, m_grpProperties, m_txtName, m_txtPath, m_lblStatus });
            // The list is first filled when the form loads, so a form that is constructed but
            // never shown holds no queues.
            Load += delegate { ReloadQueues(); };
        }

        private void AddLabel(string strText, int nTop)
        {
            Label objLabel = new Label();
            objLabel.Text = strText;
            objLabel.SetBounds(12, nTop, 48, 20);
            Controls.Add(objLabel);
        }

        private void AddButton(string strName, string strText, int nLeft, EventHandler objClick)
        {
            Button objButton = new Button();
            objButton.Name = strName;
            objButton.Text = strText;
            objButton.SetBounds(nLeft, 416, 84, 26);
            objButton.Click += objClick;
            Controls.Add(objButton);
        }

        // internal name of the selected queue, e.g. "Queue1"
        private string SelectedQueue()
        {
            // Throws when nothing is selected (index -1), which is why every caller checks
            // SelectedIndex < 0 first.
            return m_objInternalNames[m_cboQueues.SelectedIndex];
        }

        // fills the list again and selects the last queue, which the manager has loaded
        private void ReloadQueues()
        {
            // Items.Clear and the SelectedIndex assignment below both raise SelectedIndexChanged;
            // the flag makes OnQueueSelected ignore them, so the grid shows the properties
            // LoadQueueList left behind.
            m_bLoading = true;
            m_cboQueues.Items.Clear();
            m_objInternalNames.Clear();
            // Clearing the properties and status first means that if LoadQueueList fails, the grid
            // ends up empty and the label shows only the failure status.
            m_objManager.m_objProperties.Clear();
            m_objManager.m_strStatus = "";
            if (m_objManager.LoadQueueList(m_strService))
            {
                foreach (KeyValuePair<string, string> objQueue in m_objManager.m_objQueueNames)
                {
                    m_objInternalNames.Add(objQueue.Key);
                    m_cboQueues.Items.Add(objQueue.Value);
                }
                // If the last queue is not in the list, IndexOf gives -1 and the combo is left
                // with no selection rather than throwing.
                m_cboQueues.SelectedIndex = m_objInternalNames.IndexOf(m_objManager.m_strLastQueue);
            }
            m_bLoading = false;
            // Runs whether or not the load succeeded, so the grid and label always match the
            // manager after a reload.
            ShowProperties();
        }

        private void ShowProperties()
        {
            // The grid is rebuilt from the manager each time, so unsaved grid edits are lost on
            // any selection change or reload.
            m_dgvProperties.Rows.Clear();
            foreach (KeyValuePair<string, string> objProperty in m_objManager.m_objProperties)
                m_dgvProperties.Rows.Add(objProperty.Key, objProperty.Value);
            m_lblStatus.Text = m_objManager.m_strStatus;
        }

        // shows the status of a failed call, else reloads the list
        private void AfterCall(bool bResult)
        {
            // A full reload fetches the names again, so an added, renamed or deleted queue shows
            // up and the selection follows the manager's last queue.
            if (bResult)
                ReloadQueues();
            else
                m_lblStatus.Text = m_objManager.m_strStatus;
        }

        private void OnQueueSelected(object sender, EventArgs e)
        {
            // An index of -1 also occurs right after Items.Clear, when there is nothing to load.
            if (m_bLoading || m_cboQueues.SelectedIndex < 0) return;
            // Cleared first so that the label shows only what this load reports.
            m_objManager.m_strStatus = "";
            m_objManager.LoadQueueProperties(SelectedQueue());
            ShowProperties();
        }

        private void OnSave(object sender, EventArgs e)
        {
            if (m_cboQueues.SelectedIndex < 0) return;
            string strName = SelectedQueue();

            // The manager's properties are replaced by the grid contents: rows with an empty key
            // are skipped, including the new-row placeholder; a repeated key keeps the last row's
            // value; and an empty value cell becomes "" through Convert.ToString.
            m_objManager.m_objProperties.Clear();
            foreach (DataGridViewRow objRow in m_dgvProperties.Rows)
            {
                if (objRow.IsNewRow || objRow.Cells[0].Value == null) continue;
                m_objManager.m_objProperties[objRow.Cells[0].Value.ToString()] = Convert.ToString(objRow.Cells[1].Value);
            }
            // QueuePath is the value just copied from the grid; passing the selected internal name
            // means, as the tests show, that a queue's own path is not a clash
            // (PathExists("Queue1", its own path) is false, while for "Queue2" it is true).
            if (m_objManager.PathExists(strName, m_objManager.GetProperty("QueuePath")))
            {
                m_lblStatus.Text = "The path is used by another queue.";
                return;
            }
            m_objManager.m_strStatus = "";
            AfterCall(m_objManager.SaveQueueProperties(strName));
        }

        private void OnAdd(object sender, EventArgs e)
        {
            string strQName = m_txtName.Text;
            // An empty name box gets a generated display name; with "Queue #1" and "Queue #3"
            // taken, the tests show "Queue #4".
            if (strQName.Length == 0) strQName = m_objManager.GenerateUniqueQueueName();
            // As the tests show, the name check is case-sensitive: "main queue" is not found when
            // "Main Queue" exists.
            if (m_objManager.QueueNameExists(strQName))
            {
                m_lblStatus.Text = "The queue name " + strQName + " is already used.";
                return;
            }
            // No queue name is passed here, so the path of any existing queue counts as a clash;
            // the tests show the path match ignores case.
            if (m_objManager.PathExists(m_txtPath.Text))
            {
                m_lblStatus.Text = "The path is used by another queue.";
                return;
            }
            m_objManager.m_strStatus = "";
            AfterCall(m_objManager.AddNewQueue(strQName, m_txtPath.Text));
        }

        private void OnRename(object sender, EventArgs e)
        {
            if (m_cboQueues.SelectedIndex < 0) return;
            // The name is checked against every queue, the selected one included, so renaming a
            // queue to its own current display name is refused.
            if (m_objManager.QueueNameExists(m_txtName.Text))
            {
                m_lblStatus.Text = "The queue name " + m_txtName.Text + " is already used.";
                return;
            }
            m_objManager.m_strStatus = "";
            // Takes the internal name and the new display name; the tests show that only the
            // QueueName value changes, and the element stays "Queue1".
            AfterCall(m_objManager.RenameQueue(SelectedQueue(), m_txtName.Text));
        }

        private void OnDelete(object sender, EventArgs e)
        {
            if (m_cboQueues.SelectedIndex < 0) return;
            m_objManager.m_strStatus = "";
            // The tests show that a delete moves the last queue to the next queue, else to the
            // previous one, and the reload then selects that queue.
            AfterCall(m_objManager.DeleteQueue(SelectedQueue()));
        }
    }
}

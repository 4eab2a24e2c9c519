/*
 * Main window that lists pen documents with their upload status, edits the user settings and owns
 * the tray icon. Storage events can arrive on any thread, so every display change goes through
 * OnGuiThread, which marshals it onto the window's thread. ShowPenDocument updates the row already
 * tagged with a document, so repeated status changes never add rows. The settings fields are
 * filled from Properties.Settings.Default once at construction and written back only by the save
 * button.
 */
using Formidable.FormidableCommunicator;
using Formidable.PenDataProvider;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Formidable
{
    /// <summary>
    /// The main window: the pen documents with their status, the settings, and the tray icon.
    /// </summary>
    class FormidableGUI : Form
    {
        private PenDocumentStorage penDocumentStorage;
        private ListView documentList = new ListView { View = View.Details, Dock = DockStyle.Fill };
        private NotifyIcon notifyIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "Formidable", Visible = true };
        private TextBox address = new TextBox { Text = Properties.Settings.Default.FormidableAddress };
        private TextBox inbox = new TextBox { Text = Properties.Settings.Default.PenDataInbox };
        private CheckBox enableInbox = new CheckBox { Checked = Properties.Settings.Default.EnablePenDataInbox };
        private CheckBox syncPenClock = new CheckBox { Checked = Properties.Settings.Default.SyncPenClock };

        public FormidableGUI()
        {
            Text = "Formidable";
            Size = new Size(700, 500);
            documentList.Columns.Add("Name", 200);
            documentList.Columns.Add("Time", 150);
            documentList.Columns.Add("Status", 300);
            var save = new Button { Text = "Save settings", AutoSize = true };
            save.Click += save_Click;
            var settings = FormLayout.Table("Formidable server address", address, "Pen data inbox folder", inbox,
                "Enable pen data inbox", enableInbox, "Sync pen clock", syncPenClock, "", save);
            settings.Dock = DockStyle.Bottom;
            Controls.Add(documentList);
            Controls.Add(settings);
            // Disposing the icon removes it from the tray when the window closes.
            Closed += (sender, e) => notifyIcon.Dispose();
        }

        public IFormidableCommunicator FormidableCommunicator { get; set; }
        public PenProvider PenProvider { get; set; }

        public PenDocumentStorage PenDocumentStorage
        {
            get { return penDocumentStorage; }
            set
            {
                penDocumentStorage = value;
                // Subscribing before listing the existing documents means one added in between may
                // be shown by both paths. ShowPenDocument finds the existing row by its tag, so
                // the document still gets only one row.
                penDocumentStorage.PenDocumentChanged += penDocumentStorage_PenDocumentChanged;
                foreach (PenDocument document in penDocumentStorage.PenDocuments)
                    ShowPenDocument(document);
            }
        }

        public void ShowSystemTrayNotification(string text, ToolTipIcon icon)
        {
            OnGuiThread(() => notifyIcon.ShowBalloonTip(5000, "Formidable", text, icon));
        }

        /// <summary>
        /// Waits until the user closes the box, also when called from another thread.
        /// </summary>
        public void ShowErrorMessageBox(string message, string title)
        {
            // Invoke, unlike the BeginInvoke in OnGuiThread, blocks the calling thread until the
            // box is closed.
            if (InvokeRequired)
                Invoke((Action)(() => ShowErrorMessageBox(message, title)));
            else
                MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void penDocumentStorage_PenDocumentChanged(PenDocument document)
        {
            OnGuiThread(() => ShowPenDocument(document));
        }

        private void ShowPenDocument(PenDocument document)
        {
            // Rows are matched by reference through Tag; a new row starts with an empty status
            // cell, which the next line fills in.
            ListViewItem item = documentList.Items.Cast<ListViewItem>().FirstOrDefault(listed => listed.Tag == document)
                ?? documentList.Items.Add(new ListViewItem(new[] { document.Name, document.Time.ToString("g"), "" }) { Tag = document });
            // For example, Failed with error "timeout" shows "Failed: timeout", while Uploaded
            // with a null error shows just "Uploaded".
            item.SubItems[2].Text = document.Status + (document.Error == null ? "" : ": " + document.Error);
        }

        /// <summary>
        /// Runs the action on the window's thread; once the window is gone, it is dropped.
        /// </summary>
        private void OnGuiThread(Action action)
        {
            // BeginInvoke queues the action without waiting, so a background upload or pen thread
            // is not held up by the window.
            if (InvokeRequired)
                BeginInvoke(action);
            else if (!IsDisposed)
                action();
        }

        private void save_Click(object sender, EventArgs e)
        {
            var settings = Properties.Settings.Default;
            settings.FormidableAddress = address.Text;
            settings.PenDataInbox = inbox.Text;
            settings.EnablePenDataInbox = enableInbox.Checked;
            settings.SyncPenClock = syncPenClock.Checked;
            // RestfulCommunicator keeps the address it read in loadCredentials, so a changed
            // address reaches uploads only after that method is called again.
            settings.Save();
        }
    }
}

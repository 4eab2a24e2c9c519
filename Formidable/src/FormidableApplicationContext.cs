/*
 * Runs a tray-style Windows Forms application that gathers handwriting data from docked pens and
 * from files dropped into an inbox folder, and hands it on for delivery. The constructor first
 * checks stored credentials, showing a login dialog if any part is missing. It then builds the
 * communicator, GUI, shared document storage and pen provider in that order, wires them into each
 * other, and starts a queue manager thread, the inbox watcher and a one-shot pen enumeration
 * timer. Pen events and inbox files both become PenDocument objects added to the same storage,
 * which the queue manager works through with the communicator. Saving settings reconfigures the
 * inbox and reloads credentials, and closing the form disposes pens, persists storage and exits.
 */
using Evmetix.Live.PenAccess.Client;
using Evmetix.Live.PenAccess.Common;
using Common.Logging;
using CredentialManagement;
using Formidable.FormidableCommunicator;
using Formidable.FormidableCommunicator.RestfulApi;
using Formidable.PenDataProvider;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Timer = System.Timers.Timer;

namespace Formidable
{
    /// <summary>
    /// No MainForm is set on this context, so closing the GUI ends the application only because
    /// OnFormClosed calls Application.Exit.
    /// </summary>
    class FormidableApplicationContext : ApplicationContext
    {
        private PenProvider penProvider;
        private Thread penDocumentQueueManagerThread;
        private PenDocumentStorage penDocumentStorage;
        private IFormidableCommunicator formidableCommunicator;
        private FormidableGUI guiForm;
        private FileSystemPenDataProvider fileSystemPenDataProvider;
        private static System.Timers.Timer enumTimer;
        private ILog logger = FormidableLogger.Logger;

        public FormidableApplicationContext()
        {
            logger.Info("Starting " + GetVersionString());

            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
            Application.ApplicationExit += OnApplicationExit;

            DialogResult result;
            // Load fills Username and Password from the credential stored under this target; the
            // checks below treat null and blank fields alike.
            Credential credential = new Credential { Target = "Formidable" };
            credential.Load();

            // All three values must be non-blank to skip the login dialog; a stored user without a
            // server address still triggers it.
            if (string.IsNullOrWhiteSpace(credential.Username)
                || string.IsNullOrWhiteSpace(credential.Password)
                || string.IsNullOrWhiteSpace(Properties.Settings.Default.FormidableAddress))
            {
                logger.Info("Credentials needed...");
                using (var loginForm = new LoginForm())
                {
                    result = loginForm.ShowDialog();
                }
            }
            else
            {
                logger.Info("Credentials already set, continuing...");
                result = DialogResult.OK;
            }

            // Everything after this point runs only after a successful login or when stored
            // credentials and a server address already exist. On cancel, the application exits.
            if (result == DialogResult.OK)
            {
                // Subscribed only now because the handler calls formidableCommunicator, which is
                // created on the next line; earlier, a settings save would reach a null field.
                Properties.Settings.Default.SettingsSaving += Default_SettingsSaving;
                formidableCommunicator = new RestfulCommunicator();
                // The GUI is created before storage and provider because their handlers show tray
                // notifications through guiForm and the GUI receives references to both.
                CreateGUI();
                CreatePenDocumentStorage();
                guiForm.PenDocumentStorage = penDocumentStorage;
                CreatePenDataProvider();
                guiForm.FormidableCommunicator = formidableCommunicator;
                guiForm.PenProvider = penProvider;
                guiForm.Show();

                // Started only after storage has loaded and the communicator exists, since the
                // queue manager is built from both.
                StartPenDocumentQueue();
                SetupFileSystemPenDataProvider();
                logger.Info("Formidable running...");

                // With no SynchronizingObject set, Elapsed is raised on a thread-pool thread, so
                // EnumeratePens and any handlers it raises run off the UI thread.
                enumTimer = new Timer(1000);
                // Hook up the Elapsed event for the timer.
                enumTimer.Elapsed += timedEnumEvent;
                enumTimer.Enabled = true;
            }
            else
            {
                // Login was cancelled or failed, so only the exit and unhandled-exception handlers
                // have been hooked; nothing else exists to clean up.
                Application.Exit();
            }
        }

        /// <summary>
        /// Runs once, one second after startup, to pick up pens that were already docked before the
        /// provider subscribed. The timer turns itself off first, so a slow or failing enumeration
        /// is not run again.
        /// </summary>
        private void timedEnumEvent(System.Object source, ElapsedEventArgs e)
        {
            ((Timer)source).Enabled = false;
            logger.Info("Checking for existing pens...");
            penProvider.EnumeratePens();
        }

        /// <summary>
        /// Can be called repeatedly: the watcher is created once with the inbox path, and each call
        /// applies the current EnableInbox flag and path, so it runs at startup and again on every
        /// settings save.
        /// </summary>
        private void SetupFileSystemPenDataProvider()
        {
            if (fileSystemPenDataProvider == null)
            {
                fileSystemPenDataProvider = new FileSystemPenDataProvider(Properties.Settings.Default.PenDataInbox);
                fileSystemPenDataProvider.PenDataFileAvailable += PenDataFileAvailable;
            }

            if (Properties.Settings.Default.EnablePenDataInbox)
            {
                fileSystemPenDataProvider.Directory = Properties.Settings.Default.PenDataInbox;
                fileSystemPenDataProvider.Start();
            }
            else
            {
                fileSystemPenDataProvider.Stop();
            }
        }

        /// <summary>
        /// Called for each file the inbox watcher reports. Any failure, including an unknown
        /// extension, is caught here, so the file stays in the inbox and the user sees a tray
        /// error.
        /// </summary>
        private void PenDataFileAvailable(String path)
        {
            logger.Debug("Got new pgc file from filesystem. Consuming..");

            try
            {
                EvmetixPenData dataProvider;
                var extension = Path.GetExtension(path);
                // Comparison is case-insensitive, e.g. "scan.PGC" gives ".PGC", lowered to ".pgc",
                // and selects PGC; "a.encrypted-stf2" gives ".encrypted-stf2" because only the
                // part after the last dot counts.
                if (extension.ToLowerInvariant() == ".stf2")
                {
                    dataProvider = new STF2(path);
                }
                else if (extension.ToLowerInvariant() == ".pgc")
                {
                    dataProvider = new PGC(path);
                }
                else if (extension.ToLowerInvariant() == ".encrypted-stf2")
                {
                    dataProvider = new EncryptedSTF2(path);
                }
                else if (extension.ToLowerInvariant() == ".encrypted-pgc")
                {
                    dataProvider = new EncryptedPGC(path);
                }
                else
                {
                    throw new Exception(String.Format("Unknown file extension on file '{0}'", path));
                }
                
                var document = new PenDocument(dataProvider);
                document.Name = "(From file)";
                penDocumentStorage.AddPenDocument(document);
                // Deleted only after storage accepted the document, so a failed parse or add
                // leaves the file where it was.
                fileSystemPenDataProvider.DeletePenData(path);
            }
            catch (Exception err)
            {
                guiForm.ShowSystemTrayNotification(String.Format("Unable to handle pen file '{0}': {1}", path, err.Message), ToolTipIcon.Error);
                logger.Error(String.Format("Unable to handle pen file from disk: '{0}'", path), err);
            }
        }

        private void StartPenDocumentQueue()
        {
            // The manager shares the same storage instance the pen and file handlers add to.
            var manager = new PenDocumentQueueManager(formidableCommunicator, penDocumentStorage);

            // A new Thread is a foreground thread by default and would keep the process alive,
            // which is why OnApplicationExit aborts it.
            penDocumentQueueManagerThread = new Thread(manager.Run);
            penDocumentQueueManagerThread.Start();
        }

        private void CreatePenDataProvider()
        {
            penProvider = new PenProvider();
            penProvider.FormidableCommunicator = formidableCommunicator;
            penProvider.PenAttached += penProvider_PenAttached;
            penProvider.PenDataAvailable += PenDataAvailable;
            penProvider.PenUnlockRequired += penProvider_PenUnlockRequired;
        }

        /// <summary>
        /// Runs only when SyncPenClock is set and the pen exposes SYSTEM_TIME; only PenException is
        /// caught, so other errors propagate to the caller.
        /// </summary>
        private void penProvider_PenAttached(IPen pen)
        {
            if (Properties.Settings.Default.SyncPenClock)
            {
                try
                {
                    if (pen.PenProperties.HasProperty(PropertyID.SYSTEM_TIME))
                    {
                        var penTime = (DateTime)pen.PenProperties.GetProperty(PropertyID.SYSTEM_TIME);
                        var utcNow = DateTime.UtcNow;
                        pen.PenProperties.SetProperty(PropertyID.SYSTEM_TIME, utcNow);
                        guiForm.ShowSystemTrayNotification("Pen clock synced", ToolTipIcon.Info);
                        // Diff is host UTC minus pen time: a pen reading 10:00:00 against a host
                        // at 10:00:05 logs 5, so a positive value means the pen was behind.
                        logger.Info("FormidableApplicationContext::PenAttached, pen clock synced. Diff was " + utcNow.Subtract(penTime).TotalSeconds + " seconds.");
                    }
                }
                catch (PenException err)
                {
                    logger.Error("Unable to automatically sync pen time", err);
                }
            }
        }

        /// <summary>
        /// Tries a stored password first and returns on success. A missing password, a failed
        /// Unlock, or a pen that is not IPenSecurity (the cast throws and is caught) all fall
        /// through to the modal UnlockPenForm.
        /// </summary>
        private void penProvider_PenUnlockRequired(IPen pen)
        {
            if (Properties.Settings.Default.GetPenPassword(pen.GetId()) != null)
            {
                try
                {
                    var security = (IPenSecurity)pen;
                    logger.Info("Unlocking pen using stored password");
                    security.Unlock(Properties.Settings.Default.GetPenPassword(pen.GetId()));
                    return;
                }
                catch (Exception err)
                {
                    logger.Warn("Unlock failed: " + err);
                }
            }

            var unlockForm = new UnlockPenForm(pen);
            unlockForm.StartPosition = FormStartPosition.CenterParent;
            unlockForm.ShowDialog();
        }

        private void CreatePenDocumentStorage()
        {
            // Instance returns one shared storage object; Load runs before it is handed to the GUI
            // and the queue manager.
            penDocumentStorage = PenDocumentStorage.Instance;
            penDocumentStorage.Load();
        }

        private void CreateGUI()
        {
            guiForm = new FormidableGUI();
            guiForm.Shown += OnFormShown;
            guiForm.Closing += OnFormClosing;
            guiForm.Closed += OnFormClosed;
        }

        /// <summary>
        /// Turns one batch of pen data into documents. Documents are stored before the strokes are
        /// removed from the pen, so a failure never loses strokes. If storing fails, the strokes
        /// stay on the pen and the same data comes back on a later read.
        /// </summary>
        private void PenDataAvailable(IPen pen, IPenData[] penDatas)
        {
            var newDocuments = new System.Collections.Generic.List<PenDocument>();

            // Read all pen data into memory, so that we don't get any lingering file handles
            foreach (IPenData item in penDatas)
            {
                // The returned stream is discarded; the call is made only so the item's data is
                // read.
                item.GetAsStream();
                // A zero-size item adds no document and is skipped without a log line.
                if (item.GetDataSize() == 0)
                    continue; // Don't spam about empty documents

                if (item.GetDataType() == PenDataType.ENCRYPTED_EVMETIX_PGC)
                {
                    logger.Info("Handling encrypted PGC in pen " + pen.GetId());
                    newDocuments.Add(new PenDocument(new EncryptedPGC(item, pen.GetId()), preDecryptedData: true));
                }
                else if (item.GetDataType() == PenDataType.STF2)
                {
                    // Converted here only to test whether the STF2 yields any PGC bytes; the
                    // result is dropped and the STF2 wrapper reads the item again.
                    if (EvmetixPenData.ConvertSTF2ToPGC(item.GetAsStream()).Length == 0)
                    {
                        // This pen data gave us no pgc from the STF2, ignore it.
                        continue;
                    }
                    logger.Info("Handling STF2 data in pen " + pen.GetId());
                    newDocuments.Add(new PenDocument(new STF2(item, pen.GetId()), preDecryptedData: true));
                }
                else if (item.GetDataType() == PenDataType.ENCRYPTED_STF2)
                {
                    logger.Info("Handling encrypted STF2 data in pen " + pen.GetId());
                    newDocuments.Add(new PenDocument(new EncryptedSTF2(item, pen.GetId()), preDecryptedData: true));
                }
                else if (item.GetDataType() == PenDataType.EVMETIX_PGC)
                {
                    logger.Info("Handling PGC data in pen " + pen.GetId());
                    newDocuments.Add(new PenDocument(new PGC(item, pen.GetId()), preDecryptedData: true));
                }
                else
                {
                    // Throwing here leaves the method before anything is stored or removed, so the
                    // whole batch, including items already parsed, stays on the pen.
                    throw new NotImplementedException("Pen data type '" + item.GetDataType().ToString() + "' support not implemented yet");
                }
            }

            // Nothing usable was read, e.g. a batch of only empty items, so the pen's strokes are
            // left untouched.
            if (newDocuments.Count == 0)
                return;

            // Remove the strokes, should never throw exception, but if it does, the strokes stay and will be available on the next pen rotation..
            try
            {
                foreach (PenDocument item in newDocuments)
                {
                    // If an add throws partway, documents added earlier in this batch remain in
                    // storage while the strokes stay on the pen.
                    penDocumentStorage.AddPenDocument(item);
                }

                logger.Info("Removing all strokes from pen " + pen.GetId());
                (pen as IPenStrokes).RemoveStrokes();
            }
            catch (Exception err)
            {
                // The count reported is the whole batch, not how many were stored before the
                // failure.
                string msg = String.Format("Could not remove strokes from pen: '{0}'. ", err.Message);
                msg += newDocuments.Count + " documents stay on the pen";

                logger.Error(msg, err);

                guiForm.ShowSystemTrayNotification(msg, ToolTipIcon.Warning);
            }
        }

        /// <summary>
        /// Fires when the settings are saved, with the new values already in
        /// Properties.Settings.Default, so both calls read the updated inbox and credential
        /// settings.
        /// </summary>
        private void Default_SettingsSaving(object sender, CancelEventArgs e)
        {
            SetupFileSystemPenDataProvider();
            formidableCommunicator.loadCredentials();
        }

        /// <summary>
        /// Unsubscribes itself so the shutdown steps run at most once.
        /// </summary>
        private void OnApplicationExit(object sender, EventArgs e)
        {
            logger.Info("ApplicationExit: Shutting down");
            if (penDocumentQueueManagerThread != null && penDocumentQueueManagerThread.IsAlive)
            {
                penDocumentQueueManagerThread.Abort();
            }

            Application.ApplicationExit -= OnApplicationExit;
        }

        private void OnFormShown(object sender, EventArgs e)
        {
            logger.Info("Form shown");
        }

        private void OnFormClosing(object sender, CancelEventArgs e)
        {
            logger.Info("Form closing");
        }

        private void OnFormClosed(object sender, EventArgs e)
        {
            logger.Info("Form closed");
            // Pens are released and storage written before exiting; Application.Exit then raises
            // ApplicationExit, which stops the queue thread.
            penProvider.disposePens();
            penDocumentStorage.Persist();
            Application.Exit();
        }

        /// <summary>
        /// Logs the failure and tells the user before exiting, in a plain message box if the failure
        /// happens before the GUI exists.
        /// </summary>
        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // Wraps non-Exception objects so the logger and the message below always get an
            // Exception with a Message.
            Exception exception = args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject.ToString());

            logger.Fatal("Unhandled exception : ", exception);

            string message = "An unexpected error has occurred: '" + exception.Message + "'\nPlease check the logfiles for more information.\nPress OK to close Formidable.";
            // guiForm is null when the failure happens before or during the login dialog, so a
            // plain message box is used.
            if (guiForm == null)
                MessageBox.Show(message, "An error has occurred", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
                guiForm.ShowErrorMessageBox(message, "An error has occurred");

            Application.Exit();
        }

        private string GetVersionString()
        {
            // The result is the assembly's name, a space, then Version.ToString(); it is used only
            // for the startup log line.
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + " " + version;
        }
    }
}

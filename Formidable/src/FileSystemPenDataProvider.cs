/*
 * Polls a directory for pen data files with four extensions and raises PenDataFileAvailable once
 * for each new file that can be opened exclusively for writing. A one-shot timer drives the scan,
 * and each tick rearms it only while started is true, so scans never overlap and Stop ends the
 * cycle even during a running tick. Reported paths are remembered in fileList so they are not
 * raised again. Callers queue paths with DeletePenData, and a later tick deletes those files and
 * drops them from both lists.
 */
using Evmetix.Live.PenAccess.Client;
using Evmetix.Live.PenAccess.Common;
using Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;

namespace Formidable
{
    class FileSystemPenDataProvider
    {
        private ILog logger = FormidableLogger.Logger;

        public delegate void PenDataFileAvailableHandler(string path);

        public event PenDataFileAvailableHandler PenDataFileAvailable;
        private System.Timers.Timer timer;
        /// <summary>
        /// Holds paths whose handler returned without throwing; a path leaves only when its queued
        /// delete succeeds or finds the file already gone.
        /// </summary>
        private List<string> fileList;
        /// <summary>
        /// Holds paths queued by DeletePenData, retried on every tick until deletion succeeds or
        /// the file no longer exists.
        /// </summary>
        private List<string> filesToDelete;
        private const int SCAN_PERIOD = 3; //seconds
        private string directory;
        private bool started;


        public FileSystemPenDataProvider(string directory)
        {
            this.directory = directory;
            fileList = new List<string>();
            filesToDelete = new List<string>();
            this.timer = new System.Timers.Timer(SCAN_PERIOD * 1000);
            this.timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            // With AutoReset false the timer fires once per Start, and timer_Elapsed rearms it
            // itself after each scan finishes.
            this.timer.AutoReset = false;
        }

        public string Directory
        {
            get
            {
                return this.directory;
            }
            set
            {
                // A new directory takes effect on the next scan; fileList entries from the
                // previous directory are kept.
                this.directory = value;
            }
        }

        public void DeletePenData(string path)
        {
            filesToDelete.Add(path);
        }

        public void Stop()
        {
            started = false;
            this.timer.Stop();
        }

        public void Start()
        {
            started = true;
            this.timer.Start();

        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // With no subscriber, neither scanning nor deletion happens, but the timer is still
            // rearmed at the end.
            if (this.PenDataFileAvailable != null)
            {
                string[] unencryptedPgcFiles = { };
                string[] unencryptedStf2Files = { };
                string[] encryptedStf2Files = { };
                string[] encryptedPgcFiles = { };

                try
                {
                    unencryptedPgcFiles = System.IO.Directory.GetFiles(this.directory, "*.pgc");
                    unencryptedStf2Files = System.IO.Directory.GetFiles(this.directory, "*.stf2");
                    encryptedStf2Files = System.IO.Directory.GetFiles(this.directory, "*.encrypted-stf2");
                    encryptedPgcFiles = System.IO.Directory.GetFiles(this.directory, "*.encrypted-pgc");

                    //gather files
                    List<string> files = new List<string>();
                    files.AddRange(unencryptedPgcFiles);
                    files.AddRange(unencryptedStf2Files);
                    files.AddRange(encryptedStf2Files);
                    files.AddRange(encryptedPgcFiles);

                    foreach (string filePath in files.ToArray())
                    {
                        // A path is reported until its handler returns, then not again while it
                        // stays in fileList, until it is deleted through DeletePenData.
                        if ((!fileList.Contains(filePath)) && isProcessable(filePath))
                        {
                            try
                            {
                                this.PenDataFileAvailable(filePath);
                                // The path is recorded only after the handler returns; if the
                                // handler throws, the path is not recorded and is offered again on
                                // the next tick.
                                this.fileList.Add(filePath);
                            }
                            catch (Exception err)
                            {
                                logger.Warn("FileSystemPenDataProvider::timer_Elapsed, unable to report " + filePath, err);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A scan failure skips the delete pass for this tick; a started timer is
                    // rearmed so scanning resumes in SCAN_PERIOD seconds.
                    logger.Warn("FileSystemPenDataProvider::timer_Elapsed, caught exception while scanning for files", ex);
                    //restart the timer
                    this.timer.Enabled = started;
                    return;
                }

                //If some files approved, remove them from file list: we don't need to check again when they are gone
                for (int i = filesToDelete.Count - 1; i >= 0; i--)
                {
                    string nextFileToDelete = filesToDelete[i];
                    try
                    {
                        if (File.Exists(nextFileToDelete))
                        {
                            File.Delete(nextFileToDelete);
                        }
                       
                    } catch (System.Exception)
                    {
                        // The entry stays in both filesToDelete and fileList, so the file is
                        // neither re-reported nor forgotten until a later delete works.
                        continue; //Lets try next time... 
                    }
                    // A file that no longer exists counts as deleted, so its entry is still
                    // cleared from both lists.
                    if (fileList.Contains(nextFileToDelete))
                    {
                        fileList.Remove(nextFileToDelete);
                    }
                    filesToDelete.RemoveAt(i);
                }
            }
            // The timer is rearmed only if Start was called and Stop has not been called since.
            this.timer.Enabled = started;
        }

        private bool isProcessable(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            FileStream fs = null;
            try
            {
                //Is it possible to get lock to file?  If yes, "it's ok"   
                fs = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Write, FileShare.None);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (fs != null)
                {
                    // The handle is closed at once so the event handler can open the file itself.
                    fs.Close();
                }
            }

            return true;
        }
    }
}

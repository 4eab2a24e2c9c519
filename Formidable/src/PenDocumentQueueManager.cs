/*
 * Uploads documents from the shared storage through the communicator and records each outcome back
 * in storage. Run loops forever, so it blocks whatever thread calls it. Documents come from a
 * fresh snapshot on every one-second pass.
 */
using Common.Logging;
using Formidable.FormidableCommunicator;
using System;
using System.Linq;
using System.Threading;

namespace Formidable
{
    /// <summary>
    /// Uploads waiting documents every second; failed ones are tried again every RETRY_PERIOD seconds.
    /// </summary>
    class PenDocumentQueueManager
    {
        private ILog logger = FormidableLogger.Logger;
        private const int RETRY_PERIOD = 30; //seconds
        private IFormidableCommunicator communicator;
        private PenDocumentStorage storage;

        public PenDocumentQueueManager(IFormidableCommunicator communicator, PenDocumentStorage storage)
        {
            this.communicator = communicator;
            this.storage = storage;
        }

        public void Run()
        {
            // pass counts from 0 to 29 and wraps, so failed documents join only on pass 0. With
            // one-second sleeps plus the upload time, that is every 30 seconds or more.
            for (int pass = 0; ; pass = (pass + 1) % RETRY_PERIOD)
            {
                foreach (PenDocument document in storage.PenDocuments.Where(document => document.Status == PenDocumentStatus.Waiting
                    || (pass == 0 && document.Status == PenDocumentStatus.Failed)))
                {
                    try
                    {
                        communicator.UploadPenDocument(document);
                        storage.SetStatus(document, PenDocumentStatus.Uploaded, null);
                    }
                    catch (Exception err)
                    {
                        logger.Warn("PenDocumentQueueManager::Run, upload of '" + document.Name + "' failed", err);
                        // The exception message becomes the document's Error, which the window
                        // shows in its status column.
                        storage.SetStatus(document, PenDocumentStatus.Failed, err.Message);
                    }
                }
                Thread.Sleep(1000);
            }
        }
    }
}

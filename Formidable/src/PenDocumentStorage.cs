/*
 * Shared list of pen documents, reached through the static Instance, that any thread can add to
 * while others read snapshots. Only the list itself is locked. Status changes are written straight
 * onto the document objects and raise PenDocumentChanged on the caller's thread. Load and Persist
 * carry the documents not yet uploaded to and from a binary file, so waiting and failed documents
 * survive a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace Formidable
{
    /// <summary>
    /// Keeps the pen documents for the inbox, the pens, the queue and the GUI, from any thread.
    /// Documents not yet uploaded are persisted in the user's application data folder.
    /// </summary>
    class PenDocumentStorage
    {
        public static readonly PenDocumentStorage Instance = new PenDocumentStorage();

        /// <summary>Raised when a document is added or its status changes.</summary>
        public event Action<PenDocument> PenDocumentChanged;
        private readonly List<PenDocument> documents = new List<PenDocument>();

        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Formidable", "PenDocuments.bin"); }
        }

        public PenDocument[] PenDocuments
        {
            get
            {
                lock (documents)
                {
                    // Callers get a copy, so they can enumerate it while other threads add
                    // documents.
                    return documents.ToArray();
                }
            }
        }

        public void Load()
        {
            if (!File.Exists(FilePath))
                return;
            using (var stream = File.OpenRead(FilePath))
            {
                // Every loaded document goes through AddPenDocument and raises PenDocumentChanged,
                // so listeners subscribed before Load see it.
                foreach (PenDocument document in (List<PenDocument>)new BinaryFormatter().Deserialize(stream))
                    AddPenDocument(document);
            }
        }

        public void AddPenDocument(PenDocument document)
        {
            lock (documents)
            {
                documents.Add(document);
            }
            // The event is raised outside the lock, so a handler that reads PenDocuments does not
            // run while the lock is held.
            PenDocumentChanged?.Invoke(document);
        }

        public void SetStatus(PenDocument document, PenDocumentStatus status, string error)
        {
            document.Status = status;
            document.Error = error;
            PenDocumentChanged?.Invoke(document);
        }

        public void Persist()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (var stream = File.Create(FilePath))
            {
                new BinaryFormatter().Serialize(stream, PenDocuments.Where(document => document.Status != PenDocumentStatus.Uploaded).ToList());
            }
        }
    }
}

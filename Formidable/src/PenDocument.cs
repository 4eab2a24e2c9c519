using Formidable.PenDataProvider;
using System;

namespace Formidable
{
    enum PenDocumentStatus { Waiting, Uploaded, Failed }

    /// <summary>
    /// A document to upload. Plain data goes up as PGC, STF2 being converted here, so ink that cannot
    /// be converted fails at once; encrypted data that the pen did not decrypt goes up as it is, in
    /// its encrypted format.
    /// </summary>
    [Serializable]
    class PenDocument
    {
        public PenDocument(EvmetixPenData penData, bool preDecryptedData = false)
        {
            bool encrypted = penData.Format.StartsWith("encrypted-") && !preDecryptedData;
            Data = encrypted ? penData.Data : penData.GetPgc();
            Format = encrypted ? penData.Format : "pgc";
            PenId = penData.PenId;
            Name = penData.PenId;
            Time = DateTime.Now;
        }

        public string Name { get; set; }
        public DateTime Time { get; private set; }
        public string PenId { get; private set; }
        public string Format { get; private set; }
        public byte[] Data { get; private set; }
        public PenDocumentStatus Status { get; set; }
        public string Error { get; set; }
    }
}

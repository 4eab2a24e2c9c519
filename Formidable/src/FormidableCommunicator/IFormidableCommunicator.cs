namespace Formidable.FormidableCommunicator
{
    interface IFormidableCommunicator
    {
        /// <summary>Reads the "Formidable" credential and the server address anew.</summary>
        void loadCredentials();

        /// <summary>Uploads the document's data; throws with the server's or the network's error.</summary>
        void UploadPenDocument(PenDocument document);
    }
}

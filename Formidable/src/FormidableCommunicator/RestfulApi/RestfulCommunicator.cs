/*
 * Sends a pen document's bytes to the Formidable server over HTTP, signed with the stored
 * "Formidable" credential. The server address and the Authorization header are read once into
 * fields by loadCredentials, which the constructor calls. Values saved later reach uploads only
 * after loadCredentials runs again. Each upload uses its own WebClient and turns an error response
 * from the server into a WebException carrying the status code and the response body.
 */
using CredentialManagement;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Formidable.FormidableCommunicator.RestfulApi
{
    /// <summary>
    /// Uploads a document as POST {address}/documents?format=...&amp;penId=..., its data as the body,
    /// with Basic authentication.
    /// </summary>
    class RestfulCommunicator : IFormidableCommunicator
    {
        private string address;
        private string authorization;

        public RestfulCommunicator()
        {
            loadCredentials();
        }

        public void loadCredentials()
        {
            var credential = new Credential { Target = "Formidable" };
            credential.Load();
            address = Properties.Settings.Default.FormidableAddress.TrimEnd('/');
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.Username + ":" + credential.Password));
        }

        public void UploadPenDocument(PenDocument document)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = authorization;
                client.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
                try
                {
                    client.UploadData(address + "/documents?format=" + document.Format + "&penId=" + Uri.EscapeDataString(document.PenId ?? ""), document.Data);
                }
                catch (WebException err) when (err.Response is HttpWebResponse)
                {
                    // Only failures that came with an HTTP response are caught here; errors
                    // without one, such as a refused connection, propagate unchanged. The body is
                    // read so the message that ends up in the document's Error holds the server's
                    // own text, with the original exception as the inner one.
                    using (var reader = new StreamReader(err.Response.GetResponseStream()))
                    {
                        throw new WebException("Server answered " + (int)((HttpWebResponse)err.Response).StatusCode + ": " + reader.ReadToEnd(), err);
                    }
                }
            }
        }
    }
}

/*
 * Tests for the Formidable client: saving the login to the credential store and settings, the
 * application context taking in inbox files and docked pens, the file-system inbox provider, the
 * upload queue against a Python stub server, persistence of unsent documents, and how encrypted
 * STF2 becomes a document. The tests share process-wide state: environment variables,
 * Settings.Default and PenDocumentStorage.Instance. They depend on the assembly attribute in
 * InkConverterTests that stops tests from running in parallel.
 */
using CredentialManagement;
using Formidable;
using Formidable.FormidableCommunicator.RestfulApi;
using Formidable.PenDataProvider;
using Formidable.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class FormidableTests
{
    /// <summary>
    /// Runs once before any test here, so the XDG variables point at new empty temporary folders
    /// for the whole run.
    /// </summary>
    static FormidableTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
    }

    private static string NewFolder()
    {
        // GetRandomFileName gives each call its own folder, and nothing removes these folders
        // afterwards.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    /// <summary>
    /// Each file goes in its own new folder, so tests can reuse names like a.pgc. The inbox test
    /// below counts on that folder holding only this file.
    /// </summary>
    private static string NewFile(string name, string text)
    {
        string path = Path.Combine(NewFolder(), name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Polls up to 100 times with 100 ms sleeps, about 10 seconds, pumping WinForms messages so
    /// events raised on the UI thread can run. On timeout it returns quietly, and the asserts that
    /// follow report the failure.
    /// </summary>
    internal static void WaitUntil(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++)
        {
            Application.DoEvents();
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void LoginIsStoredOnlyWithAllFieldsFilled()
    {
        // A password of one space counts as unfilled, so a non-empty message is expected. After
        // Reload re-reads the saved settings, the address must be unchanged.
        Assert.NotEqual("", LoginForm.StoreLogin("user", " ", "http://127.0.0.1:1"));
        Settings.Default.Reload();
        Assert.NotEqual("http://127.0.0.1:1", Settings.Default.FormidableAddress);

        // An empty return means the login was stored. The username and password are read back from
        // the credential target "Formidable".
        Assert.Equal("", LoginForm.StoreLogin("user", "secret", "http://127.0.0.1:2"));
        var credential = new Credential { Target = "Formidable" };
        credential.Load();
        Settings.Default.Reload();
        Assert.Equal(new[] { "user", "secret", "http://127.0.0.1:2" }, new[] { credential.Username, credential.Password, Settings.Default.FormidableAddress });
    }

    [Fact]
    public void TheProgramStoresInboxFilesAndDockedPensAndRemovesThem()
    {
        // Both pens sit in the dock. PEN-D is expected to be stored and emptied, while PEN-F's
        // handler fails, so its file must remain.
        string inbox = NewFolder(), dock = NewFolder(), pen = Path.Combine(dock, "PEN-D"), unstored = Path.Combine(dock, "PEN-F");
        Environment.SetEnvironmentVariable("EVMETIX_PEN_DOCK", dock);
        Directory.CreateDirectory(pen);
        File.WriteAllText(Path.Combine(pen, "a.stf2"), "STF2\n1,2 3,4\n");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(unstored).FullName, "a.pgc"), "PGC11 1\n1,1\n");
        LoginForm.StoreLogin("user", "secret", "http://127.0.0.1:9");
        Settings.Default.PenDataInbox = inbox;
        Settings.Default.EnablePenDataInbox = true;

        // The context is created before b.pgc is written, so the inbox has to pick up a file that
        // arrives later.
        new FormidableApplicationContext();
        File.WriteAllText(Path.Combine(inbox, "b.pgc"), "PGC11 1\n1,1\n");
        var documents = PenDocumentStorage.Instance;
        // Throwing for PEN-F stands in for a failing store, which is why the PEN-F folder must
        // still hold its file at the end.
        documents.PenDocumentChanged += document => { if (document.Name == "PEN-F") throw new IOException(); };
        // Waits until the inbox file is gone and both pens have a document.
        WaitUntil(() => File.Exists(Path.Combine(inbox, "b.pgc")) == false && documents.PenDocuments.Count(document => document.Name.StartsWith("PEN")) == 2);
        Application.OpenForms[0].Close();

        Assert.Contains(documents.PenDocuments, document => document.Name == "(From file)");
        // The pen's STF2 data is expected to be held as PGC.
        Assert.Contains(documents.PenDocuments, document => document.Name == "PEN-D" && document.Format == "pgc");
        Assert.Empty(Directory.GetFiles(inbox));
        Assert.Empty(Directory.GetFiles(pen));
        Assert.NotEmpty(Directory.GetFiles(unstored));
    }

    [Fact]
    public void TheInboxReportsAFileUntilItsHandlerReturnsAndStopsWhenStopped()
    {
        string file = NewFile("a.pgc", "");
        var provider = new FileSystemPenDataProvider(Path.GetDirectoryName(file));
        var reported = new System.Collections.Generic.List<string>();
        // The first report throws, so the same path is expected a second time. The second report
        // stops the provider.
        provider.PenDataFileAvailable += path =>
        {
            reported.Add(path);
            if (reported.Count == 1)
                throw new IOException();
            provider.Stop();
        };
        provider.Start();
        WaitUntil(() => reported.Count == 2);
        // After Stop, this new .pgc file must not be reported. The 4-second sleep gives a
        // still-running provider time to report it.
        File.Copy(file, file + ".pgc");
        Thread.Sleep(4000);
        Assert.Equal(new[] { file, file }, reported);
    }

    [Fact]
    public void TheQueueUploadsWithTheStoredLoginAndMarksRefusedUploadsFailed()
    {
        // Port 0 lets the OS pick a free port. The listener is stopped so the stub server can bind
        // that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string root = AppDomain.CurrentDomain.BaseDirectory, uploads = NewFolder();
        // Walks up from the test binaries to the folder holding Formidable.slnx, where the stubs
        // folder lives. TrimEnd is needed because GetDirectoryName on a path ending in '/' returns
        // the same folder.
        while (!File.Exists(Path.Combine(root, "Formidable.slnx")))
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        var server = Process.Start(new ProcessStartInfo("python3", String.Format("\"{0}\" --port {1} --user demo --password secret --folder \"{2}\"",
            Path.Combine(root, "stubs", "formidable-server.py"), port, uploads)) { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            // Blocks until the stub prints its first line, which is taken as the sign that it is
            // listening.
            server.StandardOutput.ReadLine();
            LoginForm.StoreLogin("demo", "secret", "http://127.0.0.1:" + port);
            var communicator = new RestfulCommunicator();
            var storage = new PenDocumentStorage();
            // Marked as a background thread so the endless queue loop does not keep the test
            // process alive.
            new Thread(new PenDocumentQueueManager(communicator, storage).Run) { IsBackground = true }.Start();

            var accepted = new PenDocument(new STF2(NewFile("a.stf2", "STF2\n1,2 3,4\n")));
            storage.AddPenDocument(accepted);
            WaitUntil(() => accepted.Status != PenDocumentStatus.Waiting);
            Assert.Equal(PenDocumentStatus.Uploaded, accepted.Status);
            // The one-stroke STF2 "1,2 3,4" is expected to arrive as PGC11 with its points joined
            // by ';'.
            Assert.Equal("PGC11 1\n1,2;3,4\n", File.ReadAllText(Directory.GetFiles(uploads).Single()));

            LoginForm.StoreLogin("demo", "wrong", "http://127.0.0.1:" + port);
            // Reloads the credentials so the communicator sends the wrong password, and the stub
            // is expected to answer 401.
            communicator.loadCredentials();
            var refused = new PenDocument(new PGC(NewFile("b.pgc", "PGC11 1\n1,1\n")));
            storage.AddPenDocument(refused);
            WaitUntil(() => refused.Status != PenDocumentStatus.Waiting);
            Assert.Equal(PenDocumentStatus.Failed, refused.Status);
            Assert.Contains("401", refused.Error);
        }
        finally
        {
            // Kills the stub in finally so the Python process does not outlive a failed assert.
            server.Kill();
        }
    }

    [Fact]
    public void PersistThenLoadGivesBackTheDocumentsNotYetUploaded()
    {
        var storage = new PenDocumentStorage();
        var waiting = new PenDocument(new PGC(NewFile("a.pgc", "PGC11 1\n1,1\n"))) { Name = "waiting" };
        var uploaded = new PenDocument(new PGC(NewFile("b.pgc", "PGC11 1\n2,2\n"))) { Name = "uploaded" };
        storage.AddPenDocument(waiting);
        storage.AddPenDocument(uploaded);
        // Only the document still waiting should survive Persist and Load.
        storage.SetStatus(uploaded, PenDocumentStatus.Uploaded, null);
        storage.Persist();

        var loaded = new PenDocumentStorage();
        loaded.Load();
        Assert.Equal(new[] { "waiting" }, loaded.PenDocuments.Select(document => document.Name));
        Assert.Equal(waiting.Data, loaded.PenDocuments[0].Data);
    }

    [Fact]
    public void EncryptedInboxDataGoesUpAsItIsAndPenDecryptedDataAsPgc()
    {
        // The file is plain STF2 text despite its extension, so the pen path can convert it.
        string path = NewFile("a.encrypted-stf2", "STF2\n1,2\n");
        // From the inbox, the bytes go up unchanged with the format "encrypted-stf2".
        var fromInbox = new PenDocument(new EncryptedSTF2(path));
        Assert.Equal("encrypted-stf2", fromInbox.Format);
        Assert.Equal(File.ReadAllBytes(path), fromInbox.Data);

        // With preDecryptedData, the content is treated as STF2 already decrypted and converted:
        // the stroke "1,2" becomes "PGC11 1\n1,2\n".
        var fromPen = new PenDocument(new EncryptedSTF2(path), preDecryptedData: true);
        Assert.Equal("pgc", fromPen.Format);
        Assert.Equal("PGC11 1\n1,2\n", Encoding.UTF8.GetString(fromPen.Data));
    }
}

// Stand-in for the CredentialManagement package (Windows Credential Manager), which no registry
// serves and which needs Windows: each credential is a file named by its target in the user's
// own folder, holding the user name and the password on two lines.
namespace CredentialManagement
{
    using System;
    using System.IO;

    public class Credential
    {
        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        private string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CredentialManagement", Target); }
        }

        public bool Load()
        {
            if (!File.Exists(FilePath))
                return false;
            string[] lines = File.ReadAllLines(FilePath);
            Username = lines[0];
            Password = lines.Length > 1 ? lines[1] : null;
            return true;
        }

        public bool Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, new[] { Username, Password });
            return true;
        }
    }
}

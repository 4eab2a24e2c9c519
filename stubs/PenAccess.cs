// Stand-in for the pen maker's pen SDK (Evmetix.Live.PenAccess) and the pen device it talks to,
// neither of which can be had here. The device is a dock folder, described in README.md.
namespace Evmetix.Live.PenAccess.Common
{
    using System;
    using System.IO;

    public enum PropertyID { SYSTEM_TIME }

    public enum PenDataType { EVMETIX_PGC, STF2, ENCRYPTED_EVMETIX_PGC, ENCRYPTED_STF2 }

    public class PenException : Exception
    {
        public PenException(string message) : base(message) { }
    }

    public interface IPenProperties
    {
        bool HasProperty(PropertyID id);
        object GetProperty(PropertyID id);
        void SetProperty(PropertyID id, object value);
    }

    public interface IPen
    {
        string GetId();
        IPenProperties PenProperties { get; }
        IPenData[] GetPenData();
    }

    public interface IPenSecurity
    {
        bool IsLocked { get; }
        void Unlock(string password);
    }

    public interface IPenStrokes { void RemoveStrokes(); }

    public interface IPenData
    {
        Stream GetAsStream();
        long GetDataSize();
        PenDataType GetDataType();
    }
}

namespace Evmetix.Live.PenAccess.Client
{
    using Evmetix.Live.PenAccess.Common;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Timers;

    /// <summary>
    /// Raises PenDocked for each sub-folder that appears in the dock folder after it was made;
    /// the pens already there are found with GetDockedPens.
    /// </summary>
    public class PenDock : IDisposable
    {
        public event Action<IPen> PenDocked;
        private readonly string folder;
        private readonly HashSet<string> known;
        private readonly Timer timer = new Timer(1000) { AutoReset = false };

        public PenDock()
        {
            folder = Environment.GetEnvironmentVariable("EVMETIX_PEN_DOCK")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PenDock");
            Directory.CreateDirectory(folder);
            known = new HashSet<string>(Directory.GetDirectories(folder));
            timer.Elapsed += (sender, e) => Poll();
            timer.Start();
        }

        public IPen[] GetDockedPens()
        {
            return Directory.GetDirectories(folder).Select(path => (IPen)new Pen(path)).ToArray();
        }

        private void Poll()
        {
            string[] docked = Directory.GetDirectories(folder);
            known.IntersectWith(docked);
            foreach (string path in docked.Where(known.Add))
                PenDocked?.Invoke(new Pen(path));
            timer.Start();
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }

    class Pen : IPen, IPenProperties, IPenSecurity, IPenStrokes
    {
        private static readonly Dictionary<string, PenDataType> types = new Dictionary<string, PenDataType>
        {
            { ".pgc", PenDataType.EVMETIX_PGC }, { ".stf2", PenDataType.STF2 },
            { ".encrypted-pgc", PenDataType.ENCRYPTED_EVMETIX_PGC }, { ".encrypted-stf2", PenDataType.ENCRYPTED_STF2 },
        };
        private readonly string folder;

        public Pen(string folder)
        {
            this.folder = folder;
            IsLocked = File.Exists(Path.Combine(folder, "password"));
        }

        public bool IsLocked { get; private set; }

        public IPenProperties PenProperties
        {
            get { return this; }
        }

        public string GetId()
        {
            return Path.GetFileName(folder);
        }

        public bool HasProperty(PropertyID id)
        {
            return File.Exists(Path.Combine(folder, "clock"));
        }

        public object GetProperty(PropertyID id)
        {
            return DateTime.Parse(File.ReadAllText(Path.Combine(folder, "clock")).Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        public void SetProperty(PropertyID id, object value)
        {
            File.WriteAllText(Path.Combine(folder, "clock"), ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ssZ"));
        }

        public void Unlock(string password)
        {
            if (password != File.ReadAllText(Path.Combine(folder, "password")).Trim())
                throw new PenException("Wrong password for pen " + GetId());
            IsLocked = false;
        }

        public IPenData[] GetPenData()
        {
            return DataFiles().Select(path => (IPenData)new PenData(path, types[Path.GetExtension(path)])).ToArray();
        }

        public void RemoveStrokes()
        {
            foreach (string path in DataFiles())
                File.Delete(path);
        }

        private IEnumerable<string> DataFiles()
        {
            if (IsLocked)
                throw new PenException("Pen " + GetId() + " is locked");
            return Directory.GetFiles(folder).Where(path => types.ContainsKey(Path.GetExtension(path))).ToArray();
        }
    }

    class PenData : IPenData
    {
        private readonly byte[] data;
        private readonly PenDataType type;

        public PenData(string path, PenDataType type)
        {
            this.data = File.ReadAllBytes(path);
            this.type = type;
        }

        public Stream GetAsStream()
        {
            return new MemoryStream(data, false);
        }

        public long GetDataSize()
        {
            return data.Length;
        }

        public PenDataType GetDataType()
        {
            return type;
        }
    }
}

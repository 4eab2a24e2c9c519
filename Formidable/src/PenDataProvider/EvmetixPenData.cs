/*
 * Holds raw pen data in one of four formats, read fully into memory either from a file path or by
 * copying a pen's IPenData stream. The subclasses mostly just name their format. STF2, and
 * EncryptedSTF2 through inheritance, override GetPgc to convert through InkConverter, while the
 * PGC classes return their bytes unchanged. PenDocument reads Format, Data, PenId and GetPgc to
 * decide what to upload.
 */
using Evmetix.Live.InkConverter;
using Evmetix.Live.PenAccess.Common;
using System.IO;

namespace Formidable.PenDataProvider
{
    /// <summary>
    /// Pen data of one kind, read into memory at once from an inbox file or from a docked pen.
    /// </summary>
    abstract class EvmetixPenData
    {
        /// <summary>
        /// Data read from a file has no pen, so PenId stays null; the upload then sends an empty
        /// penId.
        /// </summary>
        protected EvmetixPenData(string path)
        {
            Data = File.ReadAllBytes(path);
        }

        protected EvmetixPenData(IPenData penData, string penId)
        {
            var stream = new MemoryStream();
            penData.GetAsStream().CopyTo(stream);
            Data = stream.ToArray();
            PenId = penId;
        }

        public byte[] Data { get; private set; }
        public string PenId { get; private set; }

        /// <summary>The file extension of the kind, without the dot; encrypted kinds start with "encrypted-".</summary>
        public abstract string Format { get; }

        /// <summary>The plain data as PGC.</summary>
        public virtual byte[] GetPgc()
        {
            return Data;
        }

        public static MemoryStream ConvertSTF2ToPGC(Stream stf2)
        {
            return InkConverter.ConvertStf21ToPgc11(stf2);
        }
    }

    class PGC : EvmetixPenData
    {
        public PGC(string path) : base(path) { }
        public PGC(IPenData penData, string penId) : base(penData, penId) { }
        public override string Format { get { return "pgc"; } }
    }

    class STF2 : EvmetixPenData
    {
        public STF2(string path) : base(path) { }
        public STF2(IPenData penData, string penId) : base(penData, penId) { }
        public override string Format { get { return "stf2"; } }

        /// <summary>
        /// The conversion runs on a fresh stream over Data on every call, so the stored bytes stay
        /// STF2.
        /// </summary>
        public override byte[] GetPgc()
        {
            return ConvertSTF2ToPGC(new MemoryStream(Data)).ToArray();
        }
    }

    class EncryptedPGC : PGC
    {
        public EncryptedPGC(string path) : base(path) { }
        public EncryptedPGC(IPenData penData, string penId) : base(penData, penId) { }
        public override string Format { get { return "encrypted-pgc"; } }
    }

    /// <summary>
    /// The STF2 conversion is inherited here; PenDocument calls GetPgc on encrypted data only when
    /// it was decrypted beforehand.
    /// </summary>
    class EncryptedSTF2 : STF2
    {
        public EncryptedSTF2(string path) : base(path) { }
        public EncryptedSTF2(IPenData penData, string penId) : base(penData, penId) { }
        public override string Format { get { return "encrypted-stf2"; } }
    }
}

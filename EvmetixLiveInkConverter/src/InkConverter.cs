namespace Evmetix.Live.InkConverter
{
    using System;
    using System.IO;
    using Evmetix.Live.Ink;

    /// <summary>
	/// Convert STF2 to PGC11 format
    /// </summary>
    public static class InkConverter
    {
		/// <summary>
		/// Convert stream to pgc11 file
		/// </summary>
		/// <param name="stf2">The stream with the stf2 data</param>
		/// <returns>A stream holding the pgc11 data</returns>
		public static MemoryStream ConvertStf21ToPgc11(Stream stf2)
		{
			return ConvertStf21ToPgc11(stf2, ConversionOptions.Default);
		}
		/// <summary>
		/// Convert stream to pgc11 file with the given conversion options.
		/// </summary>
		/// <param name="stf2">The stream with the stf2 data</param>
		/// <param name="conversionOptions">Options for conversion.</param>
		/// <returns>A stream holding the pgc11 data, empty if there is no ink</returns>
		public static MemoryStream ConvertStf21ToPgc11(Stream stf2, ConversionOptions conversionOptions)
		{
			// Reading happens outside the try, so reader errors are not translated.
			InkData inkData = Stf2Reader.Open(stf2);
			Boolean hasInkData;
			MemoryStream pgc11File;

			try
			{
				pgc11File = Pgc11Writer.Write(inkData, out hasInkData, conversionOptions);
			}
			catch (ArgumentException ex)
			{
				// Argument errors from the writer are surfaced as format errors, so callers see
				// malformed input as a format problem.
				throw new Evmetix.Live.Ink.FormatException(ex.Message);
			}
			catch (UnexpectedException)
			{
				// UnexpectedException is rethrown unchanged, keeping its stack trace.
				throw;
			}
			// When the writer reports no ink, its stream is closed and replaced by a zero-capacity
			// stream, so callers always get an empty, usable result instead of a disposed one.
			if (!hasInkData)
			{
				pgc11File.Close();
				pgc11File = new MemoryStream(0);
			}

			return pgc11File;
		}
    }
}

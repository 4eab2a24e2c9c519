// Stand-in for Evmetix.Live.Ink, the pen maker's ink library, which no registry serves.
// It reads and writes plain text formats of its own, described in README.md.
namespace Evmetix.Live.Ink
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	public class FormatException : Exception
	{
		public FormatException(string message) : base(message) { }
	}

	public class UnexpectedException : Exception
	{
	}

	public class ConversionOptions
	{
		public static readonly ConversionOptions Default = new ConversionOptions();
	}

	public class InkData
	{
		public List<int[][]> Strokes = new List<int[][]>();
	}

	public static class Stf2Reader
	{
		public static InkData Open(Stream stf2)
		{
			if (stf2 == null)
				throw new ArgumentNullException("stf2");
			var lines = new StreamReader(stf2).ReadToEnd().TrimEnd('\r', '\n').Split('\n');
			if (lines[0].Trim() != "STF2")
				throw new FormatException("Not an STF2 stream");
			var inkData = new InkData();
			foreach (string line in lines.Skip(1))
			{
				try
				{
					inkData.Strokes.Add(line.Split(new[] { ' ', '\r' }, StringSplitOptions.RemoveEmptyEntries)
						.Select(point => point.Split(',').Select(Int32.Parse).ToArray()).ToArray());
				}
				catch (System.FormatException)
				{
					throw new FormatException("Malformed STF2 point in '" + line.Trim() + "'");
				}
			}
			return inkData;
		}
	}

	public static class Pgc11Writer
	{
		public static MemoryStream Write(InkData inkData, out Boolean hasInkData, ConversionOptions conversionOptions)
		{
			var pgc11 = new MemoryStream();
			var writer = new StreamWriter(pgc11);
			hasInkData = inkData.Strokes.Count > 0;
			writer.Write("PGC11 " + inkData.Strokes.Count + "\n");
			foreach (int[][] stroke in inkData.Strokes)
			{
				if (stroke.Length == 0 || stroke.Any(point => point.Length != 2))
					throw new ArgumentException("Stroke " + inkData.Strokes.IndexOf(stroke) + " has no points or a point without two coordinates");
				writer.Write(String.Join(";", stroke.Select(point => point[0] + "," + point[1])) + "\n");
			}
			writer.Flush();
			pgc11.Position = 0;
			return pgc11;
		}
	}
}

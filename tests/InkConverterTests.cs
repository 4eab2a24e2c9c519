/*
 * Tests ConvertStf21ToPgc11, which reads STF2 text from a stream and returns a MemoryStream
 * holding PGC11: a header giving the stroke count, then one line per stroke.
 */
using Evmetix.Live.InkConverter;
using System;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class InkConverterTests
{
    private static MemoryStream Stf2(string text)
    {
        return new MemoryStream(Encoding.UTF8.GetBytes(text));
    }

    [Fact]
    public void ConvertsEachStrokeToPgc11()
    {
        // Two strokes give "PGC11 2". Points within a stroke are joined by ';'.
        var pgc = InkConverter.ConvertStf21ToPgc11(Stf2("STF2\n1,2 3,4\n5,6\n"));
        Assert.Equal("PGC11 2\n1,2;3,4\n5,6\n", Encoding.UTF8.GetString(pgc.ToArray()));
    }

    [Fact]
    public void NoInkGivesAnEmptyStream()
    {
        // A header with no strokes gives zero bytes, with no PGC11 header at all.
        Assert.Equal(0, InkConverter.ConvertStf21ToPgc11(Stf2("STF2\n")).Length);
    }

    [Fact]
    public void AStrokeTheWriterRefusesIsAFormatError()
    {
        // The empty line between strokes makes an empty stroke, which raises the Ink
        // FormatException.
        Assert.Throws<Evmetix.Live.Ink.FormatException>(() => InkConverter.ConvertStf21ToPgc11(Stf2("STF2\n1,2\n\n3,4\n")));
    }

    [Fact]
    public void ReaderErrorsAreNotTranslated()
    {
        // A null stream raises ArgumentNullException unchanged.
        Assert.Throws<ArgumentNullException>(() => InkConverter.ConvertStf21ToPgc11(null));
    }
}

using Evmetix.Live.PenAccess.Common;
using Formidable.PenDataProvider;
using System;
using System.IO;
using System.Threading;
using Xunit;

public class PenProviderTests
{
    private readonly string dock = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public PenProviderTests()
    {
        Environment.SetEnvironmentVariable("EVMETIX_PEN_DOCK", dock);
    }

    private string MakePen(string id, params string[] files)
    {
        string pen = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), id)).FullName;
        foreach (string file in files)
            File.WriteAllText(Path.Combine(pen, file), file == "password" ? "secret" : "PGC11 1\n1,1\n");
        return pen;
    }

    [Fact]
    public void ADockedPenDeliversAllItsData()
    {
        var provider = new PenProvider();
        IPenData[] delivered = null;
        provider.PenDataAvailable += (pen, penData) => delivered = penData;
        Directory.Move(MakePen("PEN-A", "a.pgc", "b.stf2"), Path.Combine(dock, "PEN-A"));
        for (int i = 0; i < 50 && delivered == null; i++)
            Thread.Sleep(100);
        provider.disposePens();
        Assert.Equal(2, delivered.Length);
        Assert.Contains(delivered, item => item.GetDataType() == PenDataType.STF2);
    }

    [Fact]
    public void ALockedPenIsReadOnlyOnceUnlocked()
    {
        Directory.Move(MakePen("PEN-L", "a.pgc", "password"), Path.Combine(dock, "PEN-L"));
        var provider = new PenProvider();
        int unlockRequests = 0, reads = 0;
        provider.PenDataAvailable += (pen, penData) => reads++;
        provider.PenUnlockRequired += pen => unlockRequests++;
        provider.EnumeratePens();
        Assert.Equal(new[] { 1, 0 }, new[] { unlockRequests, reads });

        provider.PenUnlockRequired += pen => ((IPenSecurity)pen).Unlock("secret");
        provider.EnumeratePens();
        provider.disposePens();
        Assert.Equal(new[] { 2, 1 }, new[] { unlockRequests, reads });
    }
}

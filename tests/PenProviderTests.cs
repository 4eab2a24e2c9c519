/*
 * Tests PenProvider against a dock folder named by EVMETIX_PEN_DOCK. xUnit makes a new instance
 * for each test, so each test gets its own empty dock. Each pen is built outside the dock and
 * moved in whole, so it never appears half-written.
 */
using Evmetix.Live.PenAccess.Common;
using Formidable.PenDataProvider;
using System;
using System.IO;
using System.Collections.Generic;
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
        // The random parent folder keeps the pen folder's name equal to its id. The file named
        // "password" holds "secret", and every other file holds a one-point PGC.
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
        // The pen is moved in only after the handler is attached, so the provider has to notice a
        // pen docked while it runs.
        Directory.Move(MakePen("PEN-A", "a.pgc", "b.stf2"), Path.Combine(dock, "PEN-A"));
        FormidableTests.WaitUntil(() => delivered != null);
        provider.disposePens();
        Assert.Equal(2, delivered.Length);
        // Two files give two data items, and the .stf2 file must be typed STF2.
        Assert.Contains(delivered, item => item.GetDataType() == PenDataType.STF2);
    }

    [Fact]
    public void ALockedPenIsReadOnlyOnceAHandlerUnlockedIt()
    {
        Directory.Move(MakePen("PEN-L", "a.pgc", "password"), Path.Combine(dock, "PEN-L"));
        var provider = new PenProvider();
        int unlockRequests = 0;
        var readAfterRequests = new List<int>();
        provider.PenDataAvailable += (pen, penData) => readAfterRequests.Add(unlockRequests);
        provider.PenUnlockRequired += pen =>
        {
            // The first unlock request is ignored, so no data may be read yet. The second request
            // unlocks with the stored password.
            if (++unlockRequests == 2)
                ((IPenSecurity)pen).Unlock("secret");
        };
        provider.EnumeratePens();
        FormidableTests.WaitUntil(() => unlockRequests == 1);
        // The second enumeration raises the second unlock request.
        provider.EnumeratePens();
        FormidableTests.WaitUntil(() => readAfterRequests.Count > 0);
        provider.disposePens();
        // Data is expected exactly once, and only after two requests.
        Assert.Equal(new[] { 2 }, readAfterRequests);
    }
}

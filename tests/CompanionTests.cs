/*
 * Unit tests for the companion tile features. They cover the action gate's one-use, lease-bound
 * acceptance, validation of tiles, snapshots and icons, splitting icons into chunks, and moving a
 * tile among definitions of its own kind.
 */
using Xunit;

namespace DalreRo.Tests;

public class CompanionTests
{
    static string Id() => Guid.NewGuid().ToString().ToUpperInvariant();
    /// <summary>
    /// A short byte sequence that ValidIcon accepts. The tests copy it and extend it to build
    /// invalid and multi-chunk icons.
    /// </summary>
    static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 64, 0, 0, 0, 64];

    [Fact]
    public void ActionGateAcceptsEachRequestOnceWithinItsLease()
    {
        var gate = new CompanionActionGate();
        var tile = new CompanionTile { Id = Id(), Title = "Copy" };
        var session = Id();
        gate.Activate(session, 3, [tile], issuedAt: 1000);
        // Builds a request that matches the activated state unless an argument is overridden.
        // Every call gets a new RequestID.
        CompanionRequest Request(string s, int revision = 3, string? action = null) =>
            new() { SessionID = s, Revision = revision, RequestID = Id(), ActionID = action ?? tile.Id };

        var first = Request(session);
        Assert.True(gate.Accept(first, true, 1100));
        // Replaying an accepted request is refused, even later.
        Assert.False(gate.Accept(first, true, 1400));
        // A new request at 1200, only 100 after the accepted one, is refused too.
        Assert.False(gate.Accept(Request(session), true, 1200));
        // Each of these changes one input: the flag, an older revision, an action that is no tile,
        // or an unknown session.
        Assert.False(gate.Accept(Request(session), false, 1400));
        Assert.False(gate.Accept(Request(session, revision: 2), true, 1400));
        Assert.False(gate.Accept(Request(session, action: Id()), true, 1400));
        Assert.False(gate.Accept(Request(Id()), true, 1400));
        // 6001 lies past the lease issued at 1000, so even a well-formed request is refused.
        Assert.False(gate.Accept(Request(session), true, 6001));
        // After a renewal the previous session still works until its own lease runs out.
        var renewed = Id();
        gate.RenewLease(renewed, 5000);
        Assert.True(gate.Accept(Request(session), true, 5500));
        Assert.True(gate.Accept(Request(renewed), true, 9000));
        // Deactivate ends every session at once, even inside the renewed lease.
        gate.Deactivate();
        Assert.False(gate.Accept(Request(renewed), true, 9500));
    }

    [Fact]
    public void SnapshotTilesAndIconsAreValidated()
    {
        var tile = new CompanionTile { Id = Id(), Title = "Copy", Kind = "shortcut", LocalizationKey = "Copy" };
        Assert.True(tile.Valid);
        // This tile has the same Id and Title as the valid one, but its LocalizationKey makes it
        // invalid.
        Assert.False(new CompanionTile { Id = tile.Id, Title = "Copy", LocalizationKey = "Paste it" }.Valid);
        Assert.False(new CompanionTile { Id = "not-a-guid", Title = "Copy" }.Valid);
        Assert.False(new CompanionTile { Id = Id(), Title = "a\nb" }.Valid);
        var snapshot = new CompanionSnapshot { SessionID = Id(), Tiles = [tile] };
        Assert.True(snapshot.Valid);
        // Adding the same tile twice makes the snapshot invalid, and so does telemetry that
        // reports more memory used than total.
        snapshot.Tiles.Add(tile);
        Assert.False(snapshot.Valid);
        Assert.False(new CompanionSnapshot { SessionID = Id(), Telemetry = new CompanionTelemetry { MemoryUsedBytes = 2, MemoryTotalBytes = 1 } }.Valid);
        Assert.True(CompanionTile.ValidIcon(Png));
        var wide = (byte[])Png.Clone();
        // Changing this single byte of an otherwise valid icon makes ValidIcon refuse it.
        wide[19] = 200;
        Assert.False(CompanionTile.ValidIcon(wide));
    }

    [Fact]
    public void IconsAreSplitIntoFullChunksAndARest()
    {
        // A 13000-byte icon splits into two full 6144-byte chunks and a rest of 13000 − 12288 =
        // 712 bytes, numbered 0 to 2.
        var png = Png.Concat(new byte[13000 - Png.Length]).ToArray();
        var chunks = CompanionIcon.Chunks(Id(), 1, png).ToList();
        Assert.Equal([6144, 6144, 712], chunks.Select(c => c.Png.Length));
        Assert.All(chunks, chunk => Assert.True(chunk.Valid));
        Assert.Equal([0, 1, 2], chunks.Select(c => c.Part!.Value));
        var single = Assert.Single(CompanionIcon.Chunks(Id(), 1, Png));
        // An icon that fits in one chunk carries no Parts count, and three arbitrary bytes yield
        // no chunks at all.
        Assert.Null(single.Parts);
        Assert.Empty(CompanionIcon.Chunks(Id(), 1, [1, 2, 3]));
    }

    [Fact]
    public void TilesMoveWithinTheirOwnGroup()
    {
        var definitions = new List<CompanionHost.Definition>
        {
            new() { Application = "a.exe" }, new() { Shortcut = "copy" }, new() { Application = "b.exe" }, new() { Shortcut = "paste" }
        };
        // Applications and shortcuts form separate groups. One step forward from a.exe at 0 lands
        // on b.exe at 2, and one step back from paste at 3 lands on copy at 1.
        Assert.Equal(2, CompanionHost.SiblingIndex(definitions, 0, 1));
        Assert.Equal(1, CompanionHost.SiblingIndex(definitions, 3, -1));
        // -1 means no move is possible: there is nothing of the same kind after b.exe, a two-step
        // move from 0 fails, and so does an index past the end.
        Assert.Equal(-1, CompanionHost.SiblingIndex(definitions, 2, 1));
        Assert.Equal(-1, CompanionHost.SiblingIndex(definitions, 0, 2));
        Assert.Equal(-1, CompanionHost.SiblingIndex(definitions, 4, -1));
    }
}

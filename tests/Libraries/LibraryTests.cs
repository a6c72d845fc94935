/*
 * Covers the connector library. Library JSON writes images held in the store as references, while
 * an inline image stays as Base64 in the file. Part-number search ignores dash style and case. A
 * merge plan folds duplicates into a chosen keeper. The image test registers its
 * ConnectorImageStore for the current context before the round trip, and the merge test checks
 * conflicts, gap filling, per-field overrides and the refusal of unrelated part numbers.
 */
using IxdeLor.Models;
using IxdeLor.Services;
using Newtonsoft.Json;
using Xunit;

namespace IxdeLor.Tests.Libraries;

public class LibraryTests
{
    private static string TempFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ixdelor-lib-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void LibraryFileKeepsStoredImagesAsReferencesAndReloadsThem()
    {
        var store = new ConnectorImageStore(TempFolder());
        ConnectorImageStore.UseForCurrentContext(store);
        // 4000 bytes cycling through 0 to 255 make a Base64 string long enough that it cannot turn
        // up in the JSON by chance, so DoesNotContain really shows the image was not inlined.
        var side = Enumerable.Range(0, 4000).Select(i => (byte)i).ToArray();
        var front = new byte[] { 9, 8, 7, 6 };
        var connector = new Connector { PartNumber = "DT04-4P", Manufacturer = "Deutsch", FrontImageData = front };
        // What a library save does first: the image goes to the store and the connector keeps its reference.
        connector.SetImageRef(ConnectorViewType.Main, store.Put(side));

        var json = JsonConvert.SerializeObject(connector, LibraryJsonContract.Settings);
        Assert.Contains("\"ImageDataRef\"", json);
        // The Main image exists only in the store, so its Base64 must be absent. The front image
        // was never put in the store, so it stays inline.
        Assert.DoesNotContain(Convert.ToBase64String(side), json);
        Assert.Contains(Convert.ToBase64String(front), json);

        var reloaded = JsonConvert.DeserializeObject<Connector>(json, LibraryJsonContract.Settings)!;
        // After reading back, the reference is unchanged and ImageData yields the original bytes
        // for it. The side view was never set, so it stays null.
        Assert.Equal(connector.GetImageRef(ConnectorViewType.Main), reloaded.GetImageRef(ConnectorViewType.Main));
        Assert.Equal(side, reloaded.ImageData);
        Assert.True(reloaded.HasInlineImage(ConnectorViewType.Front));
        Assert.Equal(front, reloaded.FrontImageData);
        Assert.Null(reloaded.SideImageData);
    }

    [Fact]
    public void SearchMatchesPartNumbersWhateverTheDash()
    {
        // The stored number uses an en dash and the query is lower case, yet they still match; a
        // different prefix does not.
        Assert.True(ConnectorLibraryDuplicates.PartNumberContains("DT04\u20134P", "dt04-4"));
        Assert.False(ConnectorLibraryDuplicates.PartNumberContains("DT04-4P", "DT06"));
    }

    [Fact]
    public void MergePlanKeepsTheKeeperAndFillsItsGaps()
    {
        var keeper = new Connector { PartNumber = "DT04-4P", Manufacturer = "Deutsch", Positions = "4", Tags = new() { "sealed" } };
        // The other record differs from the keeper only by case and dash in its part number, so
        // the two count as duplicates. It also has a different manufacturer, fills the Description
        // the keeper lacks, and is three days older.
        var other = new Connector
        {
            PartNumber = "dt04\u20134p", Manufacturer = "TE", Description = "4-way receptacle", Positions = "4",
            Tags = new() { "Sealed", "engine" }, CreatedAt = keeper.CreatedAt.AddDays(-3)
        };

        // With no choices given, the keeper's Id and its non-empty fields win and its empty
        // Description is filled from the other. Tags are joined case-insensitively, keeping the
        // keeper's spelling first, the earliest CreatedAt is taken, and only the other Id is
        // marked for removal.
        var plan = new ConnectorMergePlan(new[] { keeper, other }, keeper.Id);
        Assert.Equal(keeper.Id, plan.Merged.Id);
        Assert.Equal("Deutsch", plan.Merged.Manufacturer);
        Assert.Equal("4-way receptacle", plan.Merged.Description);
        Assert.Equal(new[] { "sealed", "engine" }, plan.Merged.Tags);
        Assert.Equal(other.CreatedAt, plan.Merged.CreatedAt);
        Assert.Equal(new HashSet<Guid> { other.Id }, plan.RemovedIds);
        // A field both records fill with different values is a conflict. A field only one record
        // fills is listed but is not a conflict. Equal values, such as Positions "4" on both, are
        // left out of Fields.
        var manufacturer = Assert.Single(plan.Fields, f => f.Key == nameof(Connector.Manufacturer));
        Assert.True(manufacturer.IsConflict);
        Assert.False(Assert.Single(plan.Fields, f => f.Key == nameof(Connector.Description)).IsConflict);
        Assert.DoesNotContain(plan.Fields, f => f.Key == nameof(Connector.Positions));

        // A per-field map from field name to source Id overrides the keeper's value for that field
        // only.
        var chosen = new ConnectorMergePlan(new[] { keeper, other }, keeper.Id,
            new Dictionary<string, Guid> { [nameof(Connector.Manufacturer)] = other.Id });
        Assert.Equal("TE", chosen.Merged.Manufacturer);

        var stranger = new Connector { PartNumber = "DT06-4S" };
        // A connector with a different part number is not a duplicate, so building the plan
        // throws.
        Assert.Throws<ConnectorMergeException>(() => new ConnectorMergePlan(new[] { keeper, stranger }, keeper.Id));
    }
}

using Google.Cloud.Firestore;
using IxdeLor.Models;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Licensing;

public class FirestoreReplacementTests
{
    [Fact]
    public async Task AConnectorComesBackAsCloudConnectorWroteIt()
    {
        Environment.SetEnvironmentVariable("IXDELOR_FIRESTORE_DIR", LocalStandIns.TempFolder());
        var connector = new Connector
        {
            PartNumber = "DT04-2P", Manufacturer = "Deutsch", Pitch = 4.2, Rows = 2, IsSealed = true,
            OriginFront = new Point2D(3, 4), VoltageRating = 12, Tags = new List<string> { "sealed" },
            DefaultImageScale = 1.5, ImageData = new byte[] { 1, 2, 3 },
            PinConfiguration = new List<ConnectorPin>
            {
                new() { Number = "1", Name = "PWR", Type = ConnectorPinType.NotConnected, LayoutRow = 2,
                        ImagePositions = new Dictionary<string, Point2D> { ["Front"] = new Point2D(1.5, 2) } }
            }
        };
        var docId = connector.Id.ToString().ToUpperInvariant();
        var db = await new FirestoreDbBuilder { ProjectId = "library" }.BuildAsync();
        await db.Collection("users").Document("u1").Collection("connectors").Document(docId).SetAsync(CloudConnector.From(connector));

        // A second client on the same store, as FirestoreSyncService scans and pulls.
        var other = (await new FirestoreDbBuilder { ProjectId = "library" }.BuildAsync())
            .Collection("users").Document("u1").Collection("connectors");
        var scan = await other.Select("updatedAt").GetSnapshotAsync();
        Assert.Equal(docId, Assert.Single(scan.Documents).Id);
        Assert.True(scan.Documents[0].TryGetValue("updatedAt", out Timestamp _));
        Assert.False(scan.Documents[0].TryGetValue("partNumber", out string _));

        var document = await other.Document(docId).GetSnapshotAsync();
        // CloudPointConverter writes a point as [x, y].
        Assert.True(document.TryGetValue("pinConfiguration", out List<object> pins));
        var positions = (Dictionary<string, object>)((Dictionary<string, object>)pins[0])["imagePositions"];
        Assert.Equal(new List<object> { 1.5, 2.0 }, positions["Front"]);

        var back = document.ConvertTo<CloudConnector>().ToConnector();
        Assert.Equal(connector.Id, back.Id);
        Assert.Equal("DT04-2P", back.PartNumber);
        Assert.Equal(4.2, back.Pitch);
        Assert.True(back.IsSealed);
        Assert.Equal(1.5, back.DefaultImageScale);
        Assert.Equal(new byte[] { 1, 2, 3 }, back.ImageData);
        Assert.Equal(12, back.VoltageRating);
        Assert.Equal(new[] { "sealed" }, back.Tags);
        Assert.Equal(new Point2D(3, 4), back.OriginFront);
        var pin = Assert.Single(back.PinConfiguration!);
        Assert.Equal(ConnectorPinType.NotConnected, pin.Type);
        Assert.Equal(2, pin.LayoutRow);
        Assert.Equal(1.5, pin.ImagePositions!["Front"].X);
        Assert.Equal(2, pin.ImagePositions["Front"].Y);
    }
}

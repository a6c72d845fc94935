using IxdeLor.Models;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Formboard;

public class FormboardLayoutTests
{
    private static FormboardWire Wire(Point2D start, Point2D end, params Point2D[] waypoints) => new()
    {
        StartLooseEnd = new FormboardLooseEnd { Position = start },
        EndLooseEnd = new FormboardLooseEnd { Position = end },
        Waypoints = waypoints.ToList()
    };

    [Fact]
    public void MergingABranchOntoAWireSharesThePointAndKeepsCoveringsOnTheirStretch()
    {
        var target = Wire(new(0, 0), new(200, 0), new Point2D(150, 0));
        var through = Wire(new(100, 100), new(100, 300), new Point2D(100, 50));
        var branch = new BranchNode { Position = new(100, 50) };
        branch.ConnectedBranches.Add(through.Id);
        var coverings = new Dictionary<string, List<WireCovering>>
        {
            [$"{target.Id}:0"] = new() { new WireCovering() },
            [$"{target.Id}:1"] = new() { new WireCovering() },
        };

        bool merged = BranchMergeService.MergeOntoWire(new[] { target, through }, new[] { branch }, coverings,
            branch, target, 0, new Point2D(100, 0));

        Assert.True(merged);
        Assert.Equal(new Point2D(100, 0), branch.Position);
        Assert.Equal(new Point2D(100, 0), through.Waypoints[0]);
        Assert.Equal(new[] { new Point2D(100, 0), new Point2D(150, 0) }, target.Waypoints);
        // Segment 0 was split, so the covering of old segment 1 now sits on segment 2.
        Assert.True(coverings.ContainsKey($"{target.Id}:0"));
        Assert.True(coverings.ContainsKey($"{target.Id}:2"));
        Assert.False(coverings.ContainsKey($"{target.Id}:1"));
        // Merging again onto the same wire is refused and changes nothing.
        Assert.False(BranchMergeService.MergeOntoWire(new[] { target, through }, new[] { branch }, coverings,
            branch, target, 0, new Point2D(100, 0)));
        Assert.Equal(2, target.Waypoints.Count);
    }

    [Fact]
    public void RoutingWithoutSelectedBranchesIsOneStraightSegmentBetweenTheWireEnds()
    {
        var wire = Wire(new(0, 0), new(90, 40), new Point2D(10, 30), new Point2D(60, 5));
        var route = FormboardBranchRouter.Build(wire, new[] { wire }, Array.Empty<BranchNode>(), Array.Empty<BranchNode>());
        Assert.Equal(new[] { new Point2D(0, 0), new Point2D(90, 40) }, route.Points);
        Assert.Equal(new[] { false }, route.CurvedSegments);
    }

    [Fact]
    public void CoveringSizeRecommendationKeepsTheBundleWithinTheFillLimit()
    {
        var size = CoveringFitService.RecommendSize(0.2);
        Assert.NotNull(size);
        Assert.True(CoveringFitService.NominalInches(size) * CoveringFitService.MaxFill >= 0.2);
        Assert.Null(CoveringFitService.NominalInches("0"));
    }
}

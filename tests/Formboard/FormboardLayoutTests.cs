/*
 * Checks two formboard editing services. BranchMergeService.MergeOntoWire splits a target segment
 * at the merge point and moves the branch, and the through wire's waypoint, onto that point. It
 * then reindexes the per-segment coverings, curve flags and length locks, and refuses a second
 * merge onto the same wire. FormboardBranchRouter.Build routes a wire through a selected branch by
 * reusing a placed wire that shares one of its nodes, then bridges straight to the remaining end;
 * it is tested from both a node start and a loose start.
 */
using IxdeLor.Models;
using IxdeLor.Services;
using Xunit;

namespace IxdeLor.Tests.Formboard;

public class FormboardLayoutTests
{
    /// <summary>
    /// Loose ends at both ends keep these wires free of connector nodes.
    /// </summary>
    private static FormboardWire Wire(Point2D start, Point2D end, params Point2D[] waypoints) => new()
    {
        StartLooseEnd = new FormboardLooseEnd { Position = start },
        EndLooseEnd = new FormboardLooseEnd { Position = end },
        Waypoints = waypoints.ToList()
    };

    [Fact]
    public void MergingABranchOntoAWireSharesThePointAndKeepsCoveringsOnTheirStretch()
    {
        // The target has segment 0 from (0,0) to (150,0) and segment 1 from (150,0) to (200,0).
        var target = Wire(new(0, 0), new(200, 0), new Point2D(150, 0));
        target.SegmentSplines[1] = true;
        // Segment 0 is locked at 120 while it is 150 long. Split at x = 100, its halves measure
        // 100 and 50.
        target.SegmentLengthConstraints[0] = 120;
        var through = Wire(new(100, 100), new(100, 300), new Point2D(100, 50));
        var branch = new BranchNode { Position = new(100, 50) };
        branch.ConnectedBranches.Add(through.Id);
        var coverings = new Dictionary<string, List<WireCovering>>
        {
            [$"{target.Id}:0"] = new() { new WireCovering() },
            [$"{target.Id}:1"] = new() { new WireCovering() },
        };

        // After the coverings come the branch to move, the target wire, the segment index to split
        // and the point on that segment.
        bool merged = BranchMergeService.MergeOntoWire(new[] { target, through }, new[] { branch }, coverings,
            branch, target, 0, new Point2D(100, 0));

        Assert.True(merged);
        Assert.Equal(new Point2D(100, 0), branch.Position);
        Assert.Equal(new Point2D(100, 0), through.Waypoints[0]);
        Assert.Equal(new[] { new Point2D(100, 0), new Point2D(150, 0) }, target.Waypoints);
        // Segment 0 was split, so the covering of old segment 1 now sits on segment 2.
        Assert.True(coverings.ContainsKey($"{target.Id}:0"));
        // Covering keys on segments after the split shift up by one: the old :1 becomes :2, while
        // :0 stays on the first half.
        Assert.True(coverings.ContainsKey($"{target.Id}:2"));
        Assert.False(coverings.ContainsKey($"{target.Id}:1"));
        // The curve flag follows its segment; the split segment's locked length fits neither half.
        Assert.Equal(new[] { 2 }, target.SegmentSplines.Keys);
        Assert.Empty(target.SegmentLengthConstraints);
        // Merging again onto the same wire is refused and changes nothing.
        Assert.False(BranchMergeService.MergeOntoWire(new[] { target, through }, new[] { branch }, coverings,
            branch, target, 0, new Point2D(100, 0)));
        Assert.Equal(2, target.Waypoints.Count);
    }

    [Fact]
    public void RoutingThroughASelectedBranchFollowsThePlacedWireThenBridgesStraightToTheEnd()
    {
        // The donor runs from the shared node through (100,50) to (100,200), with its first leg
        // curved.
        var shared = new FormboardNode { Position = new(0, 0) };
        var donor = new FormboardWire
        {
            StartNode = shared, EndNode = new FormboardNode { Position = new(100, 200) },
            Waypoints = { new Point2D(100, 50) }
        };
        donor.SegmentSplines[0] = true;
        var wire = new FormboardWire { StartNode = shared, EndNode = new FormboardNode { Position = new(200, 0) } };
        var branch = new BranchNode { Position = new(100, 50) };

        // The last two arrays are the branches and the selected branches; here the same branch
        // fills both.
        var route = FormboardBranchRouter.Build(wire, new[] { donor, wire }, new[] { branch }, new[] { branch });

        // The route takes the donor's leg from (0,0) to the branch at (100,50), then a straight
        // bridge to the wire's end at (200,0).
        Assert.Equal(new[] { new Point2D(0, 0), new Point2D(100, 50), new Point2D(200, 0) }, route.Points);
        // The leg taken from the donor keeps its curve; the bridge to the wire's end is straight.
        Assert.Equal(new[] { true, false }, route.CurvedSegments);
    }

    [Fact]
    public void RoutingFromALooseStartRunsFromTheOtherEndAndComesOutStartToEnd()
    {
        var shared = new FormboardNode { Position = new(200, 0) };
        var donor = new FormboardWire
        {
            StartNode = shared, EndNode = new FormboardNode { Position = new(100, 200) },
            Waypoints = { new Point2D(100, 50) }
        };
        donor.SegmentSplines[0] = true;
        // Here the wire's start is loose and its end is the shared node, so the donor leg is found
        // from the end and the route is turned round.
        var wire = new FormboardWire { StartLooseEnd = new FormboardLooseEnd { Position = new(0, 0) }, EndNode = shared };
        var branch = new BranchNode { Position = new(100, 50) };

        var route = FormboardBranchRouter.Build(wire, new[] { donor, wire }, new[] { branch }, new[] { branch });

        Assert.Equal(new[] { new Point2D(0, 0), new Point2D(100, 50), new Point2D(200, 0) }, route.Points);
        // Once reversed, the curved donor leg becomes the second segment.
        Assert.Equal(new[] { false, true }, route.CurvedSegments);
    }
}

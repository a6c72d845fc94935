using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Models
{
    /// <summary>What a splice connection's SourceId points at.</summary>
    public enum EndpointType
    {
        Connector,
        Wire
    }
}

namespace IxdeLor.ViewModels
{
    /// <summary>Shared edit operations of the formboard view model.</summary>
    public static class FormboardOps
    {
        /// <summary>
        /// Gives a wire a new line: its interior waypoints (the port entry and exit points come
        /// from the wire's ends) and the curve flag of each segment, keyed by segment index. With
        /// branchMembership, the wire then belongs to exactly those branches. One undo entry is
        /// recorded unless recordUndo is false.
        /// </summary>
        public static void ApplyRoutedLine(FormboardViewModel vm, string description, FormboardWire wire,
            List<Point2D> points, Dictionary<int, bool> curvedSegments, bool recordUndo = true,
            HashSet<Guid>? branchMembership = null)
        {
            var oldPoints = wire.Waypoints.ToList();
            var oldFlags = new Dictionary<int, bool>(wire.SegmentSplines);
            bool oldSpline = wire.IsSpline;
            var oldMembership = vm.BranchNodes.Where(b => b.ConnectedBranches.Contains(wire.Id)).Select(b => b.Id).ToHashSet();
            void Set(List<Point2D> line, Dictionary<int, bool> flags, HashSet<Guid>? membership)
            {
                wire.Waypoints = new List<Point2D>(line);
                wire.SegmentSplines = new Dictionary<int, bool>(flags);
                wire.IsSpline = wire.SegmentSplines.Values.Contains(true);
                if (membership != null) vm.SyncWireToBranches(wire, membership);
            }
            Set(points, curvedSegments, branchMembership);
            vm.HasUnsavedChanges = true;
            if (!recordUndo) return;
            var newPoints = points.ToList();
            var newFlags = new Dictionary<int, bool>(curvedSegments);
            vm.UndoManager.RegisterAction(new UndoAction
            {
                Type = UndoActionType.WorkbenchEdit,
                Description = description,
                UndoCallback = () => { Set(oldPoints, oldFlags, branchMembership != null ? oldMembership : null); wire.IsSpline = oldSpline; },
                RedoCallback = () => Set(newPoints, newFlags, branchMembership)
            });
        }
    }

    public partial class FormboardViewModel
    {
        /// <summary>Tells the owner that drawn state changed outside a normal edit (an undo of a placement).</summary>
        public void RefreshVisuals() => OnModified?.Invoke();

        /// <summary>The selected image, when the current selection is one.</summary>
        public FormboardImage? SelectedImage => SelectedObject as FormboardImage;

        /// <summary>
        /// Makes the wire a member of exactly the given branches: it is added to their
        /// ConnectedBranches and removed from every other branch's.
        /// </summary>
        internal void SyncWireToBranches(FormboardWire wire, HashSet<Guid> membership)
        {
            foreach (var branch in BranchNodes)
            {
                bool member = membership.Contains(branch.Id);
                if (member && !branch.ConnectedBranches.Contains(wire.Id)) branch.ConnectedBranches.Add(wire.Id);
                else if (!member) branch.ConnectedBranches.Remove(wire.Id);
            }
        }
    }
}

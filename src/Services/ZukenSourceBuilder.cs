/*
 * Converts a parsed Zuken source project into canvas sheets plus an import report. Each source
 * sheet that has content becomes either a formboard or a schematic sheet. Build walks the sheets
 * in order: it places components keyed by placement id, then adds tables, labels and reference
 * curves, then wires every connection that touches the sheet. A connection gets a drawn route only
 * when its source segments chain to exactly one pair of pin placements. The report comes from
 * source.Report and is also given to the connector matcher, so issues, wires and connector entries
 * from every stage collect in that one object. Connections that appear on no sheet are still
 * recorded at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using IxdeLor.Models;

namespace IxdeLor.Services;

internal static class ZukenSourceBuilder
{
	public static ZukenImportResult Build(
		ZukenSourceProject source,
		IReadOnlyList<Connector>? connectorLibrary = null)
	{
		ZukenGeometry.MillimetresPerUnit(source.Units);
		var report = source.Report;
		report.SourceFile = source.Path;
		report.SourceUnits = source.Units;
		report.SourceSheetCount = source.Sheets.Count;
		// Counts distinct connection ids, using a connection's own Id when its ConnectionIds list
		// is empty. For example, one connection with ConnectionIds [5, 6] and another with none
		// and Id 6 give the set {5, 6}, a count of 2.
		report.SourceConnectionCount = source.Connections.SelectMany(
			c => c.ConnectionIds.Count > 0 ? c.ConnectionIds : new List<int> { c.Id }).Distinct().Count();
		var result = new ZukenImportResult { Report = report };
		var matcher = new ZukenConnectorMatcher(connectorLibrary ?? Array.Empty<Connector>(), report);
		// Maps a pin id to its device only when exactly one device owns that pin id. Pin ids
		// shared by two or more devices are left out, so connections using them never get
		// endpoints below.
		var uniqueDevice = source.Devices.Values
			.SelectMany(d => d.Pins.Keys.Select(p => (Pin: p, Device: d)))
			.GroupBy(p => p.Pin)
			.Where(g => g.Count() == 1)
			.ToDictionary(g => g.Key, g => g.Single().Device);
		// Holds the (Id, CoreId) pairs of connections emitted on at least one sheet; the loop
		// after the sheets uses it to find connections that appeared nowhere.
		var represented = new HashSet<(int Id, int? CoreId)>();
		void add(string code, string message, int? sheet, int? id) =>
			report.Issues.Add(new ZukenImportIssue
			{
				Code = code,
				Message = message,
				SheetId = sheet,
				ObjectId = id
			});
		foreach (var s in source.Sheets)
		{
			// Sheets with no placements and no segments from either source list are skipped before
			// the bounds check, so an empty sheet with bad bounds does not abort the import.
			if (s.Placements.Count == 0 &&
			    !source.Segments.Any(seg => seg.SheetId == s.Id) &&
			    !source.Connections.Any(c => c.Segments.Any(seg => seg.SheetId == s.Id)))
			{
				continue;
			}
			// A NaN or infinite value in any bound makes the sum non-finite. The exception ends
			// the whole Build, not just this sheet.
			if (!double.IsFinite(s.Left + s.Right + s.Bottom + s.Top) ||
			    s.Right <= s.Left || s.Top <= s.Bottom)
				throw new InvalidDataException($"Sheet {s.Id} has invalid source bounds.");
			// A sheet counts as a formboard when it is flagged as one or has any placement whose
			// type name contains VIEW; otherwise it is a schematic, and only the matching data
			// object is created.
			var formboard = s.IsFormboard ||
			                s.Placements.Any(p => p.TypeName.Contains(
				                "VIEW", StringComparison.OrdinalIgnoreCase));
			Point2D map(Point2D p) => ZukenGeometry.ToCanvas(p, s.Left, s.Top);
			const double printUnitsPerMillimetre = ZukenGeometry.PointsPerMm;
			// Bounds are treated as millimetres and scaled to print points for the canvas size,
			// while CustomWidth and CustomHeight keep the millimetre values. A 420 by 297 sheet
			// therefore gets Landscape, because its width is at least its height.
			var pageWidth = (s.Right - s.Left) * printUnitsPerMillimetre;
			var pageHeight = (s.Top - s.Bottom) * printUnitsPerMillimetre;
			var sheet = new FormboardSheet
			{
				Name = $"{Path.GetFileNameWithoutExtension(source.Path)} - {s.Name} [{s.Id}]",
				SheetType = formboard ? SheetType.FormBoard : SheetType.Schematic,
				Size = new Size2D(pageWidth, pageHeight),
				FormboardData = formboard ? new FormboardData
				{
					ZukenImport = report,
					ZukenDrawing = s.Drawing,
					PrintSize = FormboardPrintSize.Custom,
					LengthUnit = LengthUnit.Millimeters,
					Units = "mm",
					Scale = 1,
					CustomWidth = s.Right - s.Left,
					CustomHeight = s.Top - s.Bottom,
					Orientation = pageWidth >= pageHeight
						? SheetOrientation.Landscape : SheetOrientation.Portrait,
					ShowDimensions = true,
					ShowWireCountLabels = false,
					DefaultShowConnectionTables = false,
					ShowTitleBlock = false
				} : null,
				SchematicData = formboard ? null : new SchematicData { ZukenImport = report, ZukenDrawing = s.Drawing }
			};
			// These lookups are keyed by source placement id, or by (placement id, pin id) for
			// pins. The wire pass below uses them to attach wire ends to the objects created here.
			var nodes = new Dictionary<int, FormboardNode>();
			var splices = new Dictionary<int, FormboardSplice>();
			var looseEnds = new Dictionary<int, FormboardLooseEnd>();
			var symbolsById = new Dictionary<int, SymbolInstance>();
			var pinsById = new Dictionary<(int Symbol, int Pin), PinInstance>();
			// Placements left out here (symbol type 8 and anything whose type name contains TABLE)
			// are never drawn as components; on formboard sheets they are handled as connection
			// tables.
			var renderedPlacements = s.Placements
				.Where(p => p.SymbolType != 8 &&
				            !p.TypeName.Contains("TABLE", StringComparison.OrdinalIgnoreCase))
				.ToList();
			foreach (var p in renderedPlacements)
			{
				// Placements whose device is missing from source.Devices are dropped without an
				// issue.
				if (!source.Devices.TryGetValue(p.DeviceId, out var device)) continue;
				var native = new ZukenPlacementSource
				{
					Project = source.Path,
					SheetId = s.Id,
					DeviceId = device.Id,
					SymbolId = p.Id
				};
				var position = map(p.Position);
				if (formboard)
				{
					// The OPEN END check comes before the splice check, so a splice device with
					// that part becomes a loose end.
					if (device.Part.Equals("OPEN END", StringComparison.OrdinalIgnoreCase))
					{
						var end = new FormboardLooseEnd
						{
							ZukenSource = native,
							Designator = device.Name,
							Position = position,
							Function = device.Function,
							ShowConnectionTable = false
						};
						sheet.FormboardData!.LooseEnds.Add(end);
						looseEnds[p.Id] = end;
					}
					else if (device.Splice)
					{
						var splice = new FormboardSplice
						{
							ZukenSource = native,
							Designator = device.Name,
							Position = position,
							PartNumber = device.Part,
							SpliceFunction = device.Function,
							ShowConnectionTable = false
						};
						sheet.FormboardData!.Splices.Add(splice);
						splices[p.Id] = splice;
					}
					else
					{
						var connector = matcher.Resolve(device);
						// First throws when report.Connectors has no entry for this device, so
						// this relies on the matcher, which shares the report, having recorded one
						// during Resolve.
						native.LibraryConnectorId = report.Connectors
							.First(c => c.DeviceId == device.Id).LibraryId;
						var node = new FormboardNode
						{
							ZukenSource = native,
							Connector = connector,
							Designator = device.Name,
							Function = device.Function,
							Position = position,
							Rotation = -p.Rotation,
							AutoRotate = false,
							SelectedViewType = connector.GetDefaultViewType(),
							ImageScale = connector.DefaultImageScale,
							ShowConnectionTable = false
						};
						sheet.FormboardData!.Nodes.Add(node);
						nodes[p.Id] = node;
					}
				}
				else
				{
					// Create a schematic symbol and its native pins.
					var symbol = new SymbolInstance
					{
						ZukenSource = native,
						Designator = device.Name,
						Value = device.Part,
						Type = device.Splice ? SymbolType.Splice : SymbolType.Generic,
						Position = position,
						Rotation = -p.Rotation,
						IsFlipped = p.Mirrored
					};
					// Splice symbols get no library connector, connector id or manufacturer.
					if (!device.Splice)
					{
						var connector = matcher.Resolve(device);
						native.LibraryConnectorId = report.Connectors
							.First(c => c.DeviceId == device.Id).LibraryId;
						symbol.ConnectorId = native.LibraryConnectorId;
						symbol.Manufacturer = connector.Manufacturer;
					}
					foreach (var pin in p.PinLocations.Where(
					             k => device.Pins.ContainsKey(k.Key)))
					{
						// Each pin position is stored relative to the symbol and turned back by
						// the symbol's rotation, so it follows the symbol when the symbol is
						// rotated. Only pins the device lists are kept, and each pin uses the
						// device's pin label as both name and number.
						var local = LocalOffset(map(pin.Value), position, symbol.Rotation);
						var native_pin = new PinInstance
						{
							Name = device.Pins[pin.Key],
							Number = device.Pins[pin.Key],
							Position = local
						};
						symbol.Pins.Add(native_pin);
						pinsById[(p.Id, pin.Key)] = native_pin;
					}
					symbol.CustomProperties["sourcePinPositions"] = "true";
					sheet.SchematicData!.Symbols.Add(symbol);
					symbolsById[p.Id] = symbol;
				}
			}
			if (formboard)
			{
				// Every placement filtered out earlier is treated as a table here. A table must
				// belong to exactly one node, splice or loose end of the same device on this
				// sheet; with no owner or several owners it only raises an issue.
				foreach (var table in s.Placements.Except(renderedPlacements))
				{
					var owners = nodes.Values.Where(n => n.ZukenSource.DeviceId == table.DeviceId).ToList();
					var spliceOwners = splices.Values.Where(n => n.ZukenSource.DeviceId == table.DeviceId).ToList();
					var endOwners = looseEnds.Values.Where(n => n.ZukenSource.DeviceId == table.DeviceId).ToList();
					if (owners.Count + spliceOwners.Count + endOwners.Count != 1)
					{
						add("TableOwner", $"Table {table.Id} has no unique native component owner.", s.Id, table.Id);
						continue;
					}
					var node = owners.SingleOrDefault();
					var splice = spliceOwners.SingleOrDefault();
					var end = endOwners.SingleOrDefault();
					var nativeTable = ConnectionTablePresentation.Create(sheet.FormboardData!, node, splice, end);
					// When a table with the same Id already exists, the new table gets a fresh
					// Guid and is not passed to Place. In both cases its position is then set to
					// the mapped source position.
					if (sheet.FormboardData!.ConnectionTables.Any(t => t.Id == nativeTable.Id)) nativeTable.Id = Guid.NewGuid();
					else ConnectionTablePresentation.Place(sheet.FormboardData, nativeTable, map(table.Position));
					nativeTable.Position = map(table.Position);
					sheet.FormboardData!.ConnectionTables.Add(nativeTable);
				}
				foreach (var label in s.Labels)
					sheet.FormboardData!.BranchLabels.Add(new BranchLabel
					{
						Name = label.Text,
						Position = map(label.Position),
						Rotation = -label.Rotation,
						LabelStyle = "Sleeve",
						ShowLeaderLine = false
					});
			}
			var shapes = formboard ? sheet.FormboardData!.Shapes : sheet.SchematicData!.Shapes;
			// Each reference curve becomes straight line shapes between consecutive points, so n
			// points give n - 1 lines and a curve with fewer than two points adds nothing.
			foreach (var curve in s.ReferenceCurves)
				for (var i = 1; i < curve.Count; i++)
					shapes.Add(
						new ShapeAnnotation
						{
							Kind = "Line",
							Start = map(curve[i - 1]),
							End = map(curve[i]),
							StrokeWidth = .5,
							StrokeColor = "#228844"
						});
			foreach (var c in source.Connections)
			{
				var segments = c.Segments.Where(seg => seg.SheetId == s.Id).ToList();
				// Visible placements are rendered placements whose device owns any pin of this
				// connection. A connection with neither segments nor visible placements on this
				// sheet is skipped and is not marked as represented.
				var visiblePlacements = renderedPlacements.Where(p =>
					source.Devices.TryGetValue(p.DeviceId, out var d) &&
					c.PinIds.Any(d.Pins.ContainsKey)).ToList();
				if (segments.Count == 0 && visiblePlacements.Count == 0) continue;
				represented.Add((c.Id, c.CoreId));
				var metadata = new ZukenWireSource
				{
					Project = source.Path,
					SheetId = s.Id,
					ConnectionId = c.Id,
					CoreId = c.CoreId,
					Units = source.Units,
					ConductorLengthPoints = Positive(c.ConductorLengthMm),
					ManufacturingLengthPoints = Positive(c.ManufacturingLengthMm),
					SourcePinIds = new List<int>(c.PinIds),
					ConnectionIds = c.ConnectionIds.Count > 0 ? new List<int>(c.ConnectionIds) : new List<int> { c.Id },
					SegmentIds = segments.Select(seg => seg.Id).ToList()
				};
				result.Report.Wires.Add(metadata);
				ZukenSourcePlacement? fromPlacement = null;
				ZukenSourcePlacement? toPlacement = null;
				var drawing = new List<Point2D>();
				// Endpoints are set only for two-pin connections whose pins each belong to a
				// single device; every other connection keeps RouteResolved unset and is reported
				// as unresolved.
				if (c.PinIds.Count == 2 &&
				    uniqueDevice.TryGetValue(c.PinIds[0], out var a) &&
				    uniqueDevice.TryGetValue(c.PinIds[1], out var b))
				{
					metadata.FromDeviceId = a.Id;
					metadata.ToDeviceId = b.Id;
					metadata.FromPinId = c.PinIds[0];
					metadata.ToPinId = c.PinIds[1];
					metadata.FromDesignator = a.Name;
					metadata.ToDesignator = b.Name;
					metadata.FromPin = a.Pins[c.PinIds[0]];
					metadata.ToPin = b.Pins[c.PinIds[1]];
					var fromPlacements = visiblePlacements.Where(p =>
						p.DeviceId == a.Id && p.PinLocations.ContainsKey(c.PinIds[0])).ToList();
					var toPlacements = visiblePlacements.Where(p =>
						p.DeviceId == b.Id && p.PinLocations.ContainsKey(c.PinIds[1])).ToList();
					// When some candidate placements are attached to this connection's segments,
					// the candidates are narrowed to those; otherwise every placement showing the
					// pin stays in play.
					var attached = segments.SelectMany(seg => seg.ConnectedSymbolIds).ToHashSet();
					if (fromPlacements.Any(p => attached.Contains(p.Id)))
						fromPlacements = fromPlacements.Where(p => attached.Contains(p.Id)).ToList();
					if (toPlacements.Any(p => attached.Contains(p.Id)))
						toPlacements = toPlacements.Where(p => attached.Contains(p.Id)).ToList();
					var candidates =
						new List<(ZukenSourcePlacement Start, ZukenSourcePlacement End, List<Point2D> Points)>();
					// A route is attempted only when every segment on the sheet is supported. Each
					// from/to pair is chained through the mapped curves, and a pair counts only
					// when its chain has at least two points.
					if (segments.Count > 0 && segments.All(seg => seg.Supported))
					{
						var curves = segments.Select(seg => seg.Points.Select(map).ToList()).ToList();
						foreach (var from in fromPlacements)
							foreach (var to in toPlacements)
							{
								var chain = ZukenGeometry.Chain(
									curves, map(from.PinLocations[c.PinIds[0]]),
									map(to.PinLocations[c.PinIds[1]]));
								if (chain.Count >= 2) candidates.Add((from, to, chain));
							}
					}
					// Exactly one candidate is required. For example, a device placed twice and
					// attached both times gives two candidates, and the connection stays
					// unresolved.
					if (candidates.Count == 1)
					{
						(fromPlacement, toPlacement, drawing) = candidates[0];
						metadata.RouteResolved = true;
						metadata.RouteStatus = "Source net segments";
						metadata.DrawingLengthPoints = ZukenGeometry.Length(drawing);
						// Measures how far each end of the chained route is from its pin, in
						// canvas points, and divides by the points-per-millimetre factor to store
						// the larger gap in millimetres.
						metadata.MaximumEndpointErrorMm =
							Math.Max(
								drawing[0].DistanceTo(map(fromPlacement.PinLocations[c.PinIds[0]])),
								drawing[^1].DistanceTo(map(toPlacement.PinLocations[c.PinIds[1]]))) /
							printUnitsPerMillimetre;
					}
					else
					{
						// The symbolic link is still native. The empty drawing is a
						// deliberate incompleteness marker, not an invented rat's nest.
						var fromDevicePlacements = visiblePlacements.Where(p => p.DeviceId == a.Id).ToList();
						var toDevicePlacements = visiblePlacements.Where(p => p.DeviceId == b.Id).ToList();
						// Without a unique route, a wire end attaches to a device only when that
						// device has exactly one visible placement on the sheet, whatever its
						// pins.
						fromPlacement = fromDevicePlacements.Count == 1 ? fromDevicePlacements[0] : null;
						toPlacement = toDevicePlacements.Count == 1 ? toDevicePlacements[0] : null;
					}
				}
				if (!metadata.RouteResolved)
				{
					add(
						"UnresolvedRoute",
						$"Connection {c.Id}: no unique, complete source route on sheet '{s.Name}'. Connectivity was retained without drawing an invented route.",
						s.Id, c.Id);
				}
				if (metadata.LengthPoints is null)
				{
					add(
						"UnresolvedLength",
						$"Connection {c.Id}: no positive source conductor or manufacturing length. Drawing distances are not used as wire lengths.",
						s.Id, c.Id);
				}
				var (gauge, stripe) = ZukenProjectImportService.DecodeColour(c.Colour);
				if (formboard)
				{
					// A null placement is looked up as key 0. Each rendered placement sits in only
					// one of the three dictionaries, so each wire end links to at most one node,
					// splice or loose end.
					nodes.TryGetValue(fromPlacement?.Id ?? 0, out var fromNode);
					nodes.TryGetValue(toPlacement?.Id ?? 0, out var toNode);
					splices.TryGetValue(fromPlacement?.Id ?? 0, out var fromSplice);
					splices.TryGetValue(toPlacement?.Id ?? 0, out var toSplice);
					looseEnds.TryGetValue(fromPlacement?.Id ?? 0, out var fromEnd);
					looseEnds.TryGetValue(toPlacement?.Id ?? 0, out var toEnd);
					var wire = new FormboardWire
					{
						ZukenSource = metadata,
						WireId = string.IsNullOrWhiteSpace(c.Name) ? $"E3-{c.CoreId ?? c.Id}" : c.Name,
						WireFunction = c.Signal,
						Color = gauge,
						StripeColor = stripe ?? "",
						Gauge = c.Gauge,
						StartNode = fromNode,
						EndNode = toNode,
						StartSplice = fromSplice,
						EndSplice = toSplice,
						StartLooseEnd = fromEnd,
						EndLooseEnd = toEnd,
						StartPin = fromNode?.Connector.Pins.FirstOrDefault(p => p.Number == metadata.FromPin),
						EndPin = toNode?.Connector.Pins.FirstOrDefault(p => p.Number == metadata.ToPin),
						StartSplicePin = fromSplice is null ? null : metadata.FromPin,
						EndSplicePin = toSplice is null ? null : metadata.ToPin
					};
					if (drawing.Count > 1)
					{
						foreach (var segment in segments)
						{
							// Each source segment is matched to the route by finding the drawing
							// points that equal its first and last points within 1e-7. Segments
							// whose ends are not found, or land on the same index, get no range.
							var first = drawing.FindIndex(p => p.DistanceTo(map(segment.Points[0])) <= 1e-7);
							var last = drawing.FindIndex(p => p.DistanceTo(map(segment.Points[^1])) <= 1e-7);
							if (first >= 0 && last >= 0 && first != last)
								metadata.Segments.Add(
									new ZukenRouteSegment
									{
										SourceId = segment.Id,
										FirstPointIndex = Math.Min(first, last),
										LastPointIndex = Math.Max(first, last)
									});
						}
						metadata.Segments.Sort((a, b) => a.FirstPointIndex.CompareTo(b.FirstPointIndex));
						// Waypoints leave out the first and last points, which sit at the pins, so
						// a 5-point drawing gives 3 waypoints.
						wire.Waypoints.AddRange(drawing.Skip(1).Take(drawing.Count - 2));
						// A resolved route's placements are all rendered with known devices, so
						// each produced a loose end, splice or node above; the rotation is that of
						// the node, or 0 for splices and loose ends.
						metadata.StartOffset =
							LocalOffset(
								drawing[0], fromEnd?.Position ?? fromSplice?.Position ?? fromNode!.Position,
								fromNode?.Rotation ?? 0);
						metadata.EndOffset =
							LocalOffset(
								drawing[^1], toEnd?.Position ?? toSplice?.Position ?? toNode!.Position,
								toNode?.Rotation ?? 0);
					}
					// Splices also record each wire that ends on them, under the source pin label.
					fromSplice?.Connections.Add(new SpliceConnection { WireId = wire.Id, PinLabel = metadata.FromPin });
					toSplice?.Connections.Add(new SpliceConnection { WireId = wire.Id, PinLabel = metadata.ToPin });
					sheet.FormboardData!.Wires.Add(wire);
				}
				else
				{
					symbolsById.TryGetValue(fromPlacement?.Id ?? 0, out var fromSymbol);
					symbolsById.TryGetValue(toPlacement?.Id ?? 0, out var toSymbol);
					// Schematic pins are found by (placement id, source pin id), as stored when
					// the symbols were built.
					pinsById.TryGetValue((fromPlacement?.Id ?? 0, metadata.FromPinId), out var fromPin);
					pinsById.TryGetValue((toPlacement?.Id ?? 0, metadata.ToPinId), out var toPin);
					sheet.SchematicData!.Wires.Add(
						new WireConnection
						{
							ZukenSource = metadata,
							WireId = string.IsNullOrWhiteSpace(c.Name) ? $"E3-{c.CoreId ?? c.Id}" : c.Name,
							Signal = c.Signal,
							Function = c.Signal,
							FromSymbolId = fromSymbol?.Id,
							ToSymbolId = toSymbol?.Id,
							FromPinId = fromPin?.Id,
							ToPinId = toPin?.Id,
							Waypoints = drawing,
							Gauge = c.Gauge,
							Color = Hex(gauge),
							StripeColor = stripe is null ? "" : Hex(stripe)
						});
				}
			}
			// Topology is applied only after every node, splice, loose end and wire of the sheet
			// exists.
			if (formboard)
				ZukenNativeTopology.Apply(sheet.FormboardData!, s, source, map);
			result.Sheets.Add(sheet);
		}
		// Wires not represented by any rendered sheet still belong in the project.
		foreach (var c in source.Connections.Where(c =>
			         !represented.Contains((c.Id, c.CoreId))))
		{
			// These entries have no SheetId and keep all of the connection's segment ids; they
			// count toward UnresolvedWireCount below.
			result.Report.Wires.Add(
				new ZukenWireSource
				{
					Project = source.Path,
					ConnectionId = c.Id,
					CoreId = c.CoreId,
					Units = source.Units,
					ConductorLengthPoints = Positive(c.ConductorLengthMm),
					ManufacturingLengthPoints = Positive(c.ManufacturingLengthMm),
					SourcePinIds = new List<int>(c.PinIds),
					ConnectionIds = c.ConnectionIds.Count > 0 ? new List<int>(c.ConnectionIds) : new List<int> { c.Id },
					SegmentIds = c.Segments.Select(s => s.Id).ToList(),
					RouteStatus = "No source sheet placement"
				});
			add(
				"UnplacedConnection",
				$"Connection {c.Id} has no placement or route on any source sheet.",
				null,
				c.Id);
		}
		result.Success = result.Sheets.Count > 0;
		// Schematic and Formboard are the first sheet of each kind in source order, not a merge of
		// all sheets.
		result.Schematic = result.Sheets.Select(s => s.SchematicData).FirstOrDefault(s => s != null);
		result.Formboard = result.Sheets.Select(s => s.FormboardData).FirstOrDefault(s => s != null);
		result.SymbolCount = result.Sheets.Sum(s => s.SchematicData?.Symbols.Count ?? 0);
		result.WireCount = result.Sheets.Sum(s => s.SchematicData?.Wires.Count ?? 0);
		result.FormboardNodeCount = result.Sheets.Sum(s => s.FormboardData?.Nodes.Count ?? 0);
		result.FormboardWireCount = result.Sheets.Sum(s => s.FormboardData?.Wires.Count ?? 0);
		result.FormboardSpliceCount = result.Sheets.Sum(s => s.FormboardData?.Splices.Count ?? 0);
		// Connector and splice counts come from source devices, not from placements, so a device
		// placed on several sheets counts once.
		result.ConnectorCount = source.Devices.Values.Count(d => !d.Splice);
		result.SpliceCount = source.Devices.Values.Count(d => d.Splice);
		result.UnresolvedWireCount = report.Wires.Count(w => !w.RouteResolved);
		// largest holds the first formboard sheet in order; its size feeds the reported width and
		// height, which are 0 when there is no formboard sheet.
		var largest = result.Sheets.FirstOrDefault(s => s.FormboardData != null);
		// Converts millimetres to print points and returns null for missing, zero, negative, NaN
		// or infinite lengths.
		double? Positive(double? wp) =>
			wp is { } mm && mm > 0 && double.IsFinite(mm) ? mm * ZukenGeometry.PointsPerMm : null;
		result.FormboardSheetWidthPts = largest?.Size.Width ?? 0;
		result.FormboardSheetHeightPts = largest?.Size.Height ?? 0;
		result.Message = !result.Success
			? "No source sheets could be imported."
			: $"Imported {result.Sheets.Count} source sheets separately. {report.Issues.Count} issue(s) require review; {report.Wires.Count(w => !w.LengthPoints.HasValue)} wire lengths are unresolved.";
		return result;
	}

	/// <summary>
	/// Expresses p relative to origin in a frame turned by -rotation degrees. With rotation 90 and
	/// an offset of (0, 10), radians is -π/2, giving (10, 0).
	/// </summary>
	private static Point2D LocalOffset(Point2D p, Point2D origin, double rotation)
	{
		var radians = -rotation * Math.PI / 180.0;
		var dx = p.X - origin.X;
		var dy = p.Y - origin.Y;
		return new Point2D(
			dx * Math.Cos(radians) - dy * Math.Sin(radians),
			dx * Math.Sin(radians) + dy * Math.Cos(radians));
	}

	/// <summary>
	/// Values that already start with # pass through unchanged; other colour names are parsed as
	/// colour codes, and black is used when parsing gives no colour.
	/// </summary>
	private static string Hex(string name) => name.StartsWith('#')
		? name
		: "#" + (WireColorEntry.ParseColorCode(name)?.HexColor ?? "000000");
}

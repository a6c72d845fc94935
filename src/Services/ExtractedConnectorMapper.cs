using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// Bridge between extracted connector data (flat <see cref="ExtractedConnector"/> with nullable
/// fields read from a wiring diagram) and the canonical library <see cref="Connector"/> shape.
/// </summary>
public static class ExtractedConnectorMapper
{
	/// <summary>Map an extracted connector to the canonical library shape with full metadata.</summary>
	public static Connector ToConnector(ExtractedConnector ec)
	{
		// Missing or non-numeric Positions leaves posCount at 0; surrounding whitespace still
		// parses and is trimmed below.
		int.TryParse(ec.Positions, out var posCount);
		// Listed labels win and are numbered by order from 1; otherwise pins 1..posCount are named
		// by number.
		var pins = ec.PinConfiguration?.Count > 0
			? ec.PinConfiguration.Select((label, idx) => new ConnectorPin { Number = (idx + 1).ToString(), Name = label }).ToList()
			: Enumerable.Range(1, posCount).Select(i => new ConnectorPin { Number = i.ToString(), Name = i.ToString() }).ToList();

		string positions = posCount > 0 ? ec.Positions.Trim()
			: pins.Count > 0 ? pins.Count.ToString()
			: string.Empty;

		// Kept only when both bounds are present; a lone bound is dropped.
		TemperatureRange? temp = null;
		if (ec.TempMinC is not null && ec.TempMaxC is not null)
			temp = new TemperatureRange { Min = ec.TempMinC.Value, Max = ec.TempMaxC.Value };

		return new Connector
		{
			PartNumber = ConnectorLibraryDuplicates.CanonicalPartNumber(ec.PartNumber),
			Manufacturer = (ec.Manufacturer ?? string.Empty).Trim(),
			Type = string.IsNullOrEmpty(ec.Type) ? "Connector" : ec.Type!,
			Positions = positions,
			Description = ec.Description,
			Gender = ec.Gender,
			Pitch = ec.PitchMm ?? 2.54,
			Rows = ec.Rows,
			IsSealed = ec.IsSealed ?? false,
			MountingType = ec.MountingType ?? "Panel Mount",
			VoltageRating = ec.VoltageRating,
			CurrentRating = ec.CurrentRating,
			OperatingTemp = temp,
			PinConfiguration = pins
		};
	}
}

namespace Flux;

/// <summary>Message texts of the cell configuration reader (CellCfgReader).</summary>
internal static class S
{
	internal static class BMachine
	{
		internal static class Issues
		{
			/// <summary>{0}: the device section.</summary>
			internal const string DefPosZero = "{0}: PositionR, PositionX and PositionZ are all 0; the device is not placed.";
		}
	}
}

/// <summary>Name prefixes of the conveyor devices in a cell configuration file (Devices.Conveyors.&lt;name&gt;).</summary>
internal static class mildef
{
	internal const string ConveyorBeltName = "ConveyorBelt";
	internal const string ConveyorPalletName = "PalletConveyor";
}

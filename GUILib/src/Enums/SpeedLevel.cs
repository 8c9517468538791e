/*
 * Ordered speed levels, with None as the default zero value.
 */
namespace GUILib.Enums
{
	public enum SpeedLevel
	{
		None,
		Fastest,
		Average,
		Slowest,
	}
}

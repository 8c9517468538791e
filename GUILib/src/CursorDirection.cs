namespace GUILib;

/// <summary>
/// Direction in which the read cursor moved when SpeedGraph.AddValue receives a point.
/// </summary>
public enum CursorDirection
{
	None,
	Forward,
	Backward
}

/// <summary>
/// Direction values for a shot, numbered zero to three.
/// </summary>
public enum ShotDirection {
	LEFT = 0,
	RIGHT = 1,
	UP	= 2,
	DOWN = 3,
};

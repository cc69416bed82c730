using System;

/// <summary>
/// A float kept as the four bytes of its bit pattern (FloatStorage, Utils.unpackBytes/packBytes);
/// reading val gives back what was stored.
/// </summary>
[Serializable]
public class SafeFloat
{
	public byte b0, b1, b2, b3;

	public SafeFloat(float value)
	{
		val = value;
	}

	public float val
	{
		get
		{
			FloatStorage storage = new FloatStorage();
			storage.intValue = (uint)Utils.packBytes(b0, b1, b2, b3);
			return storage.floatValue;
		}
		set
		{
			FloatStorage storage = new FloatStorage();
			storage.floatValue = value;
			Utils.unpackBytes(storage.intValue, out b0, out b1, out b2, out b3);
		}
	}
}

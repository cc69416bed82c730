using System;

/// <summary>
/// An int kept as its four bytes (Utils.unpackBytes/packBytes); reading val gives back what was stored.
/// </summary>
[Serializable]
public class SafeInt
{
	public byte b0, b1, b2, b3;

	public SafeInt(int value)
	{
		val = value;
	}

	public int val
	{
		get { return Utils.packBytes(b0, b1, b2, b3); }
		set { Utils.unpackBytes((uint)value, out b0, out b1, out b2, out b3); }
	}
}

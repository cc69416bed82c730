using System;
using System.Runtime.InteropServices;

/*
 * For making Int-Float converter without BitConverter.ToInt32(BitConverter.GetBytes(n), 0)
 * or
 * BitConverter.ToSingle(BitConverter.GetBytes(n), 0)  
 */

[StructLayout (LayoutKind.Explicit)]
public struct FloatStorage
{
    [FieldOffset(0)]
    public float floatValue;
    
    /// <summary>
    /// Shares offset 0 with floatValue, so both fields read the same four bytes.
    /// </summary>
    [FieldOffset(0)]
    public UInt32 intValue;
}

/*
 * Static helpers for heading from a direction, byte packing and bit flags, fixed-point position
 * encoding, range-to-byte quantization and a Base64 SHA-1 hash, plus a per-thread Random and a
 * Shuffle extension that draws from it.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;

public class Utils {
	/// <summary>
	/// Heading in degrees around the vertical axis: 0 along +z, 90 along +x, within -180 to 180.
	/// Atan2 takes x first, so (1,0,0) gives 90.
	/// </summary>
	public static float computeActorHeading(Vector3 dir){
		dir.Normalize();
		float heading = Mathf.Rad2Deg*Mathf.Atan2(dir.x,dir.z);
		return heading;
	}

    /// <summary>
    /// Little-endian: b1 is the lowest byte. packBytes is the inverse but returns int, so a b4 of
    /// 128 or more gives a negative result.
    /// </summary>
    public static void unpackBytes(uint packed, out byte b1, out byte b2, out byte b3, out byte b4)
    {
        b1 = (byte)packed;
        b2 = (byte)(packed >> 8);
        b3 = (byte)(packed >> 16);
        b4 = (byte)(packed >> 24);
    }
    public static int packBytes(byte b1, byte b2, byte b3, byte b4)
    {
        return b1 + (b2 << 8) + (b3 << 16) + (b4 << 24);
    }

    public static void setBit(ref byte b, int bitIndex, bool val)
    {
        if (val)
        {
            b = (byte)(b | (1 << bitIndex));
        }
        else
        {
            b = (byte)(b & ~(1 << bitIndex));
        }
    }
    public static bool isBitSet(byte b, int bitIndex)
    {
        return (b & (1 << bitIndex)) == (1 << bitIndex);
    }

    /// <summary>
    /// Maps -100..100 onto the short range; e.g. 50 gives 16384, which decodes to about 50.0015.
    /// Values beyond ±100 wrap in the short cast.
    /// </summary>
    public static short encodePlayerPos(float val)
    {
        return (short)Mathf.RoundToInt((val / 100.0f) * 32767);
    }
    public static float decodePlayerPos(short val)
    {
        return ((float)val) / 32767.0f * 100.0f;
    }
    /// <summary>
    /// Maps min..max onto 0..255 by truncation; e.g. 0.5 in 0..1 gives 127, which byte2float turns
    /// back into about 0.498.
    /// </summary>
    public static byte float2byte(float val, float min, float max){
		
		float w = max-min;		
		float v = (val-min)/w;
		
		return (byte)((v)*255);
		
	}
	public static float byte2float(byte val, float min, float max){
		float w = max-min;		
		return ((float)val)/255.0f*w+min;
	}

    /// <summary>
    /// Bytes come from the platform's default encoding, so the hash of a non-ASCII string can
    /// differ between machines.
    /// </summary>
    public static string CreateSha1Hash(string input)
    {
        SHA1 sha = new SHA1CryptoServiceProvider();
        byte[] inputBytes = System.Text.Encoding.Default.GetBytes(input);
        byte[] hash = sha.ComputeHash(inputBytes);
        return Convert.ToBase64String(hash);
    }
}

public static class ThreadSafeRandom
{
    [ThreadStatic]
    private static System.Random Local;

    public static System.Random ThisThreadsRandom
    {
        // Each thread creates its own Random on first use, seeded from tick count and thread id so
        // threads starting at the same tick still differ.
        get { return Local ?? (Local = new System.Random(Environment.TickCount * 31 + Thread.CurrentThread.ManagedThreadId)); }
    }
}

static class MyExtensions
{
    /// <summary>
    /// Fisher–Yates: walks n down from the end and swaps each slot with a random slot at or before
    /// it; lists of zero or one item are left unchanged.
    /// </summary>
    public static void Shuffle<T>(this IList<T> list)  
    {  
        int n = list.Count;  
        while (n > 1) {  
            n--;  
            int k = ThreadSafeRandom.ThisThreadsRandom.Next(n + 1);  
            T value = list[k];  
            list[k] = list[n];  
            list[n] = value;  
        }  
    }
}

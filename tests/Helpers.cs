using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using NativeInterop;

// Writes EM files (.all) for the tests, little- or big-endian, and holds the tests' native helpers.
internal sealed class EmFile
{
	internal const uint Date = 20200102;

	readonly MemoryStream data = new MemoryStream();
	readonly bool bigEndian;

	internal EmFile(bool bigEndian)
	{
		this.bigEndian = bigEndian;
	}

	void Put(byte[] bytes, MemoryStream to)
	{
		if (bigEndian && bytes.Length > 1)
		{
			Array.Reverse(bytes);
		}
		to.Write(bytes, 0, bytes.Length);
	}

	// A datagram of the type with the fields of its body: byte, sbyte, short, ushort, int, uint,
	// float, string (ASCII) or byte[] (as it is).
	internal EmFile Datagram(char type, uint time, ushort counter, params object[] fields)
	{
		var body = new MemoryStream();
		foreach (object field in fields)
		{
			switch (field)
			{
				case byte b: body.WriteByte(b); break;
				case sbyte s: body.WriteByte((byte)s); break;
				case short s: Put(BitConverter.GetBytes(s), body); break;
				case ushort u: Put(BitConverter.GetBytes(u), body); break;
				case int i: Put(BitConverter.GetBytes(i), body); break;
				case uint u: Put(BitConverter.GetBytes(u), body); break;
				case float f: Put(BitConverter.GetBytes(f), body); break;
				case string s: body.Write(Encoding.ASCII.GetBytes(s), 0, s.Length); break;
				case byte[] b: body.Write(b, 0, b.Length); break;
				default: throw new ArgumentException(field.GetType().Name);
			}
		}
		body.WriteByte(3);
		body.Write(new byte[2], 0, 2);
		Put(BitConverter.GetBytes((uint)(16 + body.Length)), data);
		data.WriteByte(2);
		data.WriteByte((byte)type);
		Put(BitConverter.GetBytes((ushort)710), data);
		Put(BitConverter.GetBytes(Date), data);
		Put(BitConverter.GetBytes(time), data);
		Put(BitConverter.GetBytes(counter), data);
		Put(BitConverter.GetBytes((ushort)100), data);
		body.WriteTo(data);
		return this;
	}

	// Installation text, two positions and two attitude samples around a 'D' ping (counter 1) with
	// its seabed image, an 'X' and an 'N' ping (counter 2) with one invalid beam, and a profile.
	internal static EmFile Survey(bool bigEndian)
	{
		return new EmFile(bigEndian)
			.Datagram('I', 500, 0, (ushort)1, (ushort)0, "WLZ=0.5,SMH=101")
			.Datagram('P', 1000, 0, 200000000, 200000000, (ushort)0, (ushort)0, (ushort)0, (ushort)0)
			.Datagram('A', 1000, 0, (ushort)2,
				(ushort)0, (ushort)0, (short)100, (short)-50, (short)10, (ushort)0,
				(ushort)2000, (ushort)0, (short)300, (short)50, (short)30, (ushort)0)
			.Datagram('P', 3000, 0, 200004000, 200004000, (ushort)0, (ushort)0, (ushort)0, (ushort)0)
			.Datagram('D', 2000, 1, (ushort)9000, (ushort)15000, (ushort)0, (byte)3, (byte)3, (byte)10, (byte)20, (ushort)1000,
				(short)1000, (short)-50, (short)5, (short)-4500, (ushort)100, (ushort)50, (byte)5, (byte)0, (sbyte)-20, (byte)1,
				(short)1100, (short)0, (short)0, (short)0, (ushort)0, (ushort)40, (byte)6, (byte)0, (sbyte)-10, (byte)2,
				(short)1200, (short)50, (short)-5, (short)4500, (ushort)200, (ushort)50, (byte)7, (byte)0, (sbyte)-30, (byte)3)
			.Datagram('S', 2000, 1, (ushort)0, (ushort)0, (ushort)0, (ushort)0, (ushort)0, (sbyte)0, (sbyte)0, (ushort)0, (byte)0, (byte)2,
				(byte)0, (sbyte)0, (ushort)2, (ushort)0, (byte)2, (sbyte)0, (ushort)3, (ushort)0,
				(sbyte)-20, (sbyte)-30, (sbyte)-10, (sbyte)-12, (sbyte)-14)
			.Datagram('X', 4000, 2, (ushort)18000, (ushort)15000, 0f, (ushort)2, (ushort)2, 1000f, (byte)0, new byte[3],
				50.5f, -3.25f, 0.5f, (ushort)0, (byte)9, (sbyte)0, (byte)0, (sbyte)0, (short)-155,
				51f, 3.5f, -0.5f, (ushort)0, (byte)8, (sbyte)0, (byte)0x80, (sbyte)0, (short)-100)
			.Datagram('N', 4000, 2, (ushort)15000, (ushort)1, (ushort)2, (ushort)2, 1000f, 0u, new byte[24],
				(short)-3000, (byte)0, (byte)0, (ushort)0, (byte)0, (sbyte)0, 0.07f, (short)0, (sbyte)0, (byte)0,
				(short)3000, (byte)0, (byte)0, (ushort)0, (byte)0, (sbyte)0, 0.072f, (short)0, (sbyte)0, (byte)0)
			.Datagram('U', 5000, 3, 20200101u, 43200000u, (ushort)2, (ushort)100, 0u, 15000u, 100u, 14900u);
	}

	internal string Save()
	{
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".all");
		File.WriteAllBytes(path, data.ToArray());
		return path;
	}

	// Seconds since 1970 at midnight (local time, as mktime takes it) of the test date, plus ms.
	internal static double Time(double ms)
	{
		return (new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Local).ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds + ms / 1000;
	}
}

internal static unsafe class Native
{
	internal static sbyte* Ansi(string text)
	{
		return (sbyte*)Marshal.StringToHGlobalAnsi(text);
	}

	// A zeroed GsfCpp object from the crt heap, opened on the file.
	internal static GsfCppContext* Open(string path, int mode)
	{
		var gsf = (GsfCppContext*)Module1.AllocateZeroed(sizeof(GsfCppContext));
		Module1.OpenGsfFile(gsf, Ansi(path), mode);
		return gsf;
	}

	internal static T At<T>(GsfCppContext* gsf, int offset) where T : unmanaged
	{
		return *(T*)((byte*)gsf + offset);
	}

	internal static double Array(GsfCppContext* gsf, int offset, int beam)
	{
		return ((double*)*(int*)((byte*)gsf + offset))[beam];
	}
}

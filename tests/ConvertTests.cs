/*
 * Converts a synthetic EM survey to a temporary GSF file and reads chosen records back by type and
 * index with ReadGsfRecord(gsf, type, n), checking the context offsets that the converter fills.
 * Other cases cover byte order, the two failure codes and InterpolateSeries.
 */
using System.IO;
using NativeInterop;
using Xunit;

public unsafe class ConvertTests
{
	/// <summary>
	/// Asserting the returned datagram count first means every field check runs on a complete
	/// conversion.
	/// </summary>
	static string Convert(EmFile em, int expected)
	{
		string gsf = Path.GetTempFileName();
		Assert.Equal(expected, Module1.ConvertEmFile(Native.Ansi(em.Save()), Native.Ansi(gsf)));
		return gsf;
	}

	[Fact]
	public void DepthPingHasItsValuesAndInterpolatedPosition()
	{
		GsfCppContext* gsf = Native.Open(Convert(EmFile.Survey(false), 9), 2);
		Module1.ReadGsfRecord(gsf, 2, 1);
		Assert.Equal(3, Native.At<short>(gsf, 136));
		// StoreTime splits the time into whole seconds at 104 and nanoseconds at 112, so the two
		// are joined back here.
		Assert.Equal(EmFile.Time(2000), Native.At<long>(gsf, 104) + Native.At<int>(gsf, 112) / 1E9);
		Assert.Equal(10.0001, Native.At<double>(gsf, 120), 1E-6);
		Assert.Equal(20.0002, Native.At<double>(gsf, 128), 1E-6);
		Assert.Equal(90, Native.At<double>(gsf, 160));
		Assert.Equal(0, Native.At<double>(gsf, 168));
		Assert.Equal(2, Native.At<double>(gsf, 176));
		Assert.Equal(0.2, Native.At<double>(gsf, 184), 1E-9);
		Assert.Equal(120, Native.Array(gsf, 696, 2), 0.001);
		Assert.Equal(-10, Native.Array(gsf, 704, 0), 0.001);
		Assert.Equal(-1, Native.Array(gsf, 708, 2), 0.01);
		Assert.Equal(0.04, Native.Array(gsf, 712, 1), 1E-4);
		Assert.Equal(45, Native.Array(gsf, 716, 2), 0.01);
		Assert.Equal(2, Native.Array(gsf, 764, 2), 0.01);
		Assert.Equal(7, Native.Array(gsf, 732, 2));
		// Beams 0 and 2 from the seabed image's mean, beam 1 from the depth datagram.
		Assert.Equal(-12.5, Native.Array(gsf, 720, 0), 0.05);
		Assert.Equal(-5, Native.Array(gsf, 720, 1), 0.05);
		Assert.Equal(-6, Native.Array(gsf, 720, 2), 0.05);
	}

	[Fact]
	public void XyzAndRangeAngleOfOneCounterMakeOnePingWithTheInvalidBeamFlagged()
	{
		GsfCppContext* gsf = Native.Open(Convert(EmFile.Survey(false), 9), 2);
		// There are two ping records, not three: the 'X' and 'N' datagrams share one counter, so
		// StartPing returns early for the second and both fill the same ping.
		Assert.Equal(2, Module1.gsfGetNumberRecords(Native.At<int>(gsf, 3824), 2));
		Module1.ReadGsfRecord(gsf, 2, 2);
		Assert.Equal(2, Native.At<short>(gsf, 136));
		Assert.Equal(10.0002, Native.At<double>(gsf, 120), 1E-6);
		Assert.Equal(180, Native.At<double>(gsf, 160));
		Assert.Equal(50.5, Native.Array(gsf, 696, 0), 0.001);
		Assert.Equal(-3.25, Native.Array(gsf, 704, 0), 0.01);
		Assert.Equal(-15.5, Native.Array(gsf, 720, 0), 0.05);
		Assert.Equal(0.07, Native.Array(gsf, 712, 0), 1E-4);
		Assert.Equal(-30, Native.Array(gsf, 716, 0), 0.01);
		Assert.Equal(30, Native.Array(gsf, 716, 1), 0.01);
		// The flag byte at 756 is set from bit 0x80 of each XYZ beam's byte 16.
		Assert.Equal(0, ((byte*)Native.At<int>(gsf, 756))[0]);
		Assert.Equal(1, ((byte*)Native.At<int>(gsf, 756))[1]);
	}

	[Fact]
	public void ProfileAndInstallationTextBecomeTheirRecords()
	{
		GsfCppContext* gsf = Native.Open(Convert(EmFile.Survey(false), 9), 2);
		Module1.ReadGsfRecord(gsf, 3, 1);
		// 1296 takes the profile's own date and time from the datagram body, while 1312 and the
		// position at 1328 use the datagram header's time.
		Assert.Equal(EmFile.Time(-12 * 3600000), Native.At<long>(gsf, 1296));
		Assert.Equal(EmFile.Time(5000), Native.At<long>(gsf, 1312));
		Assert.Equal(10.0002, Native.At<double>(gsf, 1328), 1E-6);
		Assert.Equal(2, Native.At<int>(gsf, 1344));
		Assert.Equal(100, ((double*)Native.At<int>(gsf, 1348))[1]);
		Assert.Equal(1490, ((double*)Native.At<int>(gsf, 1352))[1]);
		Module1.ReadGsfRecord(gsf, 6, 1);
		Assert.Equal("WLZ=0.5,SMH=101", new string((sbyte*)Native.At<int>(gsf, 2964), 0, Native.At<int>(gsf, 2960)));
		Assert.Equal(EmFile.Time(500), Native.At<long>(gsf, 2944) + Native.At<int>(gsf, 2952) / 1E9);
	}

	[Fact]
	public void BigEndianFileGivesTheSameRecords()
	{
		// Byte-for-byte equality holds because every multi-byte read reverses its bytes when the
		// order flag at datagram byte 1 is set.
		Assert.Equal(File.ReadAllBytes(Convert(EmFile.Survey(false), 9)), File.ReadAllBytes(Convert(EmFile.Survey(true), 9)));
	}

	[Fact]
	public void MissingEmFileGivesNegativeResult()
	{
		Assert.Equal(-1, Module1.ConvertEmFile(Native.Ansi("/nonexistent/file.all"), Native.Ansi(Path.GetTempFileName())));
		// -2 comes after the EM file has opened, from a nonzero status when the GSF path cannot be
		// created.
		Assert.Equal(-2, Module1.ConvertEmFile(Native.Ansi(new EmFile(false).Save()), Native.Ansi("/nonexistent/file.gsf")));
	}

	[Fact]
	public void InterpolationHoldsTheEndsOfASeries()
	{
		// Zeroed memory gives an empty series at offset 32, so the first call returns 0 and the
		// first append allocates 64 slots. The hundred appends then grow it to 128.
		var e = (datagram*)Module1.AllocateZeroed(sizeof(datagram));
		Assert.Equal(0, Module1.InterpolateSeries(e, 32, 68, 124, 5));
		int* offsets = stackalloc int[2] { 68, 124 };
		int* values = stackalloc int[2];
		for (int i = 0; i < 100; i++)
		{
			values[0] = 1000 + i * i;
			values[1] = 3 * i * i;
			Module1.AppendSample(e, 32, offsets, values, 2);
		}
		Assert.Equal(0, Module1.InterpolateSeries(e, 32, 68, 124, 500));
		Assert.Equal(0, Module1.InterpolateSeries(e, 32, 68, 124, 1000));
		// Times are 1000 + i² and values 3i², so time 3520 lies between 3500 (value 7500) and 3601
		// (value 7803): 7500 + 303 × 20 / 101 = 7560.
		Assert.Equal(3 * 2500 + 3 * 20, Module1.InterpolateSeries(e, 32, 68, 124, 1000 + 2500 + 20));
		Assert.Equal(3 * 99 * 99, Module1.InterpolateSeries(e, 32, 68, 124, 1000 + 99 * 99));
		Assert.Equal(3 * 99 * 99, Module1.InterpolateSeries(e, 32, 68, 124, 1000000));
		// A fix 100 s later and 90000 units on: the product of the two spans is past an int's range.
		values[0] = 1000 + 99 * 99 + 100000;
		values[1] = 3 * 99 * 99 + 90000;
		Module1.AppendSample(e, 32, offsets, values, 2);
		// Halfway across the 100000 ms gap gives half of the 90000 rise.
		Assert.Equal(3 * 99 * 99 + 45000, Module1.InterpolateSeries(e, 32, 68, 124, 1000 + 99 * 99 + 50000));
	}
}

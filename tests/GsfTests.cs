/*
 * Writes a GSF file straight through the GsfCpp functions, a comment and then a three-beam ping,
 * and reads it back. It checks that values return within one scale step, that records can be
 * reached by place, and how ComputeScaleRange picks a scale and an offset.
 */
using System.IO;
using System.Runtime.InteropServices;
using NativeInterop;
using Xunit;

public unsafe class GsfTests
{
	static readonly double[] Depth = { 100, 110, 120 }, Across = { -10, 0, 10 }, Travel = { 0.05, 0.04, 0.05 }, Amplitude = { -10, -5, -15 };

	// A comment, then a ping of three beams whose middle one is flagged, through the GsfCpp functions.
	static string WriteFile()
	{
		string path = Path.GetTempFileName();
		GsfCppContext* gsf = Native.Open(path, 1);
		// The status int reads 0 after opening, turns positive after each write and returns to 0
		// on close.
		Assert.Equal(0, *(int*)gsf);
		sbyte* text = (sbyte*)Module1.AllocateMemory(6);
		Marshal.Copy(new byte[] { 104, 101, 108, 108, 111, 0 }, 0, (System.IntPtr)text, 6);
		*(int*)((byte*)gsf + 3248) = 6;
		*(long*)((byte*)gsf + 2944) = 1000;
		*(int*)((byte*)gsf + 2960) = 5;
		*(int*)((byte*)gsf + 2964) = (int)text;
		Module1.WriteGsfRecords(gsf);
		Assert.True(*(int*)gsf > 0);
		// ResizeGsfBuffers gives the beam arrays at 696 and onward room for three beams; the beam
		// count at 136 is set separately.
		Module1.ResizeGsfBuffers(gsf, 3);
		*(short*)((byte*)gsf + 136) = 3;
		for (int i = 0; i < 3; i++)
		{
			((double*)*(int*)((byte*)gsf + 696))[i] = Depth[i];
			((double*)*(int*)((byte*)gsf + 704))[i] = Across[i];
			((double*)*(int*)((byte*)gsf + 712))[i] = Travel[i];
			((double*)*(int*)((byte*)gsf + 720))[i] = Amplitude[i];
			((byte*)*(int*)((byte*)gsf + 756))[i] = (byte)(i == 1 ? 1 : 0);
		}
		// Scale factors are set up before the ping is written, in the same order that WritePing
		// uses.
		Module1.InitializeScaleFactors(gsf);
		*(int*)((byte*)gsf + 3248) = 2;
		Module1.WriteGsfRecords(gsf);
		Assert.True(*(int*)gsf > 0);
		Module1.CloseGsfFile(gsf);
		Assert.Equal(0, *(int*)gsf);
		return path;
	}

	[Fact]
	public void CommentAndPingComeBackWithinTheirScale()
	{
		GsfCppContext* gsf = Native.Open(WriteFile(), 2);
		Module1.ReadGsfRecord(gsf);
		Assert.Equal(6, Native.At<int>(gsf, 3248));
		Assert.Equal(1000, Native.At<long>(gsf, 2944));
		Assert.Equal("hello", new string((sbyte*)Native.At<int>(gsf, 2964), 0, Native.At<int>(gsf, 2960)));
		Module1.ReadGsfRecord(gsf);
		Assert.Equal(2, Native.At<int>(gsf, 3248));
		Assert.Equal(3, Native.At<short>(gsf, 136));
		for (int i = 0; i < 3; i++)
		{
			// Each tolerance is one step of that field's scale: the scale at 224 for Depth, 248
			// for Across and 296 for Travel.
			Assert.Equal(Depth[i], Native.Array(gsf, 696, i), 1 / Native.At<double>(gsf, 224));
			Assert.Equal(Across[i], Native.Array(gsf, 704, i), 1 / Native.At<double>(gsf, 248));
			Assert.Equal(Travel[i], Native.Array(gsf, 712, i), 1 / Native.At<double>(gsf, 296));
			Assert.Equal(i == 1 ? 1 : 0, ((byte*)Native.At<int>(gsf, 756))[i]);
		}
		// The flagged beam takes no part in the range: the others span the 8-bit amplitude field.
		Assert.Equal(256 / (1.05 * 5), Native.At<double>(gsf, 344), 9);
		Assert.Equal(-10, Native.Array(gsf, 720, 0), 1 / Native.At<double>(gsf, 344));
	}

	[Fact]
	public void RecordsAreFoundByPlace()
	{
		GsfCppContext* gsf = Native.Open(WriteFile(), 2);
		Module1.ReadGsfRecord(gsf);
		Module1.ReadGsfRecord(gsf);
		// After both records are read, SeekGsfNext followed by a read yields the comment again,
		// and so does SkipGsfRecords(gsf, 1) followed by a read. Type 2, index 1 reaches the ping,
		// while type 0, index 0 leaves the status negative.
		Module1.SeekGsfNext(gsf);
		Module1.ReadGsfRecord(gsf);
		Assert.Equal(6, Native.At<int>(gsf, 3248));
		Module1.SkipGsfRecords(gsf, 1);
		Module1.ReadGsfRecord(gsf);
		Assert.Equal(6, Native.At<int>(gsf, 3248));
		Module1.ReadGsfRecord(gsf, 2, 1);
		Assert.Equal(2, Native.At<int>(gsf, 3248));
		Assert.Equal(3, Native.At<short>(gsf, 136));
		Module1.ReadGsfRecord(gsf, 0, 0);
		Assert.True(*(int*)gsf < 0);
	}

	[Fact]
	public void ScaleRangeSkipsMaskedValuesFallsBackAndCentres()
	{
		// The 100 is masked, so the range is 1 to 3: a span of 2 over 16 bits gives 65536 / (1.05
		// × 2), and the offset is minus the minimum, -1. Equal values fall back to a scale of 1.
		// With a last argument of 1 and values 1 and 5, the offset centres at -3.
		double* values = stackalloc double[3] { 100, 1, 3 };
		byte* mask = stackalloc byte[3] { 1, 0, 0 };
		double scale, offset;
		Module1.ComputeScaleRange(null, values, mask, 3, 16, 0, &scale, &offset);
		Assert.Equal(65536 / (1.05 * 2), scale, 9);
		Assert.Equal(-1, offset);
		values[2] = 1;
		Module1.ComputeScaleRange(null, values, mask, 3, 16, 0, &scale, &offset);
		Assert.Equal(1.0, scale);
		Assert.Equal(-1, offset);
		values[2] = 5;
		Module1.ComputeScaleRange(null, values, mask, 3, 16, 1, &scale, &offset);
		Assert.Equal(-3, offset);
		// Only the last value is unmasked: it still gives the range.
		mask[1] = 1;
		Module1.ComputeScaleRange(null, values, mask, 3, 16, 0, &scale, &offset);
		Assert.Equal(1.0, scale);
		Assert.Equal(-5, offset);
	}
}

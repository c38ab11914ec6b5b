using NativeInterop;
using System.Runtime.InteropServices;

// The EM reader, the datagram handlers and the conversion of an EM file to a GSF file.
// Offsets: shared/design.md.
internal partial class Module1
{
	internal unsafe static void OpenGsfFile(GsfCppContext* e, sbyte* filename, int mode)
	{
		ResetGsfState(e);
		*(int*)e = gsfOpen(filename, mode, (int*)((byte*)e + 3824));
	}

	/// <summary>A zeroed block from the crt heap.</summary>
	internal unsafe static void* AllocateZeroed(int size)
	{
		void* block = AllocateMemory((uint)size);
		Marshal.Copy(new byte[size], 0, (System.IntPtr)block, size);
		return block;
	}

	/// <summary>
	/// Opens an EM file: a zeroed datagram from the crt heap with its stream at offset 69284, and
	/// the byte order found. Returns null when the file does not open.
	/// </summary>
	internal unsafe static datagram* OpenDatagramFile(sbyte* filename)
	{
		datagram* e = (datagram*)AllocateZeroed(sizeof(datagram));
		BasicStream* stream = ConstructStream((BasicStream*)@new((uint)sizeof(BasicStream)), 1);
		*(int*)((byte*)e + 69284) = (int)stream;
		// 33: binary input; 64: shared.
		OpenStream(stream, filename, 33, 64);
		if (!IsStreamOpen(stream))
		{
			CloseDatagramFile(e);
			return null;
		}
		ProcessDatagramSize(e);
		return e;
	}

	internal unsafe static void CloseDatagramFile(datagram* e)
	{
		BasicStream* stream = (BasicStream*)*(int*)((byte*)e + 69284);
		DestroyStream(stream);
		delete(stream);
		FreeMemory(e);
	}

	internal unsafe static void RewindDatagramFile(datagram* e)
	{
		SeekView((StringView*)*(int*)((byte*)e + 69284), 0, 0);
	}

	internal unsafe static uint ReadUInt32(datagram* e)
	{
		uint num = 0;
		ReadChars((StringView*)*(int*)((byte*)e + 69284), (sbyte*)&num, 4);
		if (*((byte*)e + 1) != 0)
		{
			ReverseBytes(e, (byte*)&num, 4);
		}
		return num;
	}

	/// <summary>The time in seconds at midnight of a yyyymmdd date.</summary>
	internal unsafe static long DateToSeconds(datagram* e, uint date)
	{
		TimeStruct time = default(TimeStruct);
		*((int*)&time + 3) = (int)(date % 100);
		*((int*)&time + 4) = (int)(date / 100 % 100) - 1;
		*((int*)&time + 5) = (int)(date / 10000) - 1900;
		return ToUnixTime(&time);
	}

	internal unsafe static ushort GetUInt16(datagram* e, byte* value)
	{
		ushort num = *(ushort*)value;
		if (*((byte*)e + 1) != 0)
		{
			ReverseBytes(e, (byte*)&num, 2);
		}
		return num;
	}

	internal unsafe static uint GetUInt32(datagram* e, byte* value)
	{
		uint num = *(uint*)value;
		if (*((byte*)e + 1) != 0)
		{
			ReverseBytes(e, (byte*)&num, 4);
		}
		return num;
	}

	internal unsafe static float GetFloat(datagram* e, byte* value)
	{
		uint num = GetUInt32(e, value);
		return *(float*)&num;
	}

	/// <summary>
	/// Reads the next datagram: its header into offsets 8, 68360, 68364 and 68368, its body into the
	/// read buffer, and the text of an 'I' into memory of its own. False at the end of the file.
	/// </summary>
	internal unsafe static bool ReadDatagram(datagram* e)
	{
		ios_base* stream = (ios_base*)*(int*)((byte*)e + 69284);
		uint length = ReadUInt32(e);
		if (!IsStreamGood(stream) || length < 16)
		{
			return false;
		}
		*(uint*)((byte*)e + 4) = length;
		byte* header = EnsureDatagramCapacityBytes(e, 16);
		if (!IsStreamGood(stream))
		{
			return false;
		}
		*((sbyte*)e + 8) = (sbyte)header[1];
		*(uint*)((byte*)e + 68360) = GetUInt32(e, header + 4);
		*(uint*)((byte*)e + 68364) = GetUInt32(e, header + 8);
		*(ushort*)((byte*)e + 68368) = GetUInt16(e, header + 12);
		if (header[1] != 73)
		{
			EnsureDatagramCapacityBytes(e, (int)length - 16);
			return IsStreamGood(stream);
		}
		sbyte* body = EnsureDatagramCapacity(e, (int)length - 16);
		int count = 0;
		while (count < (int)length - 20 && body[4 + count] != 3)
		{
			count++;
		}
		FreeMemory((void*)*(int*)((byte*)e + 68376));
		sbyte* text = (sbyte*)AllocateMemory((uint)count + 1);
		for (int i = 0; i < count; i++)
		{
			text[i] = body[4 + i];
		}
		text[count] = 0;
		*(int*)((byte*)e + 68376) = (int)text;
		*(int*)((byte*)e + 68380) = count;
		return IsStreamGood(stream);
	}

	/// <summary>
	/// Appends one sample to the series whose number and capacity stand at offsets count and
	/// count + 4, one value to each of the n arrays at offsets, growing them together.
	/// </summary>
	internal unsafe static void AppendSample(datagram* e, int count, int* offsets, int* values, int n)
	{
		int num = *(int*)((byte*)e + count);
		if (num == *(int*)((byte*)e + count + 4))
		{
			int capacity = (num == 0) ? 64 : (num * 2);
			for (int k = 0; k < n; k++)
			{
				int* array = (int*)AllocateMemory((uint)(capacity * 4));
				int* old = (int*)*(int*)((byte*)e + offsets[k]);
				for (int i = 0; i < num; i++)
				{
					array[i] = old[i];
				}
				FreeMemory(old);
				*(int*)((byte*)e + offsets[k]) = (int)array;
			}
			*(int*)((byte*)e + count + 4) = capacity;
		}
		for (int k = 0; k < n; k++)
		{
			((int*)*(int*)((byte*)e + offsets[k]))[num] = values[k];
		}
		*(int*)((byte*)e + count) = num + 1;
	}

	/// <summary>
	/// The first pass: gathers each 'P' position and each 'A' attitude sample with its time, then goes
	/// back to the start of the file.
	/// </summary>
	internal unsafe static void GatherNavigation(datagram* e)
	{
		int* fixes = stackalloc int[3] { 68, 124, 176 };
		int* attitude = stackalloc int[4] { 180, 232, 68408, 68528 };
		int* values = stackalloc int[4];
		while (ReadDatagram(e))
		{
			byte* body = (byte*)*(int*)((byte*)e + 24);
			int time = ComputeElapsedMilliseconds(e, *(uint*)((byte*)e + 68360), *(uint*)((byte*)e + 68364));
			if (*((sbyte*)e + 8) == 80)
			{
				values[0] = time;
				values[1] = (int)GetUInt32(e, body);
				values[2] = (int)GetUInt32(e, body + 4);
				AppendSample(e, 32, fixes, values, 3);
			}
			else if (*((sbyte*)e + 8) == 65)
			{
				int samples = GetUInt16(e, body);
				for (int i = 0; i < samples; i++)
				{
					byte* sample = body + 2 + i * 12;
					values[0] = time + GetUInt16(e, sample);
					values[1] = (short)GetUInt16(e, sample + 4);
					values[2] = (short)GetUInt16(e, sample + 6);
					values[3] = (short)GetUInt16(e, sample + 8);
					AppendSample(e, 40, attitude, values, 4);
				}
			}
		}
		RewindDatagramFile(e);
	}

	/// <summary>
	/// The value at a time of the series whose number stands at offset count: the first value before
	/// the first sample, the last after the last, 0 with none.
	/// </summary>
	internal unsafe static int InterpolateSeries(datagram* e, int count, int times, int values, int time)
	{
		int num = *(int*)((byte*)e + count);
		int* x = (int*)*(int*)((byte*)e + times);
		int* y = (int*)*(int*)((byte*)e + values);
		if (num == 0)
		{
			return 0;
		}
		if (time <= x[0])
		{
			return y[0];
		}
		if (time >= x[num - 1])
		{
			return y[num - 1];
		}
		// bisection brackets the time between i and i + 1 or i + 2.
		int i = bisection(x, num, time);
		if (x[i + 1] < time)
		{
			i++;
		}
		return linear_interpolate(x, y, i, time);
	}

	/// <summary>Stores a yyyymmdd date and ms since midnight at target: int64 seconds, int nanoseconds.</summary>
	internal unsafe static void StoreTime(datagram* e, uint date, uint ms, byte* target)
	{
		*(long*)target = DateToSeconds(e, date) + ms / 1000;
		*(int*)(target + 8) = (int)(ms % 1000 * 1000000);
	}

	/// <summary>Stores the latitude and longitude (degrees) at a time at target, two doubles.</summary>
	internal unsafe static void StorePosition(datagram* e, int time, byte* target)
	{
		*(double*)target = InterpolateSeries(e, 32, 68, 124, time) / 2E7;
		*(double*)(target + 8) = InterpolateSeries(e, 32, 68, 176, time) / 1E7;
	}

	/// <summary>
	/// Starts a ping for a datagram whose ping counter differs from the one being gathered, first
	/// writing the gathered ping.
	/// </summary>
	internal unsafe static void StartPing(GsfCppContext* gsf, datagram* e, int beams)
	{
		ushort counter = *(ushort*)((byte*)e + 68368);
		if (*(int*)((byte*)gsf + 67836) != 0 && *(int*)((byte*)gsf + 67832) == counter)
		{
			return;
		}
		WritePing(gsf);
		*(int*)((byte*)gsf + 67832) = counter;
		*(int*)((byte*)gsf + 67836) = 1;
		uint date = *(uint*)((byte*)e + 68360);
		uint ms = *(uint*)((byte*)e + 68364);
		StoreTime(e, date, ms, (byte*)gsf + 104);
		int time = ComputeElapsedMilliseconds(e, date, ms);
		StorePosition(e, time, (byte*)gsf + 120);
		*(double*)((byte*)gsf + 168) = InterpolateSeries(e, 40, 180, 68408, time) / 100.0;
		*(double*)((byte*)gsf + 176) = InterpolateSeries(e, 40, 180, 232, time) / 100.0;
		*(double*)((byte*)gsf + 184) = InterpolateSeries(e, 40, 180, 68528, time) / 100.0;
		ResizeGsfBuffers(gsf, (uint)beams);
		for (int i = 0; i < beams; i++)
		{
			((double*)*(int*)((byte*)gsf + 696))[i] = 0.0;
			((double*)*(int*)((byte*)gsf + 704))[i] = 0.0;
			((double*)*(int*)((byte*)gsf + 708))[i] = 0.0;
			((double*)*(int*)((byte*)gsf + 712))[i] = 0.0;
			((double*)*(int*)((byte*)gsf + 716))[i] = 0.0;
			((double*)*(int*)((byte*)gsf + 720))[i] = 0.0;
			((double*)*(int*)((byte*)gsf + 732))[i] = 0.0;
			((double*)*(int*)((byte*)gsf + 764))[i] = 0.0;
			((byte*)*(int*)((byte*)gsf + 756))[i] = 0;
		}
		*(short*)((byte*)gsf + 136) = (short)beams;
	}

	/// <summary>Writes the ping being gathered, unless it has no beams.</summary>
	internal unsafe static void WritePing(GsfCppContext* gsf)
	{
		if (*(int*)((byte*)gsf + 67836) == 0)
		{
			return;
		}
		*(int*)((byte*)gsf + 67836) = 0;
		if (*(short*)((byte*)gsf + 136) == 0)
		{
			return;
		}
		InitializeScaleFactors(gsf);
		*(int*)((byte*)gsf + 3248) = 2;
		WriteGsfRecords(gsf);
	}

	internal unsafe static int PingBeams(GsfCppContext* gsf, int count)
	{
		return (count < *(short*)((byte*)gsf + 136)) ? count : *(short*)((byte*)gsf + 136);
	}

	/// <summary>'D' depth.</summary>
	internal unsafe static void ConvertDepthDatagram(GsfCppContext* gsf, datagram* e)
	{
		byte* body = (byte*)*(int*)((byte*)e + 24);
		StartPing(gsf, e, body[7]);
		*(double*)((byte*)gsf + 160) = GetUInt16(e, body) / 100.0;
		double z = body[8] / 100.0;
		double xy = body[9] / 100.0;
		double rate = GetUInt16(e, body + 10);
		int beams = PingBeams(gsf, body[7]);
		for (int i = 0; i < beams; i++)
		{
			byte* beam = body + 12 + i * 16;
			((double*)*(int*)((byte*)gsf + 696))[i] = (short)GetUInt16(e, beam) * z;
			((double*)*(int*)((byte*)gsf + 704))[i] = (short)GetUInt16(e, beam + 2) * xy;
			((double*)*(int*)((byte*)gsf + 708))[i] = (short)GetUInt16(e, beam + 4) * xy;
			((double*)*(int*)((byte*)gsf + 716))[i] = (short)GetUInt16(e, beam + 6) / 100.0;
			((double*)*(int*)((byte*)gsf + 764))[i] = GetUInt16(e, beam + 8) / 100.0;
			((double*)*(int*)((byte*)gsf + 712))[i] = GetUInt16(e, beam + 10) / rate;
			((double*)*(int*)((byte*)gsf + 732))[i] = beam[12];
			((double*)*(int*)((byte*)gsf + 720))[i] = (sbyte)beam[14] * 0.5;
			((byte*)*(int*)((byte*)gsf + 756))[i] = 0;
		}
	}

	/// <summary>'X' XYZ 88 and 'N' raw range and angle 78.</summary>
	internal unsafe static void ConvertBeamDatagram(GsfCppContext* gsf, datagram* e)
	{
		byte* body = (byte*)*(int*)((byte*)e + 24);
		if (*((sbyte*)e + 8) == 88)
		{
			int count = GetUInt16(e, body + 8);
			StartPing(gsf, e, count);
			*(double*)((byte*)gsf + 160) = GetUInt16(e, body) / 100.0;
			int beams = PingBeams(gsf, count);
			for (int i = 0; i < beams; i++)
			{
				byte* beam = body + 20 + i * 20;
				((double*)*(int*)((byte*)gsf + 696))[i] = GetFloat(e, beam);
				((double*)*(int*)((byte*)gsf + 704))[i] = GetFloat(e, beam + 4);
				((double*)*(int*)((byte*)gsf + 708))[i] = GetFloat(e, beam + 8);
				((double*)*(int*)((byte*)gsf + 732))[i] = beam[14];
				((double*)*(int*)((byte*)gsf + 720))[i] = (short)GetUInt16(e, beam + 18) * 0.1;
				((byte*)*(int*)((byte*)gsf + 756))[i] = (byte)(((beam[16] & 0x80) != 0) ? 1 : 0);
			}
			return;
		}
		int transmit = GetUInt16(e, body + 2);
		int receive = GetUInt16(e, body + 4);
		StartPing(gsf, e, receive);
		int receiveBeams = PingBeams(gsf, receive);
		for (int i = 0; i < receiveBeams; i++)
		{
			byte* beam = body + 16 + transmit * 24 + i * 16;
			((double*)*(int*)((byte*)gsf + 712))[i] = GetFloat(e, beam + 8);
			((double*)*(int*)((byte*)gsf + 716))[i] = (short)GetUInt16(e, beam) / 100.0;
		}
	}

	/// <summary>'S' seabed image: the mean of each listed beam's samples.</summary>
	internal unsafe static void ConvertSeabedImageDatagram(GsfCppContext* gsf, datagram* e)
	{
		byte* body = (byte*)*(int*)((byte*)e + 24);
		int count = body[15];
		StartPing(gsf, e, count);
		sbyte* samples = (sbyte*)(body + 16 + count * 6);
		for (int i = 0; i < count; i++)
		{
			byte* beam = body + 16 + i * 6;
			int number = GetUInt16(e, beam + 2);
			int sum = 0;
			for (int j = 0; j < number; j++)
			{
				sum += samples[j];
			}
			samples += number;
			if (number > 0 && beam[0] < *(short*)((byte*)gsf + 136))
			{
				((double*)*(int*)((byte*)gsf + 720))[beam[0]] = (double)sum / number * 0.5;
			}
		}
	}

	/// <summary>'U' sound speed profile, written as a sound velocity profile record.</summary>
	internal unsafe static void ConvertSoundSpeedDatagram(GsfCppContext* gsf, datagram* e)
	{
		byte* body = (byte*)*(int*)((byte*)e + 24);
		if (*(int*)((byte*)gsf + 67832) != *(ushort*)((byte*)e + 68368))
		{
			WritePing(gsf);
		}
		uint profileTime = GetUInt32(e, body + 4);
		int count = GetUInt16(e, body + 8);
		double resolution = GetUInt16(e, body + 10) / 100.0;
		uint date = *(uint*)((byte*)e + 68360);
		uint ms = *(uint*)((byte*)e + 68364);
		StoreTime(e, GetUInt32(e, body), profileTime, (byte*)gsf + 1296);
		StoreTime(e, date, ms, (byte*)gsf + 1312);
		StorePosition(e, ComputeElapsedMilliseconds(e, date, ms), (byte*)gsf + 1328);
		FreeMemory((void*)*(int*)((byte*)gsf + 1348));
		FreeMemory((void*)*(int*)((byte*)gsf + 1352));
		double* depth = (double*)AllocateMemory((uint)(count * 8));
		double* speed = (double*)AllocateMemory((uint)(count * 8));
		for (int i = 0; i < count; i++)
		{
			depth[i] = GetUInt32(e, body + 12 + i * 8) * resolution;
			speed[i] = GetUInt32(e, body + 16 + i * 8) / 10.0;
		}
		*(int*)((byte*)gsf + 1344) = count;
		*(int*)((byte*)gsf + 1348) = (int)depth;
		*(int*)((byte*)gsf + 1352) = (int)speed;
		*(int*)((byte*)gsf + 3248) = 3;
		WriteGsfRecords(gsf);
	}

	/// <summary>
	/// Converts an EM file into a new GSF file. Returns the number of datagrams read, -1 when the
	/// EM file does not open, -2 when the GSF file cannot be created.
	/// </summary>
	internal unsafe static int ConvertEmFile(sbyte* emFile, sbyte* gsfFile)
	{
		datagram* e = OpenDatagramFile(emFile);
		if (e == null)
		{
			return -1;
		}
		GsfCppContext* gsf = (GsfCppContext*)AllocateZeroed(sizeof(GsfCppContext));
		OpenGsfFile(gsf, gsfFile, 1);
		if (*(int*)gsf != 0)
		{
			ReleaseDatagramStream(e);
			CloseDatagramFile(e);
			FreeMemory(gsf);
			return -2;
		}
		GatherNavigation(e);
		int count = 0;
		while (ReadDatagram(e))
		{
			count++;
			DispatchDatagram(gsf, e);
		}
		WritePing(gsf);
		CloseGsfFile(gsf);
		ReleaseDatagramStream(e);
		FreeDatagramBuffers(e);
		CloseDatagramFile(e);
		FreeMemory(gsf);
		return count;
	}
}

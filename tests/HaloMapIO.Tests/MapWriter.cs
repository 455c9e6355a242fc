using System.IO;
using System.Text;

namespace GarleTra.HEKPlus.HaloMapIO.Tests
{
	/// <summary>
	/// Writes small map files in the layout that Map reads, with only the fields that it reads.
	/// </summary>
	static class MapWriter
	{
		/// <summary>
		/// Address less file offset, in the H1 maps and in the H2 maps' meta data.
		/// </summary>
		public const uint H1Base = 0x40440000 - 2048, H2Base = 0x80060000;

		public static readonly string[] Paths = { "levels\\test\\test", "levels\\test\\bsp_a", "levels\\test\\bsp_b" };

		public static uint Id(uint i)
		{
			return 0xE1740000 + i * 0x10001;
		}

		static void Put(BinaryWriter w, uint offset, params uint[] values)
		{
			w.Seek((int)offset, SeekOrigin.Begin);
			foreach(uint v in values)
			{
				w.Write(v);
			}
		}

		static void Put(BinaryWriter w, uint offset, string text)
		{
			w.Seek((int)offset, SeekOrigin.Begin);
			w.Write(Encoding.ASCII.GetBytes(text + "\0"));
		}

		static string Save(MemoryStream ms)
		{
			string file = Path.GetTempFileName();
			File.WriteAllBytes(file, ms.ToArray());
			return file;
		}

		/// <summary>
		/// A map of version 7, 609 or 5: a scenario at 3000 referring to two BSPs, whose headers
		/// are at 5000 (third word set) and at 5100 (third word zero).
		/// </summary>
		public static string H1(int version, string name)
		{
			MemoryStream ms = new MemoryStream(new byte[5200]);
			BinaryWriter w = new BinaryWriter(ms);
			uint index = version == 5 ? 36u : 40u;
			uint[] classes = { Functions.StringToUInt("scnr"), Functions.StringToUInt("sbsp"), Functions.StringToUInt("sbsp") };

			Put(w, 0, Functions.StringToUInt("head"), (uint)version, 5200, 0, 2048, 0);
			Put(w, 32, name);
			Put(w, 2048, H1Base + 2048 + index, Id(0), 0, 3);
			for(uint i=0;i<3;i++)
			{
				Put(w, 2048 + index + 32 * i, classes[i], uint.MaxValue, uint.MaxValue, Id(i), H1Base + 2300 + 64 * i, i == 0 ? H1Base + 3000 : 0, 0, 0);
				Put(w, 2300 + 64 * i, Paths[i]);
			}
			Put(w, 3000 + 1444, 2, H1Base + 4600);
			Put(w, 4600, 5000, 0, 0, 0, 0, 0, 0, Id(1));
			Put(w, 4632, 5100, 0, 0, 0, 0, 0, 0, Id(2));
			Put(w, 5000, 0x81000100, 0, 0x81000000);
			Put(w, 5100, 0x81000200, 0, 0);
			return Save(ms);
		}

		/// <summary>
		/// A map of version 8: two tag types, then a render model at 3000, a scenario at 3256 and a
		/// BSP whose reference in the scenario is at 3968, after one to an unknown tag; paths from 2200 on.
		/// </summary>
		public static string H2(string name)
		{
			MemoryStream ms = new MemoryStream(new byte[4000]);
			BinaryWriter w = new BinaryWriter(ms);
			uint[] classes = { Functions.StringToUInt("mode"), Functions.StringToUInt("scnr"), Functions.StringToUInt("sbsp") };
			uint[] offsets = { H2Base + 3000, H2Base + 3256, 0 };

			Put(w, 0, Functions.StringToUInt("head"), 8, 4000, 0, 2048, 952);
			Put(w, 408, name);
			Put(w, 708, 2200);
			Put(w, 2048, 0x80061020, 2, 0x80061020 + 24, Id(1), Id(0), 0, 3, 0x80061020 + 24);
			uint path = 2200;
			for(uint i=0;i<3;i++)
			{
				Put(w, 2104 + 16 * i, classes[i], Id(i), offsets[i], 0x100);
				Put(w, path, Paths[i]);
				path += (uint)Paths[i].Length + 1;
			}
			Put(w, 3256 + 528, 2, H2Base + 3900);
			Put(w, 3900, 0x4000, 0x800, 0, 0, 0, 0x12345678);
			Put(w, 3968, 0x5000, 0x800, 0, 0, 0, Id(2));
			return Save(ms);
		}
	}
}

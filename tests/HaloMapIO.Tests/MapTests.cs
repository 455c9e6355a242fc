/*
 * Opens maps that MapWriter writes to temporary files and checks what Map reads from them:
 * version, name, tag paths and classes, meta data offsets, BSP base addresses, ID lookups,
 * progress events and failures. Open's callback appends Map's messages to the output field. Each
 * test closes its map and deletes its file before its asserts, so the values checked are the ones
 * Map still holds after CloseMap.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GarleTra.HEKPlus.HaloMapIO.Tests
{
	public class MapTests
	{
		/// <summary>
		/// FailsOnBadFiles clears this so that only the messages of the last open are checked.
		/// </summary>
		string output = "";

		Map Open(string file)
		{
			return new Map(delegate(object sender, Map.OutputStringEventArgs e) { output += e.OutputText; }, file);
		}

		[Theory]
		[InlineData(7, MapVersion.HaloPC)]
		[InlineData(609, MapVersion.HaloCE)]
		[InlineData(5, MapVersion.HaloXbox)]
		public void OpensHalo1Maps(int number, MapVersion version)
		{
			string file = MapWriter.H1(number, "bloodgulch");
			Map map = Open(file);
			map.CloseMap();
			File.Delete(file);

			Assert.Equal(version, map.Version);
			Assert.Contains("Time Taken: ", output);
			Assert.Equal(3, map.Tags.Length);
			Assert.Equal(MapWriter.Paths, new[] { map.Tags[0].Path, map.Tags[1].Path, map.Tags[2].Path });
			Assert.Equal(3000u, map.Tags[0].MetaDataOffset);
			// An ID that no tag has gives -1.
			Assert.Equal(2, map.TagIndexFromID(MapWriter.Id(2)));
			Assert.Equal(-1, map.TagIndexFromID(0x12345678));

			// the first BSP header's third word is set, the second's is zero
			Assert.Equal(0x100u, map.Tags[1].MetaDataOffset);
			// The first header's third word 0x81000000 is the base, so the offset is 0x81000100
			// less 0x81000000 = 0x100, and the base address is that third word less 5000 + 24.
			Assert.Equal(0x81000000u - 5024, map.Tags[1].BspBaseAddress);
			// With the third word zero, the offset is 5100 + 24 = 5124, and the base is the first
			// word 0x81000200 less 5124.
			Assert.Equal(5124u, map.Tags[2].MetaDataOffset);
			Assert.Equal(0x81000200u - 5124, map.Tags[2].BspBaseAddress);
		}

		[Fact]
		public void OpensHalo2Maps()
		{
			string file = MapWriter.H2("cyclotron");
			Map map = Open(file);
			map.CloseMap();
			File.Delete(file);

			Assert.Equal(MapVersion.Halo2Xbox, map.Version);
			Assert.Equal(MapWriter.H2Base, map.BaseAddress);
			Assert.Equal(MapWriter.Paths, new[] { map.Tags[0].Path, map.Tags[1].Path, map.Tags[2].Path });
			Assert.Equal(MapWriter.Id(2), map.Tags[2].Raw.id);
			Assert.Equal(3000u, map.Tags[0].MetaDataOffset);
			Assert.Equal(3256u, map.Tags[1].MetaDataOffset);
			// This offset comes from the scenario's reference at 3968, which holds 0x5000, and not
			// from the tag entry, whose offset is zero. The size 0x7F0 is that reference's 0x800
			// less the same 0x10.
			Assert.Equal(0x5010u, map.Tags[2].MetaDataOffset);
			Assert.Equal(0x7F0, map.Tags[2].Raw.h2_metasize);
		}

		[Fact]
		public void NamesAndTagTypes()
		{
			string h1 = MapWriter.H1(7, "bloodgulch"), custom = MapWriter.H1(7, "mymap"), h2 = MapWriter.H2("cyclotron");
			Map pc = Open(h1), other = Open(custom), xbox = Open(h2);
			pc.CloseMap();
			other.CloseMap();
			xbox.CloseMap();
			File.Delete(h1);
			File.Delete(custom);
			File.Delete(h2);

			// Known file names are shown by their table names, for Halo 1 and Halo 2 alike, and an
			// unknown one stays as written in the header.
			Assert.Equal("Blood Gulch", pc.MapName);
			Assert.Equal("mymap", other.MapName);
			Assert.Equal("Ivory Tower", xbox.MapName);
			// TagClassLong gives the long form of the four-character class.
			Assert.Equal("scenario", pc.Tags[0].TagClassLong);
			Assert.Equal("render_model", xbox.Tags[0].TagClassLong);
		}

		[Fact]
		public void ReportsProgress()
		{
			string file = MapWriter.H1(7, "bloodgulch");
			Map map = new Map();
			int updates = 0;
			map.ProgressUpdated += delegate { updates++; };
			Assert.True(map.OpenMap(file));
			map.CloseMap();
			File.Delete(file);

			Assert.True(updates > 3);
			// Three tags give a maximum of 3.
			Assert.Equal(3, map.ProgressBarMaximum);
			Assert.False(map.ProgressBarInUse);
		}

		[Fact]
		public void FailsOnBadFiles()
		{
			string file = Path.GetTempFileName();
			// A file of 2048 zero bytes is not accepted as a map.
			File.WriteAllBytes(file, new byte[2048]);
			Map map = new Map(delegate(object sender, Map.OutputStringEventArgs e) { output += e.OutputText; });
			Assert.False(map.OpenMap(file));
			// Opening with FileShare.None throws if Map still holds the file after the failed
			// open.
			new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
			File.Delete(file);
			Assert.Contains("This is not a valid map file", output);

			file = MapWriter.H1(7, "bloodgulch");
			// Cutting the file at 2100 bytes keeps the header but loses most of the tag index and
			// all meta data.
			File.WriteAllBytes(file, File.ReadAllBytes(file).Take(2100).ToArray());
			Assert.False(map.OpenMap(file));
			new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
			File.Delete(file);

			// The file is now deleted, so this open fails, and only its messages are checked.
			output = "";
			Assert.False(map.OpenMap(file));
			Assert.EndsWith("Failed to open map file\r\n", output);
			Assert.False(map.ProgressBarInUse);
		}
	}
}

/*
 * Checks the number and string helpers of Functions on fixed inputs, then feeds ParseHashtableFile
 * a text table that mixes hex and decimal numbers, quoted strings, a U prefix, an include line, a
 * repeated key and a blank line, and checks the resulting entries.
 */
using System.Collections;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Tests that touch Data\ or MapDefaults run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarleTra.HEKPlus.HaloMapIO.Tests
{
	public class FunctionsTests
	{
		[Fact]
		public void ConversionHelpers()
		{
			// The first character goes in the highest byte, so 'h' (0x68) leads the value.
			Assert.Equal(0x68656164u, Functions.StringToUInt("head"));
			Assert.Equal("head", Functions.UIntToString(0x68656164));
			// Reading starts at index 1, past the 0xFF, and the bytes 78 56 34 12 are read little
			// endian as 0x12345678.
			Assert.Equal(0x12345678u, Functions.BytesToInt(new byte[] { 0xFF, 0x78, 0x56, 0x34, 0x12 }, 1));
			Assert.Equal(0x1234u, Functions.BytesToShort(new byte[] { 0xFF, 0xFF, 0x34, 0x12 }, 2));

			Hashtable ht = new Hashtable();
			ht.Add(1, "one");
			ht.Add(2, "two");
			// The lookup is by value and returns the matching key.
			Assert.Equal(2, Functions.GetHashKey(ht, "two"));

			BinaryReader br = new BinaryReader(new MemoryStream(Encoding.ASCII.GetBytes("xxabc\0def\0")));
			// Reading starts at position 2 and stops at the first NUL.
			Assert.Equal("abc", Functions.ReadString(ref br, 2));
		}

		[Fact]
		public void ParseHashtableFileRules()
		{
			// The include line names only the file, which is looked up in the Data folder beside
			// the program.
			string include = Path.Combine(Application.StartupPath, "Data", "IncludeTest.txt");
			File.WriteAllText(include, "\"included\", 0x1\r\n");
			try
			{
				string text = "0x10, 0x20\r\nU\"sky \", \"sky\"\r\n\"name\", 42\r\ninclude, \"IncludeTest.txt\"\r\n\"name\", \"later\"\r\n7, \"seven\"\r\n\r\n0, \"zero\"\r\n";
				Hashtable ht = Functions.ParseHashtableFile(new MemoryStream(Encoding.ASCII.GetBytes(text)));

				Assert.Equal(0x20u, ht[0x10u]);
				Assert.Equal("sky", ht[Functions.StringToUInt("sky ")]);
				// The later "name" line replaces 42.
				Assert.Equal("later", ht["name"]);
				Assert.Equal(1u, ht["included"]);
				Assert.Equal("seven", ht[7u]);
				Assert.Equal("zero", ht[0u]);
				// Six keys in all, because the blank line does not end parsing and the "0" line
				// after it is still read.
				Assert.Equal(6, ht.Count);
			}
			finally
			{
				File.Delete(include);
			}
		}
	}
}

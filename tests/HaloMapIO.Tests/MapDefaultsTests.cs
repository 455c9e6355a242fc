/*
 * Puts a Data.xml in place that names a table file which does not exist, then checks that
 * InitClass throws and leaves all four tables empty and Initialized false. The shipped XML is
 * restored afterwards.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace GarleTra.HEKPlus.HaloMapIO.Tests
{
	public class MapDefaultsTests
	{
		[Fact]
		public void MissingTableEmptiesAllTables()
		{
			string xml = Path.Combine(Application.StartupPath, "Data", "Data.xml");
			string shipped = File.ReadAllText(xml);
			try
			{
				File.WriteAllText(xml, "<DataInfo><TagTypes><Data Name=\"Missing.txt\" Type=\"H1\" /></TagTypes></DataInfo>");
				MapDefaults.Initialized = false;

				Exception e = Assert.Throws<Exception>(() => MapDefaults.InitClass());
				Assert.Contains("Does not exist", e.Message);
				Assert.Empty(MapDefaults.MapNames);
				Assert.Empty(MapDefaults.MapNamesH2);
				Assert.Empty(MapDefaults.TagTypes);
				Assert.Empty(MapDefaults.TagTypesH2);
				Assert.False(MapDefaults.Initialized);
			}
			finally
			{
				File.WriteAllText(xml, shipped);
				// Cleared again so that later tests load the restored XML.
				MapDefaults.Initialized = false;
			}
		}
	}
}

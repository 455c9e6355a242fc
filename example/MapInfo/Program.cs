using System;
using GarleTra.HEKPlus.HaloMapIO;

namespace MapInfo
{
	/// <summary>
	/// Example program: opens each map file named on the command line and lists its tags.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			foreach(string file in args)
			{
				Map map = new Map(delegate(object sender, Map.OutputStringEventArgs e) { Console.Write(e.OutputText); }, file);

				if(map.MapStream != null)
				{
					Console.WriteLine("Version: " + map.Version + ", map: " + map.MapName + ", tags: " + map.Tags.Length);
					foreach(Map.Tag tag in map.Tags)
					{
						Console.WriteLine(tag.TagClassLong + "\t" + tag.Path + "\t" + tag.MetaDataOffset);
					}
					map.CloseMap();
				}
			}
		}
	}
}

/*
 * Loads four static lookup tables from an XML index under the application's startup folder, once
 * per process. The reader walks the index, and MapNames and TagTypes sections set a subfolder and
 * a flag. Each Data element inside a section names a file, which Functions.ParseHashtableFile
 * turns into the H1 or H2 table for that section. Callers must call InitClass before reading the
 * tables. On any failure all four tables are reset to empty, the exception is rethrown, and
 * Initialized stays false.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Collections;

namespace GarleTra.HEKPlus.HaloMapIO
{
    public class MapDefaults
    {
        /// <summary>
        /// Set only after the whole index is read without error, so later InitClass calls return at
        /// once.
        /// </summary>
        public static bool Initialized = false;
        public static Hashtable MapNames;
        public static Hashtable MapNamesH2;
        public static Hashtable TagTypes;
        public static Hashtable TagTypesH2;

        /// <summary>
        /// The private constructor means the class is used only through its static members.
        /// </summary>
        private MapDefaults() { }

        public static void InitClass()
        {
            if (MapDefaults.Initialized)
                return;
            // try to open the xml file
            XmlTextReader reader = null;
            FileStream file = null;
            try
            {
                if (!(File.Exists(Application.StartupPath + @"\Data\Data.xml")))
                    throw new Exception(@"'Data\Data.xml' not found! Reinstall HEKPlus");

                reader = new XmlTextReader(Application.StartupPath + @"\Data\Data.xml");
                file = null;
                // Path relative to the startup folder where Data files are looked up; it gains one
                // subfolder on entering a section and goes back to "Data" on leaving it.
                string Folder = @"Data";
                // A DataInfo start tag must come before any Data element, and must appear
                // somewhere in the index for the load to succeed.
                bool DataElementFound = false;
                bool MapNamesFound = false;
                bool TagTypesFound = false;

                while (reader.Read())
                {
                    // Read visits start and end tags alike, so the cases use IsStartElement to
                    // tell entering a section from leaving it.
                    switch (reader.Name)
                    {
                            #region Structure
                        case "DataInfo":
                            if (!(reader.IsStartElement()))
                                break;
                            DataElementFound = true;
                            break;

                        case "MapNames":
                            if (reader.IsStartElement())
                            {
                                Folder += @"\Map Names";
                                MapNamesFound = true;
                            }
                            else
                            {
                                // The closing tag resets both the folder and the flag, so Data
                                // elements after this section no longer fill the map name tables.
                                Folder = @"Data";
                                MapNamesFound = false;
                            }
                            break;

                        case "TagTypes":
                            if (reader.IsStartElement())
                            {
                                Folder += @"\Tag Types";
                                TagTypesFound = true;
                            }
                            else
                            {
                                Folder = @"Data";
                                TagTypesFound = false;
                            }
                            break;

                            #endregion
                        // Example: <Data Name="x.txt" Type="H2"/> inside MapNames opens Data\Map
                        // Names\x.txt and fills MapNamesH2.
                        case "Data":
                            if (!(reader.IsStartElement()))
                                break;
                            if (!(DataElementFound))
                                throw new Exception(@"Invalid Data.XML format!");

                            if (!(File.Exists(Application.StartupPath + @"\" + Folder + @"\"
                                              + reader.GetAttribute("Name"))))
                                throw new Exception("'" + Folder + @"\" + reader.GetAttribute("Name") +
                                                    @"' Does not exist, yet it is referenced in Data.xml");

                            file = new FileStream(Application.StartupPath + @"\" + Folder + @"\" + reader.GetAttribute("Name"), FileMode.Open, FileAccess.Read);

                            // MapNames is checked first, so it wins if both flags are set; a Type
                            // other than H1 or H2 opens the file but parses nothing.
                            if (MapNamesFound)
                                switch (reader.GetAttribute("Type"))
                                {
                                    case "H1":
                                        MapNames = Functions.ParseHashtableFile(file);
                                        break;
                                    case "H2":
                                        MapNamesH2 = Functions.ParseHashtableFile(file);
                                        break;
                                }
                            else if (TagTypesFound)
                                switch (reader.GetAttribute("Type"))
                                {
                                    case "H1":
                                        TagTypes = Functions.ParseHashtableFile(file);
                                        break;
                                    case "H2":
                                        TagTypesH2 = Functions.ParseHashtableFile(file);
                                        break;
                                }

                            break;
                    }
                }
                // A well-formed index that lacks a DataInfo start tag is still rejected here.
                if (!DataElementFound)
                    throw new Exception("Incorrect format for Data\\Data.xml, Reinstall HEKPlus");
                MapDefaults.Initialized = true;
            }
            catch (Exception ex)
            {
                // Any table already loaded is replaced, so callers see empty tables rather than
                // partial data.
                MapNames = new Hashtable();
                MapNamesH2 = new Hashtable();
                TagTypes = new Hashtable();
                TagTypesH2 = new Hashtable();
                throw ex;
            }
            finally
            {
                // Runs on success and on failure, closing the index reader and the data file.
                if (reader != null)
                    reader.Close();
                if (file != null)
                    file.Close();
            }
        }
    }
}

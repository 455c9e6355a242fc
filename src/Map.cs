using System;
using System.Collections;
using System.IO;

namespace GarleTra.HEKPlus.HaloMapIO
{
	/// <summary>
	/// Map class
	/// </summary>
	public class Map
	{
		#region declarations
		/// <summary>
		/// Map index header structure, use to describe a tags index in the map file.
		/// </summary>
		public struct IndexHeaderStruct
		{
			/// <summary>
			/// Version of map currently open.
			/// </summary>
			public MapVersion Version;

			/// <summary>
			/// 32 bit pointer to the base address of the index header.
			/// </summary>
			public uint base_address;

			/// <summary>
			/// 32 bit pointer to the second base address of the index header.
			/// </summary>
			public uint h2_second_base_address;

			/// <summary>
			/// 32 bit integer containing the index ID of the first tag.
			/// </summary>
			public uint starting_id;

			/// <summary>
			/// Index ID of the scnr tag in a halo 2 map
			/// </summary>
			public uint h2_scnr_id;

			/// <summary>
			/// 32 bit integer of unknown value.
			/// </summary>
			public int unknown2;

			/// <summary>
			/// 32 bit integer of unknown value.
			/// </summary>
			public int unknown3;

			/// <summary>
			/// 32 bit integer containing the number of tags in the index.
			/// </summary>
			public int tagcount;

			/// <summary>
			/// 4 byte unsigned integer containing the number of items in the vertex table.
			/// </summary>
			public uint vertex_object_count;

			/// <summary>
			/// 4 byte unsigned integer containing the number of items in the index table.
			/// </summary>
			public uint indeces_object_count;
			
			/// <summary>
			/// 4 byte unsigned integer giving the location of the vertex table from the index header base address.
			/// </summary>
			public uint vertex_offset;

			/// <summary>
			/// 4 byte unsigned integer giving the location of the index table from the index header base address.
			/// </summary>
			public uint indeces_offset;

			/// <summary>
			/// 4 byte unsigned integer giving the location of the first tag from the index header base address.
			/// </summary>
			public uint tagstart;

			/// <summary>
			/// A 4 byte integer. 
			/// </summary>
			public int h2_tagtype_count;

			/// <summary>
			/// Returns the real base address of the Index Header.
			/// </summary>
			public uint BaseAddress
			{ 
				// Subtracts the byte count ReadStruct consumes for the same version: 40 for HaloPC
				// and HaloCE, 32 for Halo2Xbox, and 36 for the rest.
				get
				{ 
					if(Version == MapVersion.HaloPC || Version == MapVersion.HaloCE)
					{
						return base_address - 40; 
					}
					else if(Version == MapVersion.Halo2Xbox)
					{
						return base_address - 32;
					}
					else
					{
						return base_address - 36; 
					}				
				}
			}

			/// <summary>
			/// Reads the index header structure from the stream.
			/// </summary>
			/// <param name="bs">Binary reader of map file.</param>
			/// <param name="v">Version of map currently open.</param>
			public void ReadStruct(ref BinaryReader bs, MapVersion v)
			{
				// Fields are read in file order. The stream must sit at the start of the index
				// header and is left just past it.
				Version = v;

				base_address = bs.ReadUInt32();

				if(Version == MapVersion.Halo2Xbox)
				{
					h2_tagtype_count = bs.ReadInt32();
					h2_second_base_address = bs.ReadUInt32();
					h2_scnr_id = bs.ReadUInt32();
					starting_id = bs.ReadUInt32();
					// A 4-byte field here is skipped without being stored.
					bs.ReadInt32();
					tagcount = bs.ReadInt32();
					tagstart = bs.ReadUInt32();
				}
				else
				{
					starting_id = bs.ReadUInt32();
					unknown2 = bs.ReadInt32();
					tagcount = bs.ReadInt32();
					vertex_object_count = bs.ReadUInt32();
					vertex_offset = bs.ReadUInt32();
					indeces_object_count = bs.ReadUInt32();
					indeces_offset = bs.ReadUInt32();

					// Only HaloPC and HaloCE headers carry this field, which moves the header size
					// from 36 to 40 bytes.
					if(Version == MapVersion.HaloPC || Version == MapVersion.HaloCE)
					{
						unknown3 = bs.ReadInt32();
					}

					tagstart = bs.ReadUInt32();
				}
			}
		}

		/// <summary>
		/// File header structure, describes the section of map file before the decompressed tag section.
		/// </summary>
		public struct FileHeaderStruct
		{
			/// <summary>
			/// Raw Structure, contains raw data from the map file.
			/// </summary>
			public struct RawStruct
			{
				/// <summary>
				/// 4 byte unsigned integer containing the maps file signature, always 'head' (0x68656164).
				/// </summary>
				public uint header;
		
				/// <summary>
				/// 4 byte integer containing the map version ID.
				/// </summary>
				public int id;

				/// <summary>
				/// 4 byte integer containing the map version numer.
				/// </summary>
				public int version;
	
				/// <summary>
				/// 4 byte unsigned integer giving the size of the file when decompressed. Oddly, the 2 size fields always report a size greater than the files actual size, by about 250KB. 
				/// </summary>
				public uint decomp_len;
				/// <summary>
				/// A 4 byte integer. Do not know its purpose.
				/// </summary>
				public int zeros;
				/// <summary>
				/// 4 byte unsigned integer giving the base address of the index header section of the map file.
				/// </summary>
				public uint offset_to_index_decomp;
				/// <summary>
				/// 4 byte unsigned integer giving the base of the meta data section of the map file.
				/// </summary>
				public uint offset_to_meta;
				/// <summary>
				/// The map file name.
				/// </summary>
				public char[] name;
				/// <summary>
				/// String giving the date and time of the maps compilation.
				/// </summary>
				public char[] builddate;
				/// <summary>
				/// String containing the scenario path if map is Halo 2.
				/// </summary>
				public char[] h2_scnrstring;
				/// <summary>
				/// 4 byte integer containing the map type.
				/// </summary>
				public int maptype;
				/// <summary>
				/// A 4 byte integer. Do not know the purpose.
				/// </summary>
				public int unknown3;
				public int mapinfoTagID;
				/// <summary>
				/// 484 empty 4 byte ints.
				/// </summary>
				public int[] empty_ints;
				/// <summary>
				/// A 4 byte unsigned integer with a value of `foot` (0x666F6F74)
				/// </summary>
				public uint footer;

				public int hasInfo;

				/// <summary>
				/// Absolute file offset where Halo2Xbox tag paths begin. OpenMap reads them back to
				/// back from here.
				/// </summary>
				public uint h2_stringoffset;

				public uint h2_encrypt_sig;
			}

			/// <summary>
			/// File header.
			/// </summary>
			public RawStruct Raw;

			/// <summary>
			/// Returns the name of the map as a string.
			/// </summary>
			/// <returns>Map name.</returns>
			public string MapName()
			{
				string str = new string(this.Raw.name);
				// Zero chars padding the fixed-width name are trimmed from both ends.
				return str.Trim((Convert.ToChar(0)));
			}
			
			/// <summary>
			/// Returns the map version ID.
			/// </summary>
			/// <returns>Map version ID.</returns>
			public int MapVersion()
			{ return this.Raw.version; }

			public uint MetaOffset()
			{
				// For Halo2Xbox, OpenMap treats this sum as the file position that the first tag's
				// meta pointer maps to.
				return Raw.offset_to_meta + Raw.offset_to_index_decomp;
			}

			/// <summary>
			/// Reads the file header structure from the stream.
			/// </summary>
			/// <param name="bs">Binary reader of map file.</param>
			public void ReadStruct(ref BinaryReader bs)
			{
				// Only the non-version-8 branch fills empty_ints.
				Raw.builddate = new char[32];
				Raw.empty_ints = new int[484];

				Raw.header = bs.ReadUInt32();
				Raw.version = bs.ReadInt32();
				Raw.decomp_len = bs.ReadUInt32();
				Raw.zeros = bs.ReadInt32();
				Raw.offset_to_index_decomp = bs.ReadUInt32();
				Raw.offset_to_meta = bs.ReadUInt32();

				// Version 8 fields sit at fixed absolute offsets, so each is reached by seeking.
				// The footer is then read at byte 724.
				if(Raw.version == 8)
				{ 
					bs.BaseStream.Seek(288, SeekOrigin.Begin);
					Raw.builddate = bs.ReadChars(32);
					Raw.maptype = bs.ReadInt32();

					bs.BaseStream.Seek(408, SeekOrigin.Begin);
					Raw.name = bs.ReadChars(36);

					Raw.h2_scnrstring = bs.ReadChars(260);
						
					bs.BaseStream.Seek(708, SeekOrigin.Begin);
					Raw.h2_stringoffset = bs.ReadUInt32();

					bs.BaseStream.Seek(720, SeekOrigin.Begin);
					Raw.h2_encrypt_sig = bs.ReadUInt32();

				}
				else
				{
					// The layout is 24 bytes of fields, 8 skipped, name 32, build date 32, three
					// ints, 484 ints and the footer. It ends at byte 2048 (24+8+32+32+12+1936+4).
					bs.BaseStream.Seek(8, SeekOrigin.Current);
					// These sequential positions hold only while each char decodes from a single
					// byte.
					Raw.name = bs.ReadChars(32);

					Raw.builddate = bs.ReadChars(32);
					
					Raw.maptype = bs.ReadInt32();
					Raw.id = bs.ReadInt32();

					Raw.unknown3 = bs.ReadInt32();

					for(int i=0;i<Raw.empty_ints.Length;i++)
					{
						Raw.empty_ints[i] = bs.ReadInt32();
					}
				}
				
				Raw.footer = bs.ReadUInt32();
			}
		}

		/// <summary>
		/// Structure of a single tag.
		/// </summary>
		public struct Tag
		{
			/// <summary>
			/// Raw Structure, contains raw data from the map file.
			/// </summary>
			public struct RAW_STRUCT
			{
				/// <summary>
				/// Array of unsigned integers. Contains encoded tag class, and tag group.
				/// </summary>
				public uint[] tagclass;
				/// <summary>
				/// 4 byte unsinged integer. Contains the tags id used in indexed referencing in meta fields.
				/// </summary>
				public uint id;
				/// <summary>
				/// 4 byte unsinged integer. Offset from index header of tags path.
				/// </summary>
				public uint stringoffset;
				/// <summary>
				/// 4 byte unsinged integer. Offset from index header of tags meta data.
				/// </summary>
				public uint offset;
				/// <summary>
				/// 4 byte integer. Length of the raw data inside a tags meta data.
				/// </summary>
				public int rawdatainmap;

				/// <summary>
				/// For Halo2Xbox, the size read from the tag entry; -1 for other versions. The scnr
				/// pass in OpenMap may overwrite it for tags it references.
				/// </summary>
				public int h2_metasize;
				/// <summary>
				/// 4 byte integer. Unknown purpose.
				/// </summary>
				public int zero;
			}

			/// <summary>
			/// Raw Structure, contains raw data from the map file.
			/// </summary>
			public RAW_STRUCT Raw;

			/// <summary>
			/// Version of map currently open.
			/// </summary>
			public MapVersion Version;

			/// <summary>
			/// Path of the tag as a string.
			/// </summary>
			public string Path;

			/// <summary>
			/// 4 byte unsigned integer giving the tag class.
			/// </summary>
			public uint TagClass;

			/// <summary>
			/// Offset of tag in map file.
			/// </summary>
			public uint Offset;

			/// <summary>
			/// 4 byte unsigned integer giving the true meta data offset.
			/// </summary>
			public uint MetaDataOffset;

			/// <summary>
			/// 4 byte unsigned integer giving the index header offset of the name of tag as a string.
			/// </summary>
			public uint PathOffset;

			/// <summary>
			/// 4 byte unsigned integer giving the subtraction value which tag_data references need to get the actual reference to a tag in the map.
			/// </summary>
			public uint BspBaseAddress;

			/// <summary>
			/// Returns the tag type as a string.
			/// </summary>
			public string TagClassLong
			{
				get
				{
					// Both tables are keyed by the uint class code. The result is null when the
					// class is not listed.
					if(Version == MapVersion.Halo2Xbox)
					{
						return (string)Functions.GetHashValue(MapDefaults.TagTypesH2, TagClass);
					}

					return (string)Functions.GetHashValue(MapDefaults.TagTypes, TagClass);
				}
			}

			/// <summary>
			/// Returns the tag name as a string.
			/// </summary>
			public string TagName
			{
				get
				{		
					// The text after the last backslash, or the whole path when it has none. For
					// example, "a\b\c" gives "c".
					return Path.Remove(0, Path.LastIndexOf("\\")+1);
				}
			}

			/// <summary>
			/// Reads the tag strcuture from the stream.
			/// </summary>
			/// <param name="bs">Binary reader of map file.</param>
			/// <param name="ba">Index header base address.</param>
			public void ReadStruct(ref BinaryReader bs, uint ba, MapVersion v)
			{
				Version = v;

				// The entry's own position, taken before any field is read.
				Offset = (uint)bs.BaseStream.Position;

				if(Version == MapVersion.Halo2Xbox)
				{
					// Halo2Xbox entries are 16 bytes: class, id, meta pointer and size. The two
					// unused class slots are filled with uint.MaxValue.
					Raw.tagclass = new uint[3];
					Raw.tagclass[0] = bs.ReadUInt32();
					Raw.tagclass[1] = Raw.tagclass[2] = uint.MaxValue;

					Raw.id = bs.ReadUInt32();
					Raw.offset = bs.ReadUInt32();

					Raw.h2_metasize = bs.ReadInt32();

					TagClass = Raw.tagclass[0];
					// Still an in-file pointer here. OpenMap subtracts its base address once all
					// entries are read.
					MetaDataOffset = Raw.offset;
				}
				else
				{
					// Other versions use 32-byte entries: three class words, id, path pointer,
					// meta pointer and two ints.
					Raw.tagclass = new uint[3];
					for(int i=0;i<3;i++)
					{
						Raw.tagclass[i] = bs.ReadUInt32();
					}

					Raw.id = bs.ReadUInt32();
					Raw.stringoffset = bs.ReadUInt32();
					Raw.offset = bs.ReadUInt32();
					Raw.rawdatainmap = bs.ReadInt32();
					Raw.zero = bs.ReadInt32();
					Raw.h2_metasize = -1;

					// The uint subtraction wraps when offset is below ba. For example, 0x100 -
					// 0x200 gives 0xFFFFFF00, which is -256 as an int and is clamped to 0 below.
					// Any result of 2^31 or more is clamped too.
					MetaDataOffset = Raw.offset - ba;
					PathOffset = Raw.stringoffset - ba;
					TagClass = Raw.tagclass[0];

					if((int)MetaDataOffset < 0)
					{
						MetaDataOffset = 0;
					}
				}
			}
		}

		//--------------->
		//Public Variables
		//--------------->
		public bool ProgressBarInUse = false;

		/// <summary>
		/// Map base address.
		/// </summary>
		public uint BaseAddress;

		/// <summary>
		/// Map File header.
		/// </summary>
		public FileHeaderStruct FileHeader;

		/// <summary>
		/// Map index header.
		/// </summary>
		public IndexHeaderStruct IndexHeader;

		/// <summary>
		/// Map tags.
		/// </summary>
		public Tag[] Tags;

		/// <summary>
		/// Map file stream.
		/// </summary>
		public FileStream MapStream;
		/// <summary>
		/// Version of map currently open.
		/// </summary>
		public MapVersion Version;
		/// <summary>
		/// Status Message.
		/// </summary>
		private string statusString;

		//------------------->
		//Progress bar stuffs
		//------------------->
		/// <summary>
		/// Progress bar maximum value.
		/// </summary>
		private int progressBarMaximum;
		/// <summary>
		/// Progress bar minimum value.
		/// </summary>
		private int progressBarMinimum;
		/// <summary>
		/// Progress bar current value.
		/// </summary>
		private int progressBarValue;
		/// <summary>
		/// Set true once OpenMap reaches the path phase, where each ProgressUpdated event stands
		/// for one tag.
		/// </summary>
		private bool progressBarStep;

		private string fn;

		/// <summary>
		/// Keys are boxed int tag indices and values are boxed uint tag ids.
		/// </summary>
		public Hashtable TagIndexIDs;
		public string OutputString;

		//------------------->
		//Event handlers
		//------------------->
		/// <summary>
		/// Event handler for text output.
		/// </summary>
		private OutputStringEventHandler OutputEvent;
		/// <summary>
		/// Event handler for progress bar updates.
		/// </summary>
		private EventHandler ProgressUpdateEvent;
		/// <summary>
		/// Event handler for status bar updates.
		/// </summary>
		private EventHandler StatusUpdateEvent;

		#endregion

		#region Constructors
		public Map()
		{
			MapDefaults.InitClass();
		}

		public Map(OutputStringEventHandler oe)
		{
			this.OutputEvent += oe;
			MapDefaults.InitClass();
		}

		/// <summary>
		/// OpenMap's result is not kept. After a failed open, MapStream is null. With no output
		/// handler attached, no message is seen.
		/// </summary>
		public Map(string filename)
		{
			MapDefaults.InitClass();
			OpenMap(filename);
		}

		/// <summary>
		/// The handler is attached before OpenMap so it receives the load messages.
		/// </summary>
		public Map(OutputStringEventHandler oe, string filename)
		{
			this.OutputEvent += oe;
			MapDefaults.InitClass();
			OpenMap(filename);
		}
		#endregion
		
		#region Events
		/// <summary>
		/// Event handler for text output.
		/// </summary>
		public event OutputStringEventHandler Output
		{
			add
			{
				this.OutputEvent +=value;
			}
			remove
			{
				this.OutputEvent -= value;
			}
		}

		/// <summary>
		/// Function to fire output event.
		/// </summary>
		/// <param name="e">Output event.</param>
		protected virtual void OnOutput(OutputStringEventArgs e)
		{
			// No event is raised when nothing is subscribed.
			if(this.OutputEvent != null)
			{
				this.OutputEvent(this, e);
			}
		}
		
		public class OutputStringEventArgs : EventArgs
		{
			public string OutputText;

			public OutputStringEventArgs(string str)
			{
				OutputText = str;
			}
		}
		
		public delegate void OutputStringEventHandler(object sender, OutputStringEventArgs e);

		/// <summary>
		/// Event handler for progress bar updates.
		/// </summary>
		public event EventHandler ProgressUpdated
		{
			add
			{
				ProgressUpdateEvent += value;
			}
			remove
			{
				ProgressUpdateEvent -= value;
			}
		}

		/// <summary>
		/// Function to fire progress updated event.
		/// </summary>
		/// <param name="e">ProgressUpdated event.</param>
		public void OnProgressUpdated(EventArgs e)
		{
			if(this.ProgressUpdateEvent != null)
			{
				this.ProgressUpdateEvent(this, e);
			}
		}

		/// <summary>
		/// Event handler for status bar updates.
		/// </summary>
		public event EventHandler StatusUpdated
		{
			add
			{
				StatusUpdateEvent += value;
			}
			remove
			{
				StatusUpdateEvent -= value;
			}
		}

		/// <summary>
		/// Function to fire status updated event.
		/// </summary>
		/// <param name="e">StatusUpdated event.</param>
		public void OnStatusUpdated(EventArgs e)
		{
			if(this.StatusUpdateEvent != null)
			{
				this.StatusUpdateEvent(this, e);
			}
		}
		#endregion

		#region map loading and unloading
		/// <summary>
		/// Opens and reads a halo map file.
		/// </summary>
		/// <param name="filename">Map file to open.</param>
		/// <returns>true = success, false = failure.</returns>
		public bool OpenMap(string filename)
		{
			// Set before the try, so Filename names the last attempted file even when loading
			// fails. The timer is created outside the try, so a missing performance counter throws
			// to the caller instead of returning false.
			fn = filename;
			Functions.HiPerfTimer timer = new Functions.HiPerfTimer();

			try
			{	
				timer.Start();

				//initialise progress and status bars
				progressBarMaximum = 0;
				progressBarMinimum = 0;
				progressBarValue = 0;
				this.ProgressBarInUse = true;
				this.progressBarStep = false;
				this.OnProgressUpdated(new EventArgs());

				statusString = "Reading Map";
				this.OnStatusUpdated(new EventArgs());				

				//open the map file
				MapStream = new FileStream(filename, FileMode.Open, FileAccess.ReadWrite);
				// MapStream is opened read-write, so a read-only or locked file fails the load.
				// This reader's default UTF-8 decoding governs ReadChars.
				BinaryReader BinRead = new BinaryReader(MapStream);

				//read map file header
				FileHeader.ReadStruct(ref BinRead);

				// An id matching no case leaves Version at its previous value.
				int mapId = FileHeader.MapVersion();
				switch(mapId)
				{
					case (int)MapVersion.HaloXbox:
						Version = MapVersion.HaloXbox;
						break;
					case (int)MapVersion.HaloCE:
						Version = MapVersion.HaloCE;
						break;
					case (int)MapVersion.HaloPC:
						Version = MapVersion.HaloPC;
						break;
					case (int)MapVersion.Halo2Xbox:
						Version = MapVersion.Halo2Xbox;
						break;
				}
					
				this.OnOutput(new OutputStringEventArgs("Game Version:\r\nMapVersion." + Version.ToString() + "\r\n"));
				
				// The signature must equal "head" as packed by StringToUInt.
				if(this.FileHeader.Raw.header != Functions.StringToUInt("head"))
				{
					this.OnOutput(new OutputStringEventArgs("This is not a valid map file\r\n\r\n" +
						"Failed to open map file\r\n"));
					// Closes and drops the stream, the same cleanup as the catch block.
					this.CloseMap();
					MapStream = null;
					this.ProgressBarInUse = false;
					this.OnProgressUpdated(new EventArgs());
					statusString = "";
					this.OnStatusUpdated(new EventArgs());
					return false;
				}

				//seek to and read the index header
				BinRead.BaseStream.Seek(FileHeader.Raw.offset_to_index_decomp, SeekOrigin.Begin);
				IndexHeader.ReadStruct(ref BinRead, Version);

				this.OnOutput(new OutputStringEventArgs("Index Header Offset:" + FileHeader.Raw.offset_to_index_decomp + "\r\n"));

				// Converts in-file pointers to file offsets by subtraction. For example, a header
				// with real base 0x5000 at file offset 0x800 gives 0x4800, so pointer 0x5000 maps
				// back to 0x800.
				BaseAddress = IndexHeader.BaseAddress - FileHeader.Raw.offset_to_index_decomp;

				this.OnOutput(new Map.OutputStringEventArgs("-----\r\n"+
					"Opening map:           " + FileHeader.MapName() +
					"\r\nIngame Map Name:       " + MapName +
					"\r\nTag Count:             " + IndexHeader.tagcount.ToString() +
					"\r\n-----" + "\r\n"));

				if(this.Version == MapVersion.Halo2Xbox)
				{
					// Relative to the position just after the 32-byte Halo2Xbox index header. Tag
					// entries start at the resulting position.
					BinRead.BaseStream.Seek(IndexHeader.h2_second_base_address - IndexHeader.base_address, SeekOrigin.Current);
				}
				
				//for each tag, read the tag structure, and save the tags id and index ID into the hashtable TagIndexIDs
				if(IndexHeader.tagcount < 0 || IndexHeader.tagcount > MapStream.Length / 16)
				{
					// 16 bytes is the smallest tag entry, so a larger count cannot fit in the
					// file. This check also bounds the array allocation below.
					throw new InvalidDataException("Invalid tag count: " + IndexHeader.tagcount.ToString());
				}

				Tags = new Tag[IndexHeader.tagcount];
				TagIndexIDs = new Hashtable(IndexHeader.tagcount);
				for(int i=0;i<IndexHeader.tagcount;i++)
				{
					Tags[i].ReadStruct(ref BinRead, BaseAddress, Version);
					// The index is the key and the id the value, so TagIndexFromID searches
					// values.
					TagIndexIDs.Add(i, Tags[i].Raw.id);
				}

				//if we're dealing with halo 2, we need to do somethings differently
				if(Version == MapVersion.Halo2Xbox)
				{
					//the base address is the tags meta data offset, which is only stored in dealing with halo 2
					BaseAddress = Tags[0].Raw.offset - FileHeader.MetaOffset();

					//subtract the base address from all the tags absolute meta data offsets
					for(int i=0;i<Tags.Length;i++)
					{
						// The Halo2Xbox base comes from the first tag, whose meta pointer is taken
						// to map to MetaOffset(). With zero tags, Tags[0] throws and the load
						// fails. After this loop, every MetaDataOffset is a file offset.
						Tags[i].MetaDataOffset -= BaseAddress;
					}
				}

				//for scenario tags - find the bsp meta sections we want, and set the bsp base
				//addresses of the appropriate tags
				if(Version == MapVersion.Halo2Xbox)
				{
					for(int i=0;i<Tags.Length;i++)
					{
						if(Tags[i].TagClass == Functions.StringToUInt("scnr"))
						{
							// The bsp reference count and pointer lie at byte 528 of the scnr meta
							// data. The pointer is made a file offset by subtracting BaseAddress.
							MapStream.Position = Tags[i].MetaDataOffset;
							MapStream.Seek(528, SeekOrigin.Current);

							uint Num = BinRead.ReadUInt32();
							uint Offset = BinRead.ReadUInt32() - BaseAddress;

							MapStream.Position = Offset;

							uint BspReferencesStart = (uint)MapStream.Position;

							for(int x=0;x<Num;x++)
							{
								// Records are 68 bytes, and only the first 24 are read: start,
								// end, 12 skipped bytes, then the tag id at byte 20. Start gains
								// 16 and end loses 16 before being stored.
								uint offsetStart = BinRead.ReadUInt32() + 16;
								int offsetEnd = BinRead.ReadInt32() - 16;

								MapStream.Seek(12, SeekOrigin.Current);

								uint structbspid = BinRead.ReadUInt32();
								int TagIndex = this.TagIndexFromID(structbspid);

								// Ids with no matching tag are skipped.
								if(TagIndex >= 0)
								{
									Tags[TagIndex].MetaDataOffset = offsetStart;
									Tags[TagIndex].Raw.h2_metasize = offsetEnd;
								}

								// The position is reset from the record start, so each record's
								// unread 44 bytes are stepped over.
								BspReferencesStart += 68;
								MapStream.Position = BspReferencesStart;
							}
						}
					}
				}
				else
				{
					for(int i=0;i<Tags.Length;i++)
					{
						if(Tags[i].TagClass == Functions.StringToUInt("scnr"))
						{
							MapStream.Position = Tags[i].MetaDataOffset;
							
							// For other versions, the count and pointer sit at byte 1444 of the
							// scnr meta data.
							MapStream.Seek(1444, SeekOrigin.Current);

							uint Num = BinRead.ReadUInt32();
							uint Offset = BinRead.ReadUInt32() - BaseAddress;

							MapStream.Position = Offset;

							uint[] bspreference = new uint[8];
							uint BspReferencesStart = (uint)MapStream.Position;

							for(int x=0;x<Num;x++)
							{
								for(int y=0;y<bspreference.Length;y++)
								{
									// Each record is eight uints, 32 bytes. Only the first, used
									// as a file position, and the last, the tag id, are used.
									bspreference[y] = BinRead.ReadUInt32();
								}

								uint offset1 = bspreference[0];
								uint structbspid = bspreference[7];

								int TagIndex = this.TagIndexFromID(structbspid);

								// offset1 is used as read, without subtracting BaseAddress.
								MapStream.Position = offset1;

								uint[] temp = new uint[3];
								for(int y=0;y<temp.Length;y++)
								{
									temp[y] = BinRead.ReadUInt32();
								}

								if(TagIndex >= 0)
								{
									// BspBaseAddress is chosen so the chosen pointer minus it
									// equals offset1 + 24. For example, offset1 0x1000 and temp[2]
									// 0x1800 give 0x7E8, and MetaDataOffset becomes temp[0] -
									// temp[2]. When temp[2] is zero, temp[0] is used and
									// MetaDataOffset stays offset1 + 24.
									Tags[TagIndex].MetaDataOffset = offset1 + 24;
									
									if(temp[2] > 0)
									{
										Tags[TagIndex].BspBaseAddress = temp[2] - offset1 - 24;
										Tags[TagIndex].MetaDataOffset = temp[0] - temp[2];
									}
									else
									{
										Tags[TagIndex].BspBaseAddress = temp[0] - offset1 - 24;
									}
								}

								// Reading at offset1 moved the stream, so the next record is
								// reached from the saved start.
								BspReferencesStart += 32;
								MapStream.Position = BspReferencesStart;
							}
						}
					}
				}
				
				//update progress bar
				progressBarMaximum = IndexHeader.tagcount;
				progressBarValue = 0;
				this.ProgressBarInUse = true;
				this.OnProgressUpdated(new EventArgs());

				//update status bar
				statusString = "Reading Map";
				this.OnStatusUpdated(new EventArgs());

				// progressBarValue is not advanced in this class. While this flag is true, each
				// event stands for one tag path.
				progressBarStep = true;

				//read tags paths
				if(Version == MapVersion.Halo2Xbox)
				{
					// Halo2Xbox paths are stored back to back in tag order. Each read leaves the
					// stream where the next path begins.
					uint offsetContinued = this.FileHeader.Raw.h2_stringoffset;
					for(int i=0;i<IndexHeader.tagcount;i++)
					{
						Tags[i].Path = Functions.ReadString(ref BinRead, offsetContinued);
						offsetContinued = (uint)BinRead.BaseStream.Position;
						this.OnProgressUpdated(new EventArgs());
					}
				}
				else
				{	
					for(int i=0;i<IndexHeader.tagcount;i++)
					{
						// Other versions locate each path by its own offset.
						Tags[i].Path = Functions.ReadString(ref BinRead, Tags[i].PathOffset);
						this.OnProgressUpdated(new EventArgs());
					}
				}

				this.ProgressBarInUse = false;
				this.OnProgressUpdated(new EventArgs());

				statusString = "";
				this.OnStatusUpdated(new EventArgs());

				timer.Stop();
				this.OnOutput(new OutputStringEventArgs("Time Taken: " + timer.Duration +
					" seconds\r\n" + "\r\n"));

				return true;				
			}
			catch(Exception x)
			{
				// Any failure, including invalid data, closes and drops the stream and reports the
				// message and any inner message. Tags, TagIndexIDs and the headers keep whatever
				// was read before the failure.
				timer.Stop();

				this.ProgressBarInUse = false;
				this.OnProgressUpdated(new EventArgs());

				this.CloseMap();
				this.MapStream = null;
				statusString = "";
				this.OnStatusUpdated(new EventArgs());				

				this.OnOutput(new OutputStringEventArgs(x.Message + "\r\n" +
					((x.InnerException != null) ? x.InnerException.Message : "") + "\r\n\r\n" +
					"Failed to open map file\r\n"));
				
				return false;
			}
		}

		/// <summary>
		/// Closes the opened map file stream.
		/// </summary>
		public void CloseMap()
		{
			// MapStream stays set here. OpenMap nulls it itself after closing.
			if(this.MapStream != null)
			{
				this.MapStream.Close();
			}
		}
		#endregion

		#region Map Info
		/// <summary>
		/// Returns the index of the tag with the given tag id.
		/// </summary>
		/// <param name="id">Tag id.</param>
		/// <returns>Tag index, or -1 if no tag has the given id.</returns>
		public int TagIndexFromID(uint id)
		{
			// The id must be a uint to match the stored values, and both lookups scan linearly.
			// TagIndexIDs is null until OpenMap reaches the tag read, and then this throws.
			if(!this.TagIndexIDs.ContainsValue(id))
			{ return -1; }

			return (int)Functions.GetHashKey(this.TagIndexIDs, id);
		}

		/// <summary>
		/// Returns the ingame map name.
		/// </summary>
		public string MapName
		{
			get
			{
				string str;

				if(this.Version == MapVersion.Halo2Xbox)
				{
					// Looked up by the trimmed header name, falling back to that name when the
					// table has no entry.
					str = (string)Functions.GetHashValue(MapDefaults.MapNamesH2, FileHeader.MapName());
				}
				else
				{
					str = (string)Functions.GetHashValue(MapDefaults.MapNames, FileHeader.MapName());
				}

				if(str != null)
				{ return str; }
				else
				{ return FileHeader.MapName(); }
			}
		}

		/// <summary>
		/// Returns the total length of the map file.
		/// </summary>
		public uint TotalMapSize
		{
			get
			{
				// Throws once the stream has been closed.
				return (uint)this.MapStream.Length;
			}
		}

		/// <summary>
		/// Returns the map file name.
		/// </summary>
		public string Filename
		{
			get
			{
				return fn;
			}
		}
		#endregion

		#region progress and status bars
		/// <summary>
		/// Maximum value of progress bar.
		/// </summary>
		public int ProgressBarMaximum
		{ get { return this.progressBarMaximum; } }
		/// <summary>
		/// Minimum value of progress bar.
		/// </summary>
		public int ProgressBarMinimum
		{ get { return this.progressBarMinimum; } }
		/// <summary>
		/// Current value of progress bar.
		/// </summary>
		public int ProgressBarValue
		{ get { return this.progressBarValue; } }
		/// <summary>
		/// True -> Progress bar has stepped.
		/// </summary>
		public bool ProgressBarStep
		{ get { return this.progressBarStep; } }
		/// <summary>
		/// String value of status bar.
		/// </summary>
		public string StatusString
		{ get { return this.statusString; } }
		#endregion

		/// <summary>
		/// Closes the stream if the owner never called CloseMap.
		/// </summary>
		~Map()
		{
			this.CloseMap();
		}
	}
}

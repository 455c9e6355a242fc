using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GarleTra.HEKPlus.HaloMapIO
{
	/// <summary>
	/// Shared helpers for reading map data. Every public method is static and keeps no state
	/// between calls.
	/// </summary>
	public class Functions
	{
		/// <summary>
		/// Wall-clock timer over the Windows performance counter. Call Start, then Stop, then read
		/// Duration.
		/// </summary>
		internal class HiPerfTimer
		{
			private long startTime, stopTime;
			private long freq;
     
			// Constructor
			public HiPerfTimer()
			{
				startTime = 0;
				stopTime  = 0;
         
				// The counter frequency is read once here. A false return means the counter is
				// unavailable, and construction throws.
				if (QueryPerformanceFrequency(out freq) == false) 
				{
					// high-performance counter not supported
					throw new Win32Exception();
				}
			}

			// Start the timer
			public void Start()
			{
				// lets do the waiting threads there work
				Thread.Sleep(0);
        
				QueryPerformanceCounter(out startTime);
			}

			// Stop the timer
			public void Stop()
			{
				QueryPerformanceCounter(out stopTime);
			}

			// Returns the duration of the timer (in seconds)
			public double Duration
			{
				get
				{
					// Counter ticks divided by ticks per second. For example, a difference of
					// 25,000,000 at a frequency of 10,000,000 gives 2.5 seconds. Until Stop is
					// called, stopTime is still 0.
					return (double) (stopTime - startTime) / freq;
				}
			}

			[DllImport("Kernel32.dll")]
			private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);
 
			[DllImport("Kernel32.dll")]
			private static extern bool QueryPerformanceFrequency(out long lpFrequency);
		}

		/// <summary>
		/// One frame of the include stack: the open stream, how many lines of it have been
		/// consumed, and the file that included it. Parent is null for the caller's stream.
		/// </summary>
		private class HashTableParseStream
		{
			public Stream HashTableStream;
			/// <summary>
			/// Lets reading resume after an include. The discarded StreamReader had buffered ahead,
			/// so the stream position no longer marks the next line.
			/// </summary>
			public int LastLine;
			public HashTableParseStream Parent;

			public HashTableParseStream(Stream s, HashTableParseStream parent)
			{
				HashTableStream = s;
				LastLine = 0;
				Parent = parent;
			}
		}

		/// <summary>
		/// Reads a comma delimited text file containing the hash table.
		/// </summary>
		/// <param name="s">Stream of the file to be read.</param>
		/// <returns>Returns a hashtable containing the data from the given file.</returns>
		public static Hashtable ParseHashtableFile(Stream s)
		{
			// Each line holding a comma is split at its first comma into key and value. Lines
			// without a comma are skipped. A later entry for an existing key replaces the earlier
			// one, so the last definition wins, even across includes. Every stream, including s,
			// is closed before this returns.
			HashTableParseStream Hps = new HashTableParseStream(s, null);
			ArrayList hashstreams = new ArrayList();
			hashstreams.Add(Hps);

			Hashtable ht = new Hashtable();

			StreamReader sr = new StreamReader(Hps.HashTableStream);
			string readline = null;

			while(true)
			{
				readline = sr.ReadLine();
				// Counted even for lines without a comma, so LastLine always equals the number of
				// ReadLine calls on this stream.
				Hps.LastLine++;
			
				if(readline != null && readline.IndexOf(',') >= 0)
				{
					string[] result;
					char[] split = {','};
					char[] space = {' '};
					// The limit of 2 keeps any further commas inside the value. The comma check
					// above guarantees two elements.
					result = readline.Split(split, 2);
					result[0] = result[0].Trim(space);
					result[1] = result[1].Trim(space);

					object[] data = new object[2];

					for(int i=0; i<2; i++)
					{
						// An empty field left after trimming throws at this index access.
						if(result[i].Length > 1 && result[i][0] == '0' && (result[i][1] == 'x' || result[i][1] == 'X'))
						{
							data[i] = Convert.ToUInt32(result[i], 16);
						}
						else if(result[i][0] == 'U')
						{
							// For example, U"scnr" loses the U and then the quotes, and "scnr" is
							// packed by StringToUInt, which needs at least four characters.
							string unprefixed = result[i].Remove(0, 1);

							char[] quote = {'\"'};
							string unquoted = unprefixed.Trim(quote);

							data[i] = StringToUInt(unquoted);
						}
						else if(result[i][0] == '\"')
						{
							string unquoted;

							char[] quote = {'\"'};
							unquoted = result[i].Trim(quote);

							data[i] = unquoted;
						}
						else if(result[0][0] == 'i' || result[0][0] == 'I') //is the next line an include statement?
						{
							string path = Application.StartupPath + "\\Data\\";
							char[] quote = {'\"'};

							Hps = new HashTableParseStream(new FileStream(path+result[1].Trim(quote), FileMode.Open, FileAccess.Read), Hps);
							sr = new StreamReader(Hps.HashTableStream);

							// Leaves data[0] null, so an include line adds no entry.
							break;
						}
						else
						{
							data[i] = Convert.ToUInt32(result[i]);
						}
					}

					if(data[0] != null)
					{
						// Remove comes first because Hashtable.Add throws on a duplicate key.
						if(ht.ContainsKey(data[0]))
						{
							ht.Remove(data[0]);
						}
						ht.Add(data[0], data[1]);
					}
				}
				if(readline == null)
				{
					// Closes the finished file. When Parent is null, this is the caller's stream.
					Hps.HashTableStream.Close();
					Hps = Hps.Parent;

					if(Hps != null)
					{
						// Rewinds the parent and skips its consumed lines to rebuild its reader.
						Hps.HashTableStream.Position = 0;

						sr = new StreamReader(Hps.HashTableStream);

						if(Hps.LastLine > 0)
						{
							for(int i=0;i<Hps.LastLine;i++)
							{ sr.ReadLine(); }
						}
					}

					if(Hps == null)
					{
						break;
					}
				}
			}

			return ht;
		}

		/// <summary>
		/// Reads a string contained in a halo map.
		/// </summary>
		/// <param name="br">Binary reader.</param>
		/// <param name="offset">Offset to read string from.</param>
		/// <returns>String located at given offset.</returns>
		public static string ReadString(ref BinaryReader br, uint offset)
		{
			// Reads from an absolute offset up to a zero byte, which is consumed but not returned.
			// Each byte becomes the char with the same code. The stream is left just past the
			// zero, so consecutive strings can be read back to back. With no zero before the end
			// of the stream, ReadByte throws EndOfStreamException.
			byte lastChar;
			string str = "";

			br.BaseStream.Seek(offset, SeekOrigin.Begin);

			do
			{
				lastChar = br.ReadByte();
				if(lastChar != 0)
				{
					str += (char)lastChar;
				}
			}while(lastChar != 0);

			return str;
		}

		/// <summary>
		/// Retrieves a value with the specified key from a hashtable.
		/// </summary>
		/// <param name="ht">Hashtable to search.</param>
		/// <param name="Key">Key to be searched for.</param>
		public static object GetHashValue (Hashtable ht, object Key)
		{
			// Returns null when the key is absent. Keys match by Equals, so the key must be boxed
			// as the type used when storing; a boxed int never equals a boxed uint. The scan below
			// cannot run past the end because ContainsKey has confirmed a match.
			if(ht.ContainsKey(Key))
			{
				IDictionaryEnumerator de = ht.GetEnumerator();
				bool found = false;
				while(!found)
				{
					de.MoveNext();
					if(de.Key.Equals(Key))
					{
						found = true;
						break;
					}
				}
				return de.Value;
			}
			return null;
		}

		/// <summary>
		/// Retrieves a key with the specified value from a hashtable.
		/// </summary>
		/// <param name="ht">Hashtable to search.</param>
		/// <param name="Value">Value to be searched for.</param>
		public static object GetHashKey(Hashtable ht, object Value)
		{
			// Returns null when no entry holds the value. ContainsValue and the scan are both
			// linear. When several keys share the value, the first in Hashtable enumeration order
			// is returned, and that order is unspecified.
			if(ht.ContainsValue(Value))
			{
				IDictionaryEnumerator de = ht.GetEnumerator();
				bool found = false;
				while(!found)
				{
					de.MoveNext();
					if(de.Value.Equals(Value))
					{
						found = true;
						break;
					}
				}
				return de.Key;
			}
			return null;
		}

		/// <summary>
		/// Serializes a class structure into a byte array.
		/// </summary>
		/// <param name="anything">Structure to be serialized.</param>
		/// <returns>Byte array of serialized structure.</returns>
		public static byte[] RawSerialize( object anything )
		{   
			// Copies the marshaled layout, so a boxed uint yields its four bytes in machine order.
			int rawsize = Marshal.SizeOf( anything );
			IntPtr buffer = Marshal.AllocHGlobal( rawsize );
			Marshal.StructureToPtr( anything, buffer, false );
			byte[] rawdatas = new byte[rawsize];
			Marshal.Copy( buffer, rawdatas, 0, rawsize );
			Marshal.FreeHGlobal( buffer );
			return rawdatas;
		}

		/// <summary>
		/// Deserializes a bytearray into a given class structure.
		/// </summary>
		/// <param name="rawdatas">Serialized byte array of class structure.</param>
		/// <param name="anytype">point for class to deserialize to. i.e "someclass.GetType()".</param>
		/// <returns>Returns an object.</returns>
		public static object RawDeserialize( byte[] rawdatas, Type anytype )
		{
			int rawsize = Marshal.SizeOf( anytype );
			// Returns null when rawdatas is shorter than the marshaled size. Bytes beyond that
			// size are ignored. Callers that unbox the result must pass enough bytes.
			if( rawsize > rawdatas.Length )
			return null;
			IntPtr buffer = Marshal.AllocHGlobal( rawsize );
			Marshal.Copy( rawdatas, 0, buffer, rawsize );
			object retobj = Marshal.PtrToStructure( buffer, anytype );
			Marshal.FreeHGlobal( buffer );
			return retobj;
		}

		/// <summary>
		/// Converts uint to string.
		/// </summary>
		/// <param name="i">Unsigned 32 bit integer.</param>
		/// <returns>String version of integer.</returns>
		public static string UIntToString(uint i)
		{
			string str = "    ";

			// Inverse of StringToUInt on a little-endian machine. 0x68656164 serializes to 64 61
			// 65 68; reversing gives 68 65 61 64, read as ASCII "head".
			byte[] iB = RawSerialize(i);
			Array.Reverse(iB);

			str = Encoding.ASCII.GetString(iB);

			return str;
		}

		/// <summary>
		/// Converts a string to an unsigned 32 bit integer.
		/// </summary>
		/// <param name="str">String to convert, 4 chars only.</param>
		public static uint StringToUInt(string str)
		{
			uint retvalue = 0;

			// Takes the low byte of each of the first four UTF-16 characters, so only codes up to
			// 0xFF survive. Fewer than four characters throws. For "head", 68 65 61 64 is reversed
			// to 64 61 65 68 and read little-endian as 0x68656164.
			byte[] bytes = Encoding.Unicode.GetBytes(str);
			byte[] forconverting = new byte[4];

			for(int i=0;i<4;i++)
			{
				forconverting[i] = bytes[i*2];
			}

			Array.Reverse(forconverting);
			retvalue = (uint)Functions.RawDeserialize(forconverting, typeof(uint));

			return retvalue;
		}

		/// <summary>
		/// Converts a section of a byte array of 4 bytes length to an unsigned 32 bit integer.
		/// </summary>
		/// <param name="bytes">Byte array to extract bytes from.</param>
		/// <param name="offset">Offset of bytes.</param>
		/// <returns>Uint value.</returns>
		public static uint BytesToInt (byte[] bytes, uint offset)
		{
			uint retval = 0;
			byte[] outb = new byte[4];

			// offset + 4 must lie within the array or Array.Copy throws. Bytes are read in machine
			// order.
			Array.Copy(bytes, offset, outb, 0, 4);
			retval = (uint)RawDeserialize(outb, typeof(uint));

			return retval;
		}

		/// <summary>
		/// Converts a section of a byte array of 2 bytes length to an unsigned 32 bit integer.
		/// </summary>
		/// <param name="bytes">Byte array to extract bytes from.</param>
		/// <param name="offset">Offset of bytes.</param>
		/// <returns>Uint value.</returns>
		public static uint BytesToShort (byte[] bytes, uint offset)
		{
			uint retval = 0;
			byte[] outb = new byte[2];

			Array.Copy(bytes, offset, outb, 0, 2);
			// The ushort is widened to uint, so the result never exceeds 65535.
			retval = (ushort)RawDeserialize(outb, typeof(ushort));

			return retval;
		}
	}
}

/*
 * Stores a bit set as a list of 65536-bit chunks, each either a CBitArray, handled as one length
 * and one value, or a BitArray. A CBitArray becomes a BitArray once a differing bit must be
 * stored. A set-bit count is cached, with -1 meaning unknown, beside an upper bound that is kept
 * through Or and And. SaveBits and LoadFromFile share a format of one control byte per chunk, plus
 * 8192 packed bytes for mixed chunks, which AppendToBitfieldFile extends in place by rewriting the
 * last chunk. Set positions are exported as scaled record IDs to a stream, an index file or a
 * list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;

using DLib;

namespace DLib.v2.Filter
{
	internal class BitField
	{
		/// <summary>
		/// Bits per chunk; 65536 bits pack into 8192 bytes on disk.
		/// </summary>
		private const long BIT_FIELD_PART_SIZE = 1 << 16;

		/// <summary>
		/// Control byte of each chunk record: 0 and 255 mark a uniform chunk of false or true bits
		/// with no data following, and 1 precedes the packed bytes.
		/// </summary>
		private const byte IDS_PROCESSED_NONE = 0;
		private const byte IDS_PROCESSED_SOME = 1;
		private const byte IDS_PROCESSED_ALL = 255;

		//This length is in the number of bits
		private long m_length;
		/// <summary>
		/// Positions map to chunk position / 65536 and bit position % 65536, so all chunks but the
		/// last must hold 65536 bits.
		/// </summary>
		private ArrayList m_data;

		/// <summary>
		/// Number of set bits, or -1 when unknown after Or or And; Count recomputes it.
		/// </summary>
		private long m_cachedCount;
		/// <summary>
		/// Upper bound on set bits that stays usable while the exact count is unknown.
		/// </summary>
		private long m_maxCount;

		/// <summary>
		/// Example: length 70000 gives one full chunk plus one trimmed to 4464 bits, all set to
		/// value.
		/// </summary>
		public BitField(long length, bool value)
		{
			m_length = length;

			int fullArrayCount = (int)(this.Length / BIT_FIELD_PART_SIZE);
			int arrayCount = fullArrayCount;
			if (this.Length % BIT_FIELD_PART_SIZE > 0)
				arrayCount++;

			m_data = new ArrayList(arrayCount);
			for (int i = 0; i < arrayCount; i++)
				m_data.Add(new CBitArray(BIT_FIELD_PART_SIZE, value));

			if (this.Length % BIT_FIELD_PART_SIZE > 0)
				((CBitArray)m_data[m_data.Count - 1]).Length = this.Length % BIT_FIELD_PART_SIZE;

			// A uniform start makes the count exact: either all bits or none.
			m_cachedCount = (value) ? length : 0;
			m_maxCount = m_cachedCount;
		}

		/// <summary>
		/// Tracks whether the chunk being filled is still uniform, so that it can be replaced by a
		/// CBitArray once full.
		/// </summary>
		private enum BitArrayValuesType { AllZero, AllOne, Mixed };
		/// <summary>
		/// Builds the chunk list that continues a file. lead holds the file's last, partial chunk
		/// with leadEffectiveLen valid bits, and appended's bits are written from bit
		/// leadEffectiveLen on. For example, an old length of 70000 gives leadEffectiveLen 4464, so
		/// appended bit 0 lands at bit 4464 of lead. A chunk that filled up uniform is swapped for
		/// a CBitArray when the next one starts, so the last chunk is never swapped.
		/// </summary>
		private static ArrayList ShiftBitArrays(BitArray lead, int leadEffectiveLen, BitField appended)
		{
			long allBitsCount = (leadEffectiveLen + appended.Length);
			int cArrays = (int)(allBitsCount / BIT_FIELD_PART_SIZE) + ((allBitsCount % BIT_FIELD_PART_SIZE > 0)?1:0);

			ArrayList shiftBitArrays = new ArrayList(cArrays);
			// With no lead the tracker starts as Mixed, so the first new chunk is kept as a
			// BitArray even when it is uniform.
			BitArrayValuesType currentBitArrayValuesType = BitArrayValuesType.Mixed;
			BitArray ba = lead;
			int len = 0;
			if (lead != null)
			{
				len = leadEffectiveLen;
				shiftBitArrays.Add(ba);
				// Uniformity of lead is judged over its valid bits only.
				currentBitArrayValuesType = (ba.Get(0))?BitArrayValuesType.AllOne:BitArrayValuesType.AllZero;
				for (int i = 1; i < len; i++) 
				{
					BitArrayValuesType val = (ba.Get(i))?BitArrayValuesType.AllOne:BitArrayValuesType.AllZero;
					if (currentBitArrayValuesType != val)
					{
						currentBitArrayValuesType = BitArrayValuesType.Mixed;
						break;
					}
				}
			}

			for (int i = 0; i < appended.Length; )
			{
				if (len == 0)
				{
					// Starting a new chunk: the one just filled is compressed if it stayed
					// uniform, and tracking restarts from the next appended bit.
					if (shiftBitArrays.Count > 0) 
					{
						if (currentBitArrayValuesType != BitArrayValuesType.Mixed)
							shiftBitArrays[shiftBitArrays.Count - 1] = new CBitArray(BIT_FIELD_PART_SIZE, currentBitArrayValuesType == BitArrayValuesType.AllOne);
						currentBitArrayValuesType = (appended.Get(i))?BitArrayValuesType.AllOne:BitArrayValuesType.AllZero;
					}

					// A fresh BitArray starts all false, so a partly filled last chunk has false
					// bits past the appended ones.
					ba = new BitArray((int)BIT_FIELD_PART_SIZE);
					shiftBitArrays.Add(ba);
				}

				for (; len < BIT_FIELD_PART_SIZE && i < appended.Length; len++, i++)
				{
					bool val = appended.Get(i);
					ba.Set(len, val);
					if (currentBitArrayValuesType != BitArrayValuesType.Mixed)
					{
						BitArrayValuesType bitVal = (val)?BitArrayValuesType.AllOne:BitArrayValuesType.AllZero;
						if (currentBitArrayValuesType != bitVal)
						{
							currentBitArrayValuesType = BitArrayValuesType.Mixed;
							// The break skips the len and i increments, so the outer loop
							// re-enters and writes this same bit again, now without the uniformity
							// test.
							break;
						}
					}
				}
				// A full chunk makes the next outer pass open a new one.
				if (len == BIT_FIELD_PART_SIZE) 
					len = 0;
			}
			return shiftBitArrays;
		}

		/// <summary>
		/// Reads the 16-byte length and count from the file's header and, if bits exist, the last
		/// 8192 bytes. Those are the last chunk's data, since SaveBits ends a file with a full
		/// record. It then rewrites the header with the summed length and count and writes the
		/// shifted chunks over that last record. A missing file or any other exception is logged
		/// and returns false.
		/// </summary>
		internal static bool AppendToBitfieldFile(string bitFieldFileName, BitField appended)
		{
			try
			{
				const int HEADER_SIZE = 17; // 8 + 8 + 1
				int BUFFER_SIZE = (int)(BIT_FIELD_PART_SIZE / 8);
				byte[] lastBlockBytes = new byte[BUFFER_SIZE];

				long len, count;
				//Read header
				using (FileStream bitFieldStream = new FileStream(bitFieldFileName, FileMode.Open))
				{
					byte[] header = new byte[HEADER_SIZE];
					bitFieldStream.Read(header, 0, HEADER_SIZE);

					len = BitConverter.ToInt64(header, 0);
					count = BitConverter.ToInt64(header, 8);
					if (len > 0)
					{
						// Reads the last chunk's packed bytes, leaving out the control byte just
						// before them.
						bitFieldStream.Seek(-BUFFER_SIZE, SeekOrigin.End);
						bitFieldStream.Read(lastBlockBytes, 0, BUFFER_SIZE);
					}
					bitFieldStream.Close();
				}
				long oldLen = len;
				len += appended.Length;
				// appended.Count scans appended if its count is unknown.
				count += appended.Count;

				// Example: oldLen 70000 leaves 4464 valid bits in the last chunk. A multiple of
				// 65536 leaves 0 and no lead, so the new chunks simply follow the file.
				int leadEffectiveLen = (int)(oldLen % BIT_FIELD_PART_SIZE);

				BitArray lead = null;
				if (leadEffectiveLen > 0)
					lead = new BitArray(lastBlockBytes);
				ArrayList shiftBitArrays = BitField.ShiftBitArrays(lead, leadEffectiveLen, appended);
				// An empty BitField serves only as a holder so SaveBits can write the new chunk
				// list; its length and count stay zero.
				BitField shiftBitArraysBitField = new BitField(0, false);

				shiftBitArraysBitField.m_data = shiftBitArrays;

				using (Stream bitFieldStream = new FileStream(bitFieldFileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
				{
					BinaryWriter bitFieldWriter = new BinaryWriter(bitFieldStream);
					bitFieldWriter.Seek(0, SeekOrigin.Begin);
					bitFieldWriter.Write(len);
					bitFieldWriter.Write(count);
					LANDETROLog.LogInfo("Save bits - crt file len {0}, crt file pos {1}.", new object[] {bitFieldWriter.BaseStream.Length, bitFieldWriter.BaseStream.Position});

					if (oldLen > 0)
					{
						if (lead != null)
						{
							LANDETROLog.LogInfo("Seeking {0} from the end.", new object[] {-(1 + BUFFER_SIZE)});
							// Steps back over the last record, its control byte plus 8192 bytes,
							// so that the rebuilt lead chunk replaces it.
							bitFieldWriter.Seek(-(1 + BUFFER_SIZE), SeekOrigin.End);
						}
						else
						{
							LANDETROLog.LogInfo("Seeking at from the end.", new object[] {});
							bitFieldWriter.Seek(0, SeekOrigin.End);
						}
					}
					else
					{
						LANDETROLog.LogInfo("Seeking one past current.", new object[] {});
						// With no old bits, the first record goes right after the 17-byte header.
						bitFieldWriter.Seek(1, SeekOrigin.Current);
					}
					LANDETROLog.LogInfo("Save bits - at file pos {0}.", new object[] {bitFieldWriter.BaseStream.Position});

					shiftBitArraysBitField.SaveBits(bitFieldWriter);
					bitFieldStream.Close();
				}
			}
			catch (Exception eMain)
			{
				LANDETROLog.LogWarning("Error appending to bitfield file: {0}", new object [] { eMain.ToString() });
				return false;
			}

			return true;
		}

		/// <summary>
		/// Rebuilds the chunks from a stream that must already be positioned at the first record,
		/// taking the total bits and count from the caller. Each control byte selects either a
		/// uniform CBitArray or 8192 bytes read into a BitArray. The last chunk is then cut to
		/// total % 65536 bits; for example, total 70000 gives two chunks, the second of 4464 bits.
		/// </summary>
		internal void LoadFromFile(FileStream bitFieldStream, long total, long count)
		{
			const int BUFFER_SIZE = (int)(BIT_FIELD_PART_SIZE / 8);
			m_length = total;
			m_maxCount = m_cachedCount = count;

			int finalArrayLen = (int)(this.Length % BIT_FIELD_PART_SIZE);
			int arrayCount = (int)(this.Length / BIT_FIELD_PART_SIZE);
			if (finalArrayLen > 0)
				arrayCount++;

			m_data = new ArrayList(arrayCount);
			// Zero bits: no records are read.
			if (arrayCount == 0)
				return;

			byte[] controlByteBlock = new byte[1];
			byte[] byteBlock = new byte[BUFFER_SIZE];
			for (int i = 0; i < arrayCount; i++)
			{
				bitFieldStream.Read(controlByteBlock, 0, 1);
				if (controlByteBlock[0] == IDS_PROCESSED_NONE || controlByteBlock[0] == IDS_PROCESSED_ALL)
					m_data.Add(new CBitArray(BIT_FIELD_PART_SIZE, controlByteBlock[0] == IDS_PROCESSED_ALL));
				else
				{
					bitFieldStream.Read(byteBlock, 0, BUFFER_SIZE);
					m_data.Add(new BitArray(byteBlock));
				}
			}
			if (finalArrayLen > 0)
			{				

				object ba = m_data[m_data.Count - 1];
				// Shrinking Length keeps only the valid bits of the 65536 that were read.
				if (ba is BitArray)
				{
					((BitArray)ba).Length = finalArrayLen;
					return;
				}
					
				((CBitArray)ba).Length = finalArrayLen;
			}
		}

		/// <summary>
		/// Counts set bits from the chunks without touching the cached count or bound, unlike
		/// Recount and Count.
		/// </summary>
		internal long CheckCount()
		{
			long count = 0;
			for (int i = 0; i < m_data.Count; i++)
			{
				object ba = m_data[i];
				if (ba is CBitArray && ((CBitArray)ba).Value)
					count += ((CBitArray)ba).Length;

				if (ba is BitArray)
				{
					BitArray barr = (BitArray)ba;
					long len = barr.Length;
					for (int j = 0; j < len; j++)
						if (barr.Get(j))
							count++;
				}
			} 
			return count;
		}

		/// <summary>
		/// Writes one record per chunk: a single control byte for a CBitArray, or control byte 1
		/// plus 8192 bytes packed lowest bit first, the order in which new BitArray(byte[]) reads
		/// them back in LoadFromFile. Records gather in a 1 MiB buffer. The last chunk is first
		/// turned into a BitArray inside m_data itself, so the written data ends with a full
		/// record; AppendToBitfieldFile relies on that when it seeks back 8193 bytes.
		/// </summary>
		internal void SaveBits(BinaryWriter bitFieldWriter)
		{
			const int BUFFER_SIZE = (int)(BIT_FIELD_PART_SIZE / 8) + 1;
			byte[] byteArray = new byte[BUFFER_SIZE];
			
			const int EXTERNAL_BUFFER_SIZE = 1 << 20;
			byte[] externalByteArray = new byte[EXTERNAL_BUFFER_SIZE];
			int externalByteArrayPos = 0;

			object ba = m_data[m_data.Count - 1];
			if (ba is CBitArray)
				m_data[m_data.Count - 1] = CBA2BA((CBitArray)ba);

			int copyCount = 1;
			for (int i = 0; i < m_data.Count; i++)
			{
				if (m_data[i] is CBitArray)
				{
					copyCount = 1;
					byteArray[0] = (((CBitArray)m_data[i]).Value) ? IDS_PROCESSED_ALL : IDS_PROCESSED_NONE;
				}
				else
				{
					byteArray[0] = IDS_PROCESSED_SOME;
					copyCount = BUFFER_SIZE;
					BitArray bitArray = (BitArray)m_data[i];
					int currentLen = bitArray.Length;

					// A longer chunk would overrun the 8192 data bytes of its record.
					if (bitArray.Length > BIT_FIELD_PART_SIZE)
						throw new Exception("Unexpected size of bit array " + bitArray.Length.ToString() + " - expected <= " + BIT_FIELD_PART_SIZE);
						
					int j = 1;
					for (int pos = 0; pos < currentLen; )
					{
						byte v = 0;
						// d runs 1, 2, 4 up to 128, so chunk bit k lands in bit k % 8 of
						// byteArray[1 + k / 8].
						for (int d = 1; d <= 1 << 7; d <<= 1) 
						{
							if (bitArray.Get(pos))
								v += (byte)d;
							pos++;
							if (pos >= currentLen)
								break;
						}
						byteArray[j++] = v;
					}
				}

				// Tested against the full 8193 bytes because the CopyTo below copies all of
				// byteArray even when copyCount is 1.
				if (externalByteArrayPos + BUFFER_SIZE > EXTERNAL_BUFFER_SIZE)
				{
					LANDETROLog.LogInfo("Writing to bifield file {0} bytes.", new object [] { externalByteArrayPos });
					bitFieldWriter.Write(externalByteArray, 0, externalByteArrayPos);
					LANDETROLog.LogInfo("Length and position in bifield file after write {0}, {1}.", new object [] { bitFieldWriter.BaseStream.Length, bitFieldWriter.BaseStream.Position });
					externalByteArrayPos = 0;
				}

				byteArray.CopyTo(externalByteArray, externalByteArrayPos);

				// Only copyCount bytes are kept; extra copied bytes lie past externalByteArrayPos
				// and are either overwritten by the next record or never written.
				externalByteArrayPos += copyCount;
			}
			LANDETROLog.LogInfo("Writing to bifield file {0} bytes.", new object[] {externalByteArrayPos});
			bitFieldWriter.Write(externalByteArray, 0, externalByteArrayPos);
			LANDETROLog.LogInfo("Length and position in bifield file after write {0}, {1}.", new object[] {bitFieldWriter.BaseStream.Length, bitFieldWriter.BaseStream.Position});
		}

		/// <summary>
		/// Deep copy: each chunk is copied, so changes to the clone leave this field alone; count
		/// and bound carry over.
		/// </summary>
		public BitField Clone()
		{
			BitField clone = new BitField(0, false);
			clone.m_cachedCount = this.m_cachedCount;
			clone.m_length = this.m_length;
			clone.m_maxCount = this.m_maxCount;
			clone.m_data = new ArrayList(this.m_data.Count);
			for (int i = 0; i < this.m_data.Count; i++)
			{
				if (this.m_data[i] is CBitArray)
				{
					CBitArray cba = (CBitArray)m_data[i];
					clone.m_data.Add(new CBitArray(cba.Length, cba.Value));
				}
				else
				{
					BitArray ba = (BitArray)m_data[i];
					clone.m_data.Add(new BitArray(ba));
				}
			}
			return clone;
		}

		/// <summary>
		/// Grows the field by increment bits of fillValue. It first fills the last partial chunk up
		/// to 65536 bits, then adds uniform chunks and trims the newest one. For example, length
		/// 70000 plus 100000 puts 61072 bits into the second chunk and adds one chunk of 38928
		/// bits, for 170000. Nothing happens for increment &lt;= 0.
		/// </summary>
		public void IncreaseSize(long increment, bool fillValue)
		{
			if (increment <= 0)
				return;

			int fullArrays = (int)(m_length / BIT_FIELD_PART_SIZE);
			int mod = (int)(m_length % BIT_FIELD_PART_SIZE);
			int arraysCount = ( mod > 0 ) ? fullArrays + 1 : fullArrays;

			int maxArrayIncrement = (int)BIT_FIELD_PART_SIZE;
			// mod 0 means the last chunk is already full, so all new bits go into new chunks.
			int arrayIncrement = (mod == 0) ? 0 : ((mod + increment <= maxArrayIncrement) ? ((int)increment) : (maxArrayIncrement - mod));
			long newIncrement = increment - arrayIncrement;

			int arraysIncrement = (int)(newIncrement / BIT_FIELD_PART_SIZE);
			int newArrayLength = (int)(newIncrement % BIT_FIELD_PART_SIZE);
			if (newArrayLength > 0)
				arraysIncrement++;

			if (arrayIncrement > 0)
			{
				object ba = m_data[arraysCount - 1];
				// A matching uniform chunk just grows; otherwise it becomes a BitArray, which the
				// next check then extends.
				if (ba is CBitArray)
				{
					CBitArray cba = (CBitArray)ba;
					if (fillValue == cba.Value)
						cba.Length += arrayIncrement;
					else
						ba = CBA2BA(cba);
				}
				if (ba is BitArray)
				{
					BitArray bitArray = (BitArray)ba;
					int oldLen = bitArray.Length;
					bitArray.Length = oldLen + arrayIncrement;
					// Growing a BitArray adds false bits, so only true needs setting.
					if (fillValue)
						for (int i = oldLen; i < bitArray.Length; i++)
							bitArray.Set(i, fillValue);
				}
				m_data[arraysCount - 1] = ba;
			}
			m_data.Capacity = m_data.Capacity + arraysIncrement;
			for (int i = 0; i < arraysIncrement; i++)
				m_data.Add(new CBitArray(BIT_FIELD_PART_SIZE, fillValue));

			m_length += increment;
			// The newest chunk is a CBitArray here, trimmed to the partial remainder.
			if (newArrayLength > 0)
				((CBitArray)m_data[m_data.Count - 1]).Length = this.Length % BIT_FIELD_PART_SIZE;

			// An unknown count is counted over the grown data, which holds the new bits already;
			// a known one takes the increment.
			if (m_cachedCount < 0)
				m_cachedCount = this.Count;
			else
				m_cachedCount += (fillValue)?increment:0;
			m_maxCount = m_cachedCount;
		}

		/// <summary>
		/// A CBitArray answers with its single value, so the offset inside the chunk is only used
		/// for a BitArray.
		/// </summary>
		public bool Get(long position)
		{
			int arrayIndex = (int)(position / BIT_FIELD_PART_SIZE);
			object ba = m_data[arrayIndex];
			if (ba is CBitArray)
				return ((CBitArray)ba).Value;

			return ((BitArray)ba).Get((int)(position % BIT_FIELD_PART_SIZE));
		}

		public void Set(long position, bool value)
		{
			int arrayIndex = (int)(position / BIT_FIELD_PART_SIZE);
			object ba = m_data[arrayIndex]; 
			// An unknown count is computed first so the increments and decrements below stay
			// exact.
			if (m_cachedCount < 0)
				m_cachedCount = this.Count;

			if (ba is CBitArray)
			{
				// A uniform chunk is expanded only when the new value differs from it, which also
				// means exactly one bit changed.
				if (value != ((CBitArray)ba).Value)
				{
					ba = CBA2BA((CBitArray)ba);
					((BitArray)ba).Set((int)(position % BIT_FIELD_PART_SIZE), value);
					m_data[arrayIndex] = ba;

					if (value)
						m_cachedCount++;
					else
						m_cachedCount--;
				}
			}
			else
			{
				bool oldVal = ((BitArray)ba).Get((int)(position % BIT_FIELD_PART_SIZE));
				if (oldVal != value)
				{
					((BitArray)ba).Set((int)(position % BIT_FIELD_PART_SIZE), value);

					if (value)
						m_cachedCount++;
					else
						m_cachedCount--;
				}
			}
			m_maxCount = m_cachedCount;
		}

		/// <summary>
		/// ORs other into this field chunk by chunk; other must have the same chunk layout, as each
		/// index of this field is read from other. Mixed pairs are handled as BitArrays, by
		/// expanding this field's uniform chunk or a BitArray copy of other's. The exact count
		/// becomes unknown. The bound is the sum of both bounds capped at Length; for example,
		/// bounds of 30 and 50 on 60 bits give 60.
		/// </summary>
		public void Or(BitField other)
		{
			m_maxCount = Math.Min(this.Length, m_maxCount + other.m_maxCount);
			for (int i = 0; i < m_data.Count; i++)
			{
				object ba = m_data[i];
				object otherBa = other.m_data[i];
				if (ba is CBitArray)
				{
					if (otherBa is CBitArray)
						((CBitArray)ba).Or((CBitArray)otherBa);
					else
					{
						ba = CBA2BA((CBitArray)ba);
						((BitArray)ba).Or((BitArray)otherBa);
						this.m_data[i] = ba;
					}
				}
				else
				{
					if (otherBa is CBitArray)
						((BitArray)ba).Or(CBA2BA((CBitArray)otherBa));
					else
						((BitArray)ba).Or((BitArray)otherBa);
				}
			}
			m_cachedCount = -1;
		}

		/// <summary>
		/// ANDs other in the same way as Or; the count becomes unknown and the bound becomes the
		/// smaller of both bounds.
		/// </summary>
		public void And(BitField other)
		{
			m_maxCount = Math.Min(this.m_maxCount, other.m_maxCount);
			for (int i = 0; i < m_data.Count; i++)
			{
				object ba = this.m_data[i];
				object otherBa = other.m_data[i];

				if (ba is CBitArray)
				{
					if (otherBa is CBitArray)
						((CBitArray)ba).And((CBitArray)otherBa);
					else
					{
						ba = CBA2BA((CBitArray)ba);
						((BitArray)ba).And((BitArray)otherBa);
						this.m_data[i] = ba;
					}
				}
				else
				{
					if (otherBa is CBitArray)
						((BitArray)ba).And(CBA2BA((CBitArray)otherBa));
					else
						((BitArray)ba).And((BitArray)otherBa);
				}
			}
			m_cachedCount = -1;
		}

		/// <summary>
		/// Inverts every chunk in place. A known count flips exactly, so 30 set bits of 100 become
		/// 70; an unknown one leaves only Length as the bound.
		/// </summary>
		public void Not()
		{
			foreach (object ba in m_data)
			{
				if (ba is BitArray)
					((BitArray)ba).Not();
				else
					((CBitArray)ba).Not();
			}
			if (m_cachedCount >= 0)
			{
				m_cachedCount = this.Length - m_cachedCount;
				m_maxCount = m_cachedCount;
			}
			else
				m_maxCount = this.Length;
		}

		/// <summary>
		/// Expands a uniform chunk into a BitArray of the same length and value.
		/// </summary>
		private BitArray CBA2BA(CBitArray cBitArray)
		{
			BitArray bitArray = new BitArray((int)cBitArray.Length);
			bitArray.SetAll(cBitArray.Value);
			return bitArray;
		}

		/// <summary>
		/// Returns a CBitArray for a uniform BitArray and null otherwise.
		/// </summary>
		private CBitArray CA2CBA(BitArray bitArray)
		{
			if (this.CanConvertToCBA(bitArray))
				return new CBitArray(bitArray.Count, bitArray.Get(0));
			return null;
		}

		/// <summary>
		/// True when every bit equals bit 0.
		/// </summary>
		private bool CanConvertToCBA(BitArray bitArray)
		{
			bool oldVal = bitArray.Get(0);
			foreach (bool val in bitArray)
				if (oldVal != val)
					return false;
			return true;
		}

		public long Length
		{
			get
			{
				return m_length;
			}
		}

		/// <summary>
		/// Lists positions whose bit equals valueToAdd, offsetting chunk i by i * 65536; a matching
		/// uniform chunk adds its whole range.
		/// </summary>
		public SortedSet<long> ToSortedSet(bool valueToAdd = true)
		{
			SortedSet<long> sortedSet = new SortedSet<long>();
			long crtStartValue = 0;
			for (int i = 0; i < m_data.Count; i++)
			{
				object ba = m_data[i];
				if (ba is CBitArray && ((CBitArray)ba).Value == valueToAdd)
				{
					long endValue = crtStartValue + ((CBitArray)ba).Length;
					for (long j = crtStartValue; j < endValue; j++)
						sortedSet.Add(j);
				}

				if (ba is BitArray)
				{
					BitArray barr = (BitArray)ba;
					long len = barr.Length;
					for (int j = 0; j < len; j++)
						if (barr.Get(j) == valueToAdd)
							sortedSet.Add(crtStartValue + j);
				}
				crtStartValue += BIT_FIELD_PART_SIZE;
			}
			// only a set of the set bits is their count
			if (valueToAdd)
				m_maxCount = m_cachedCount = sortedSet.Count;
			return sortedSet;
		}

		/// <summary>
		/// Writes, for each set bit in order, the first Const.REC_ID_SIZE bytes of
		/// BitConverter.GetBytes(position * pseudoRowSize) to stream from offset 0; for example,
		/// position 5 with row size 4 gives 20. IDs go out in batches of 1M IDs, each batch seeking
		/// to its own offset with seek and write together under a lock on stream. Returns the
		/// number of set bits, while recordIDsWritten counts the IDs written. Progress advances per
		/// chunk.
		/// </summary>
		public long ToFastStream(FastSeekStream stream, int pseudoRowSize, DQueryProgressNode recordsProcessedProgress, long totalRowCount, out long recordIDsWritten)
		{
			const int BUFFER_SIZE = (1 << 20) * Const.REC_ID_SIZE;

			int tmpPosition = 0;
			byte[] buffer = new byte[BUFFER_SIZE];
			long processedRecords = 0;
			long crtPos = 0;
			long streamPos = 0;
			recordIDsWritten = 0;
			recordsProcessedProgress.Start();
			recordsProcessedProgress.ResetFetchRecordsTotalCount(totalRowCount);
			recordsProcessedProgress.SetProgress(0, "Saving bit field IDs to cache file.");
			for (int i = 0; i < m_data.Count; i++)
			{
				object bf = m_data[i];
				if (bf is CBitArray && ((CBitArray)bf).Value)
				{
					long indexMax = crtPos + ((CBitArray)bf).Length;
					for (long j = crtPos; j < indexMax; j++)
					{
						byte[] b = BitConverter.GetBytes(j * pseudoRowSize);
						for (int x = 0; x < Const.REC_ID_SIZE; x++)
							buffer[tmpPosition++] = b[x];
						if (BUFFER_SIZE == tmpPosition)
						{
							lock(stream)
							{
								stream.Seek(streamPos, SeekOrigin.Begin);
								stream.Write(buffer, 0, BUFFER_SIZE);
							}
							streamPos += tmpPosition;
							recordIDsWritten += tmpPosition / Const.REC_ID_SIZE;
							tmpPosition = 0;
						}
					}
					processedRecords += ((CBitArray)bf).Length;
				}
				if (bf is BitArray)
				{
					BitArray barr = (BitArray)bf;
					long len = barr.Length;
					for (int j = 0; j < len; j++)
					{
						if (barr.Get(j))
						{
							byte[] b = BitConverter.GetBytes((crtPos + j) * pseudoRowSize);
							for (int x = 0; x < Const.REC_ID_SIZE; x++)
								buffer[tmpPosition++] = b[x];
							if (BUFFER_SIZE == tmpPosition)
							{
								lock(stream)
								{
									stream.Seek(streamPos, SeekOrigin.Begin);
									stream.Write(buffer, 0, BUFFER_SIZE);
								}
								streamPos += tmpPosition;
								recordIDsWritten += tmpPosition / Const.REC_ID_SIZE;
								tmpPosition = 0;
							}
							processedRecords++;
						}
					}
				}

				recordsProcessedProgress.SetProgress((double)(i + 1) / m_data.Count, "Saving bit field IDs to cache file.");
				recordsProcessedProgress.SetFetchRecordsCompletedCount((i + 1) * BIT_FIELD_PART_SIZE);
				crtPos += BIT_FIELD_PART_SIZE;
			}
			if (tmpPosition > 0)
			{
				lock(stream)
				{
					stream.Seek(streamPos, SeekOrigin.Begin);
					stream.Write(buffer, 0, tmpPosition);
				}
				recordIDsWritten += tmpPosition / Const.REC_ID_SIZE;
			}
			recordsProcessedProgress.SetFetchRecordsCompletedCount(totalRowCount);
			if (recordsProcessedProgress.m_executionStatus != DQueryOperationExecutionStatus.Finished)
				recordsProcessedProgress.Stop();
			return processedRecords;
		}

		/// <summary>
		/// Inserts a pair of key and position * pseudoRowSize for each set bit into indexFile, in
		/// batches of 1048576 with each insert under a lock on indexFile. The ref counters are
		/// added to, not reset, so totals run across calls, and progress is crtProcessedRecords
		/// over totalRowCount. Returns insertedRecords including this call's inserts.
		/// </summary>
		public long AppendToIndex3File(Index3File indexFile, int pseudoRowSize, uint key, DQueryProgressNode recordsProcessedProgress, ref long crtProcessedRecords, ref long insertedRecords, long totalRowCount)
		{
			List<KeyValuePair<uint, long>> buffer = new List<KeyValuePair<uint, long>>(1 << 20);
			string progress;
			long x = 0;
			for (int i = 0; i < m_data.Count; i++)
			{
				object bf = m_data[i];
				if (bf is CBitArray && ((CBitArray)bf).Value)
				{
					long indexMax = x + ((CBitArray)bf).Length;
					for (long j = x; j < indexMax; j++)
					{
						buffer.Add(new KeyValuePair<uint, long>(key, j * pseudoRowSize));
						if ((1 << 20) == buffer.Count)
						{
 							lock(indexFile)
								indexFile.InsertValues(buffer);
							insertedRecords += buffer.Count;
							buffer.Clear();
						}
					}
					crtProcessedRecords += ((CBitArray)bf).Length;
				}
				if (bf is BitArray)
				{
					BitArray barr = (BitArray)bf;
					long len = barr.Length;
					for (int j = 0; j < len; j++)
					{
						if (barr.Get(j))
						{
							buffer.Add(new KeyValuePair<uint, long>(key, (x + j) * pseudoRowSize));
							if ((1 << 20) == buffer.Count)
							{
 								lock(indexFile)
									indexFile.InsertValues(buffer);
								insertedRecords += buffer.Count;
								buffer.Clear();
							}
							crtProcessedRecords++;
						}
					}
				}
				progress = crtProcessedRecords.ToString() + " out of " + totalRowCount.ToString() + " records ID were processed.";
				recordsProcessedProgress.SetProgress((double)crtProcessedRecords / totalRowCount, progress);
				recordsProcessedProgress.SetFetchRecordsCompletedCount((uint)(crtProcessedRecords ));
				
				x += BIT_FIELD_PART_SIZE;
			} 
			if (buffer.Count > 0)
			{
 				lock(indexFile)
					indexFile.InsertValues(buffer);
				insertedRecords += buffer.Count;
			}
			return insertedRecords;
		}
		
		/// <summary>
		/// Treats first and last as 0-based ranks among set bits and returns the positions of the
		/// set bits with those ranks, each times valMultiplier; position counts the set bits before
		/// the current chunk. Example: set bits 3, 7 and 9 with first 1, last 2 and multiplier 10
		/// give [70, 90]. Returns null when last &lt; first.
		/// </summary>
		public List<long> GetIntervalValuesMultiplied(long first, long last, int valMultiplier)
		{
			int expectedCount = (int)(last - first + 1);
			if (expectedCount <= 0)
				return null;
			List<long> retList = new List<long>(expectedCount);
			int retCount = 0;
			long position = 0;
			long foundFirst;
			for (int i = 0; i < m_data.Count; i++)
			{
				object bf = m_data[i];
				// A true chunk holds ranks position to position + Length - 1. Collection starts at
				// the chunk's first bit if first is already passed, or at offset first - position
				// inside it. A false chunk adds no ranks and is skipped.
				if (bf is CBitArray && ((CBitArray)bf).Value)
				{
					CBitArray cbf = (CBitArray)bf;
					long segmentMaxVal = (long)cbf.Length + i * BIT_FIELD_PART_SIZE;
					foundFirst = -1;
					if (first < position)
						foundFirst = i * BIT_FIELD_PART_SIZE;
					else if (first < position + cbf.Length)
						foundFirst = first - position + i * BIT_FIELD_PART_SIZE;

					if (foundFirst > -1)
						for (long j = foundFirst; (retCount < expectedCount && j < segmentMaxVal); retCount++, j++)
							retList.Add(j * valMultiplier);

					if (retCount >= expectedCount)
						break;
					position += (long)cbf.Length;
				}

				if (bf is BitArray)
				{
					BitArray barr = (BitArray)bf;
					int len = barr.Length;
					// Rank first lies beyond this chunk, so only its set bits are counted.
					if (first >= position + len)
					{
						for (int j = 0; j < len; j++)
							if (barr.Get(j))
								position++;
					}
					else
					{
						int j = 0;
						// Stops just after the set bit of rank first - 1, so the next set bit has
						// rank first; in later chunks it does not advance at all.
						for (; first > position && j < len; j++)
							if (barr.Get(j))
								position++;
						
						long jv = j + i * BIT_FIELD_PART_SIZE;
						
						while (j < len)
						{
							if (barr.Get(j))
							{
								retList.Add(jv * valMultiplier);
								retCount++;
								if (retCount >= expectedCount)
									break;
								position++;
							}
							j++;
							jv++;
						}
						if (retCount >= expectedCount)
							break;

					}
				}
			}
			return retList;
		}

		/// <summary>
		/// Scans the chunks only when the count is unknown, and also resets the bound to the exact
		/// count.
		/// </summary>
		public long Count
		{
			get
			{
				if (m_cachedCount < 0)
				{
					m_cachedCount = 0;
					for (int i = 0; i < m_data.Count; i++)
					{
						object ba = m_data[i];
						if (ba is CBitArray && ((CBitArray)ba).Value)
							m_cachedCount += ((CBitArray)ba).Length;

						if (ba is BitArray)
						{
							BitArray barr = (BitArray)ba;
							long len = barr.Length;
							for (int j = 0; j < len; j++)
								if (barr.Get(j))
									m_cachedCount++;
						}
					} 
				}
				m_maxCount = m_cachedCount;
				return m_cachedCount;
			}
		}

		/// <summary>
		/// Always rescans and stores the result as both count and bound.
		/// </summary>
		public void Recount()
		{
			long count = 0;
			for (int i = 0; i < m_data.Count; i++)
			{
				object ba = m_data[i];
				if (ba is CBitArray && ((CBitArray)ba).Value)
					count += ((CBitArray)ba).Length;

				if (ba is BitArray)
				{
					BitArray barr = (BitArray)ba;
					long len = barr.Length;
					for (int j = 0; j < len; j++)
						if (barr.Get(j))
							count++;
				}
			} 
			m_maxCount = m_cachedCount = count;
		}

		/// <summary>
		/// False after Or or And, and after a Not that follows them, until a count is stored again,
		/// as Count, Recount, Set, IncreaseSize, LoadFromFile and ToSortedSet(true) do.
		/// </summary>
		public bool HasCountCached
		{
			get 
			{
				return (m_cachedCount >= 0);
			}
		}

		/// <summary>
		/// Usable where an exact count would need a scan; it equals the count whenever that is
		/// known.
		/// </summary>
		public long MaxCount
		{
			get
			{
				return m_maxCount;
			}
		}

	}
}

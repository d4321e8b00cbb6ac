/*
 * Stores a set of positions within a known length in one of two forms: a dense BitField, or a
 * sparse SortedSet of positions with the length held in _elemCount. Set, IncreaseSize, Or, And and
 * Not update the contents and may switch forms, judged by how many length units there are per
 * stored element. Files hold a 17-byte header and then either the BitField's bits or the sparse
 * positions; SaveToFile writes a .tmp file first and LoadFromFile can recover from it.
 * EvaluateSmallCollection turns a sparse set into table rows, filters them and caches them in
 * _cachedRows. Most members lock the instance, and Or/And also lock the other operand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DLib.v2;
using System.IO;

namespace DLib.v2.Filter
{
	internal class BitFieldEx
	{
		/// <summary>
		/// Sparse form is preferred when length divided by element count exceeds this. For example,
		/// length 1,000,000 with 100 set positions gives 10,000, which is above 4096, so the set
		/// stays sparse.
		/// </summary>
		private static readonly long RARE_BIT_FIELD_RATIO = 4096;
		/// <summary>
		/// Upper bound on the element count for a dense-to-sparse switch, so a sparse set never
		/// grows large through Compact or Not.
		/// </summary>
		private static readonly int MAX_RARE_BIT_FIELD_ELEMENTS = 32 * 1024; // something that will easily fit in 256 kB processor cache.

		#region Fields
		/// <summary>
		/// In normal use exactly one of _bitField and _rareValues is non-null, and that choice
		/// decides the form every member reads; _elemCount is -1 whenever the dense form is active.
		/// </summary>
		private BitField _bitField = null;
		private SortedSet<long> _rareValues = null;
		// _elemCount needed to store the bit field length for rare value bit fields. The length is not stored explicitly.
		private long _elemCount = -1;
		// This is additional room for optimization. If calculated, it is stored here for later use in operations such as merging one bitfield to another.
		private List<DRow> _cachedRows = null;

		/// <summary>
		/// An empty or missing sparse set never turns dense. Integer division is used: length 8192
		/// with 3 elements gives 2730, below 4096, so this returns true.
		/// </summary>
		private bool ShouldChangeToBitField()
		{
			lock (this)
			{
				if (_rareValues == null)
					return false;
				else if (_rareValues.Count == 0)
					return false;

				return (_elemCount / _rareValues.Count) < RARE_BIT_FIELD_RATIO;
			}
		}

		/// <summary>
		/// A MaxCount below 1 always favours sparse. Otherwise both tests must pass: length
		/// 10,000,000 with MaxCount 1000 gives 10,000 &gt; 4096, and 1000 &lt; 32768, so this
		/// returns true.
		/// </summary>
		private bool ShouldChangeToSortedSet()
		{
			lock (this)
			{
				if (_bitField == null)
					return false;
				else if (_bitField.MaxCount < 1)
					return true;

				return ((_bitField.Length / _bitField.MaxCount) > RARE_BIT_FIELD_RATIO) && (_bitField.MaxCount < MAX_RARE_BIT_FIELD_ELEMENTS);
			}
		}

		/// <summary>
		/// _elemCount must be read into the new BitField before it is reset to -1.
		/// </summary>
		private void ChangeToBitField()
		{
			lock (this)
			{
				_bitField = new BitField(_elemCount, false);
				foreach (long num in _rareValues)
				{
					_bitField.Set(num, true);
				}
				_rareValues = null;
				_elemCount = -1;
			}
		}

		/// <summary>
		/// Length is captured before _bitField is dropped, because the sparse form keeps no other
		/// record of it.
		/// </summary>
		private void ChangeToSortedSet()
		{
			lock (this)
			{
				_elemCount = _bitField.Length;
				_rareValues = _bitField.ToSortedSet(true);
				_bitField = null;
			}
		}

		#endregion

		#region Constructors and Helpers

		/// <summary>
		/// A true fill needs the dense form; a false fill is an empty sparse set, so an all-false
		/// field of any length costs almost no memory.
		/// </summary>
		public BitFieldEx(long length, bool value)
		{
			if (value)
			{
				_bitField = new BitField(length, true);
			}
			else
			{
				_rareValues = new SortedSet<long>();
				_elemCount = length;
			}
		}

		// Clone method is very important, as in general we pass a clone to a new query.
		public BitFieldEx Clone()
		{
			// The cached row list is shared by reference with the clone, not copied.
			BitFieldEx newInstance = new BitFieldEx(0, false);
			newInstance._cachedRows = this._cachedRows;
			if (_bitField != null)
			{
				// Point query. There is a single bit field stored as a bit field.
				newInstance._bitField = this._bitField.Clone();
				newInstance._rareValues = null;
				newInstance._elemCount = -1;
			}
			else
			{
				// Range query. The result is a sparse bit field (or a range / interval within a bit field of a given length).
				newInstance._bitField = null;
				// Reached only when neither form is set, as after Clear; the clone becomes a valid
				// empty set of length 0.
				if (_rareValues == null)
				{
					// Empty bit field.
					newInstance._elemCount = 0;
					newInstance._rareValues = new SortedSet<long>();
				}
				else
				{
					newInstance._elemCount = _elemCount;
					newInstance._rareValues = new SortedSet<long>(_rareValues);
				}
			}
			return newInstance;
		}

		/// <summary>
		/// Leaves no active form at all; used only as a reset before loading, which must then set a
		/// form.
		/// </summary>
		private void Clear()
		{
			_bitField = null;
			_rareValues = null;
			_elemCount = -1;
			_cachedRows = null;
		}

		/// <summary>
		/// Leaves a valid empty sparse set of length 0, used as the fallback state after a failed
		/// load.
		/// </summary>
		private void Empty()
		{
			_bitField = null;
			_rareValues = new SortedSet<long>();
			_elemCount = 0;
			_cachedRows = null;
		}

		/// <summary>
		/// Grows the stored field with false bits and copies in each true bit of the appended
		/// field, shifted by the old length. For example, with a stored length of 100 and an
		/// appended length of 50, appended bit 3 becomes bit 103. If the file cannot be loaded it
		/// is deleted and false is returned.
		/// </summary>
		public static bool AppendToBitfieldFile(string bitFieldFileName, BitField appended)
		{
			// This method uses the WriteSafe approach. Be careful as this is not thread safe.
			try
			{
				// Load the current bit field.
				BitFieldEx current = new BitFieldEx(0, false);
				if (!current.LoadFromFile(bitFieldFileName))
				{
					File.Delete(bitFieldFileName);
					return false;
				}
				long padding = current.Length;
				long newLength = padding + appended.Length;
				// Resizes the current bit field.
				current.IncreaseSize(appended.Length, false);
				// Updates the current bit field to be appended.
				for (long i = padding; i < newLength; i++)
				{
					if (appended.Get(i - padding))
					{
						current.Set(i, true);
					}
				}
				// Saves the file.
				return current.SaveToFile(bitFieldFileName);
			}
			catch (Exception ex)
			{
				LANDETROLog.LogWarning("Error appending to bitfield file: {0}", ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// If the main file is missing but its .tmp file exists, the .tmp file is renamed and
		/// loaded. This covers a save interrupted between the delete and the move in SaveToFile.
		/// </summary>
		public bool LoadFromFile(string bitFieldFileName)
		{
			lock (this)
			{
				Clear();
				try
				{
					if (!File.Exists(bitFieldFileName))
					{
						string tmpFileName = GetTmpFileName(bitFieldFileName);
						if (!File.Exists(tmpFileName))
						{
							LANDETROLog.LogWarning("File {0} to load bitfield not found.", bitFieldFileName);
							Empty();
							return false;
						}
						else
						{
							File.Move(tmpFileName, bitFieldFileName);
						}
					}
					using (FileStream stream = new FileStream(bitFieldFileName, FileMode.Open))
					{
						// Header layout matches SaveToTempFile: total length (Int64), element
						// count (Int64), then a one-byte dense flag.
						byte[] buffer = new byte[17];
						stream.Read(buffer, 0, 17);
						long totalLength = BitConverter.ToInt64(buffer, 0);
						long numElements = BitConverter.ToInt64(buffer, 8);
						bool isBitField = BitConverter.ToBoolean(buffer, 16);
						// A count above the length, or a negative count, cannot come from a valid
						// save and aborts the load.
						if (numElements < 0 || numElements > totalLength)
							throw new Exception("Total and count values to load bitfield are inconsistent - total = " + totalLength + ", count = " + numElements);

						if (isBitField)
						{
							_bitField = new BitField(0, false);
							_bitField.LoadFromFile(stream, totalLength, numElements);
						}
						else
						{
							_rareValues = new SortedSet<long>();
							_elemCount = totalLength;
							// Sparse body: numElements Int64 positions, 8 bytes each.
							byte[] eltBuffer = new byte[numElements * 8];
							stream.Read(eltBuffer, 0, (int)(numElements * 8));
							for (int i = 0; i < numElements; i++)
							{
								_rareValues.Add(BitConverter.ToInt64(eltBuffer, i * 8));
							}
						}
						stream.Close();
					}
				}
				catch (Exception ex)
				{
					LANDETROLog.LogWarning("Problem loading bit field from file {0}. Exception: {1}", bitFieldFileName, ex.ToString());
					// Any failure leaves a valid empty set rather than a half-loaded one.
					Empty();
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Forwards to the BitField's CheckCount when dense; for the sparse form it is just the set
		/// size.
		/// </summary>
		internal long CheckCount()
		{
			if (_bitField != null)
				return _bitField.CheckCount();
			else
				return _rareValues.Count;
		}

		/// <summary>
		/// Compares a length and count with a recount of the file. If mem is null, the length and
		/// count come from the file's own header, read before Recount, so the stored count is
		/// checked against the recounted bits.
		/// </summary>
		internal static bool CheckConsistency(BitFieldEx mem, string diskFile)
		{
			if (mem != null)
				LANDETROLog.LogInfo("CheckConsistency -- Mem length {0}, mem count {1}. File is {2}.", mem.Length, mem.Count, diskFile);
			else
				LANDETROLog.LogInfo("CheckConsistency -- only within file.");

			BitFieldEx disk = new BitFieldEx(0, false);
			if (!disk.LoadFromFile(diskFile))
			{
				LANDETROLog.LogWarning("CheckConsistency -- Error when loading control bitfield from {0}.", diskFile);
				return false;
			}

			long len = mem != null ? mem.Length : disk.Length;
			long count = mem != null ? mem.Count : disk.Count;

			disk.Recount();
			if (len != disk.Length || count != disk.Count)
			{
				LANDETROLog.LogWarning("CheckConsistency -- failure. Source len {0}, source count {1}, control len {2}, control count {3}.", len, count, disk.Length, disk.Count);
				return false;
			}
			LANDETROLog.LogInfo("CheckConsistency -- control length {0}, control count {1}", disk.Length, disk.Count);
			return true;
		}

		private static string GetTmpFileName(string fileName)
		{
			return fileName + ".tmp";
		}

		/// <summary>
		/// The target is replaced only after the temporary file is complete, so a failed write
		/// leaves the old file in place.
		/// </summary>
		public bool SaveToFile(string bitFieldFileName)
		{
			string tmpFileName = GetTmpFileName(bitFieldFileName);
			if (!SaveToTempFile(tmpFileName))
				return false;
			try
			{
				if (File.Exists(bitFieldFileName))
				{
					File.Delete(bitFieldFileName);
				}
				File.Move(tmpFileName, bitFieldFileName);
			}
			catch (Exception ex)
			{
				LANDETROLog.LogWarning("Error when completing bitfield save by moving from {0} to {1}. Exception: {2}", tmpFileName, bitFieldFileName, ex.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// The header fields are written in the order LoadFromFile reads them; the sparse body is
		/// the positions in ascending set order.
		/// </summary>
		private bool SaveToTempFile(string bitFieldFileName)
		{
			lock (this)
			{
				if (String.IsNullOrEmpty(bitFieldFileName))
				{
					throw new Exception("No file name was given to save the bitfield.");
				}
				try
				{
					using (Stream stream = new FileStream(bitFieldFileName, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						BinaryWriter writer = new BinaryWriter(stream);
						bool isBitField = IsRare == false;
						long elemCount;
						long countValue;
						if (isBitField)
						{
							elemCount = _bitField.Length;
							countValue = _bitField.Count;
						}
						else
						{
							elemCount = _elemCount;
							countValue = _rareValues.Count;
						}
						writer.Write(elemCount);
						writer.Write(countValue);
						writer.Write(isBitField);
						if (isBitField)
						{
							_bitField.SaveBits(writer);
						}
						else
						{
							foreach (long num in _rareValues)
								writer.Write(num);
						}
						stream.Close();
					}
				}
				catch (Exception ex)
				{
					LANDETROLog.LogWarning("Problem saving bit field to file {0} - Exception is: {1}", bitFieldFileName, ex.ToString());
					return false;
				}
				return true;
			}
		}
		#endregion

		#region Filter evaluation
		/// <summary>
		/// Takes ownership of the given set and row list without copying them.
		/// </summary>
		private BitFieldEx(SortedSet<long> rareValues, long elemCount, List<DRow> cachedRows)
		{
			_rareValues = rareValues;
			_elemCount = elemCount;
			_cachedRows = cachedRows;
		}

		/// <summary>
		/// Works only on the sparse form. Each position times PseudoRowSize gives a pseudo-row ID;
		/// for example, with a size of 64, position 5 maps to ID 320, and a matching row ID 320
		/// maps back to 5. The rows are fetched once and cached. The result keeps this length and
		/// caches its own matching rows, so filtering the result again needs no fetch.
		/// </summary>
		public BitFieldEx EvaluateSmallCollection(List<selmcrmi.FilteringConfig.FilterLine> filterLines, DTable table)
		{
			if (!IsRare)
			{
				LANDETROLog.LogWarning("BitFieldEx evaluation should only be applied to small id sets.");
				return null;
			}
			long rowSizeInBytes = table.PseudoRowSize;
			if (_cachedRows == null)
			{
				List<long> pseudoRowIDs = new List<long>(_rareValues.Count);
				foreach (long value in _rareValues)
					pseudoRowIDs.Add(value * rowSizeInBytes);
				List<PseudoRow> pseudoRows = table.GetPseudoRowsByIds(pseudoRowIDs);
				_cachedRows = table.GetRows(pseudoRows);
			}
			Filtering.FilterEvaluator eval = Filtering.FilterApi.InitFilterEvaluator(filterLines, table);
			SortedSet<long> resultID = new SortedSet<long>();
			List<DRow> resultRows = new List<DRow>(_cachedRows.Count);
			foreach (DRow row in _cachedRows)
			{
				if (eval.IsMatch(row.GetDataRowForEval()))
				{
					resultRows.Add(row);
					resultID.Add(row.Id / rowSizeInBytes);
				}
			}
			resultRows.TrimExcess();
			return new BitFieldEx(resultID, _elemCount, resultRows);
		}

		/// <summary>
		/// A zero or negative increment does nothing. Growing a dense field with false may make it
		/// sparse enough to switch; growing a sparse set with true adds each new position and may
		/// make it dense. For example, sparse length 10 plus 5 with true adds positions 10 to 14.
		/// </summary>
		public void IncreaseSize(long increment, bool fillValue)
		{
			if (increment <= 0)
			{
				return;
			}
			lock (this)
			{
				if (_bitField != null)
				{
					_bitField.IncreaseSize(increment, fillValue);
					if (!fillValue && ShouldChangeToSortedSet())
						ChangeToSortedSet();
				}
				else
				{
					long prevVal = _elemCount;
					_elemCount += increment;
					if (fillValue)
					{
						// The cached rows describe the old contents, so they must be dropped once
						// positions are added.
						_cachedRows = null;
						for (long i = prevVal; i < _elemCount; )
							_rareValues.Add(i++);
						Expand();
					}
				}
			}
		}

		/// <summary>
		/// Switches to sparse when the dense field has become thin, for example after clearing bits
		/// with Set.
		/// </summary>
		public void Compact()
		{
			if (ShouldChangeToSortedSet())
				ChangeToSortedSet();
		}

		/// <summary>
		/// Switches to dense when the sparse set has become crowded.
		/// </summary>
		private void Expand()
		{
			if (ShouldChangeToBitField())
				ChangeToBitField();
		}

		/// <summary>
		/// Positions at or beyond the length read as false instead of failing.
		/// </summary>
		public bool Get(long position)
		{
			lock (this)
			{
				if (_bitField != null)
				{
					if (position >= _bitField.Length)
						return false;
					return _bitField.Get(position);
				}
				else
				{
					if (position >= _elemCount)
						return false;
					return _rareValues.Contains(position);
				}
			}
		}

		/// <summary>
		/// Positions at or beyond the length are ignored. Only adding to a sparse set can change
		/// form here; clearing bits never does, so callers use Compact for that.
		/// </summary>
		public void Set(long position, bool value)
		{
			lock (this)
			{
				// the rows kept by EvaluateSmallCollection are those of the set before the change
				_cachedRows = null;
				if (_bitField != null)
				{
					if (position >= _bitField.Length)
						return;
					_bitField.Set(position, value);
				}
				else
				{
					if (position >= _elemCount)
						return;
					if (value)
					{
						_rareValues.Add(position);
						Expand();
					}
					else
					{
						_rareValues.Remove(position);
					}
				}
			}
		}

		/// <summary>
		/// Both operands are first padded with false to the longer length, so other can be changed
		/// too. When this is sparse and other is dense, the result becomes a copy of other's bits
		/// with this set's positions added, which is dense.
		/// </summary>
		public void Or(BitFieldEx other)
		{
			lock (this)
			{
				lock (other)
				{
					_cachedRows = null;
					long maxLength = Math.Max(Length, other.Length);
					IncreaseSize(maxLength - Length, false);
					other.IncreaseSize(maxLength - other.Length, false);
					if (_bitField != null)
					{
						if (other._bitField != null)
						{
							if (_bitField.Length != other._bitField.Length)
							{
								LANDETROLog.LogWarning("Merging two bitfields of different lengths is not supported.");
								return;
							}
							_bitField.Or(other._bitField);
						}
						else
						{
							if (_bitField.Length != other._elemCount)
							{
								LANDETROLog.LogWarning("Merging two bitfields of different lengths is not supported.");
								return;
							}
							foreach (long pos in other._rareValues)
								_bitField.Set(pos, true);
						}
					}
					else
					{
						if (other._bitField != null)
						{
							if (_elemCount != other._bitField.Length)
							{
								LANDETROLog.LogWarning("Merging two bitfields of different lengths is not supported.");
								return;
							}
							var rareValuesCopy = this.ToSortedSet();
							this._bitField = other._bitField.Clone();
							this._rareValues = null;
							this._elemCount = -1;
							foreach (long pos in rareValuesCopy)
								this._bitField.Set(pos, true);
						}
						else
						{
							if (_elemCount != other._elemCount)
							{
								LANDETROLog.LogWarning("Merging two bitfields of different lengths is not supported.");
								return;
							}

							_rareValues.UnionWith(other._rareValues);
							Expand();
						}
					}
				}
			}
		}

		/// <summary>
		/// Linear scans from both ends; with no set bits the logged min is the length and the max
		/// is -1.
		/// </summary>
		internal void DisplayStats()
		{
			long length = this.Length;
			long count = this.Count;
			
			long firstElem = 0;
			for (; firstElem < length; firstElem++)
				if (this.Get(firstElem))
					break;

			long lastElem = length - 1;
			for (; lastElem > -1; lastElem--)
				if (this.Get(lastElem))
					break;

			LANDETROLog.LogInfo("Displaying bitfield stats - Length = {0} - Count = {1} - Min elem = {2} - Max elem = {3}", length, count, firstElem, lastElem);
		}

		/// <summary>
		/// Both operands are padded to the same length first, as in Or. An AND cannot add elements,
		/// so a sparse operand makes the result sparse: the sparse set's positions are filtered by
		/// the other operand. Dense AND dense is followed by Compact because the result may now be
		/// thin.
		/// </summary>
		public void And(BitFieldEx other)
		{
			lock (this)
			{
				lock (other)
				{
					_cachedRows = null;
					long maxLength = Math.Max(Length, other.Length);
					IncreaseSize(maxLength - Length, false);
					other.IncreaseSize(maxLength - other.Length, false);
					if (_bitField != null)
					{
						if (other._bitField != null)
						{
							if (_bitField.Length != other._bitField.Length)
							{
								LANDETROLog.LogWarning("Merging two bitfields of different lengths is not supported.");
								return;
							}
							_bitField.And(other._bitField);
							this.Compact();
						}
						else
						{
							if (_bitField.Length != other._elemCount)
							{
								LANDETROLog.LogWarning("Merging two bitfields of different lengths is not supported.");
								return;
							}
							var newRareElements = new SortedSet<long>();
							foreach (long val in other._rareValues)
							{
								if (_bitField.Get(val))
									newRareElements.Add(val);
							}
							this._rareValues = newRareElements;
							this._elemCount = other._elemCount;
							this._bitField = null;
						}
					}
					else
					{
						if (other._bitField != null)
						{
							if (_elemCount != other._bitField.Length)
							{
								LANDETROLog.LogWarning("Merging two bitfields of different lengths is not supported.");
								return;
							}
							var newRareElements = new SortedSet<long>();
							foreach (long val in this._rareValues)
							{
								if (other._bitField.Get(val))
									newRareElements.Add(val);
							}
							this._rareValues = newRareElements;
						}
						else
						{
							if (_elemCount != other._elemCount)
							{
								LANDETROLog.LogWarning("Merging two bitfields of different lengths is not supported.");
								return;
							}

							_rareValues.IntersectWith(other._rareValues);
						}
					}
				}
			}
		}

		/// <summary>
		/// A dense field whose count is cached and has few false bits becomes the sparse set of
		/// those false positions instead of being flipped. For example, with length 10,000,000 and
		/// count 9,999,000 there are 1000 zeros; 10,000 is above 4096 and 1000 is below 32768, so
		/// the result is sparse with 1000 elements. A sparse set always becomes dense.
		/// </summary>
		public void Not()
		{
			lock (this)
			{
				_cachedRows = null;
				if (_bitField != null)
				{
					var makeRare = _bitField.HasCountCached && (_bitField.Length - _bitField.Count < 1 || (_bitField.Length / (_bitField.Length - _bitField.Count) > RARE_BIT_FIELD_RATIO && _bitField.Length - _bitField.Count < MAX_RARE_BIT_FIELD_ELEMENTS));
					if (makeRare)
					{
						_rareValues = _bitField.ToSortedSet(false);
						_elemCount = _bitField.Length;
						_bitField = null;
					}
					else
						_bitField.Not();
				}
				else
				{
					var newBF = new BitField(_elemCount, true);
					foreach (long elem in _rareValues)
						newBF.Set(elem, false);
					_bitField = newBF;
					_rareValues = null;
					_elemCount = -1;
				}
			}
		}
		#endregion

		#region Public properties or methods
		public long Length
		{
			get
			{
				lock (this)
				{
					if (_bitField != null)
						return _bitField.Length;
					else
						return _elemCount;
				}
			}
		}

		/// <summary>
		/// Returns a new set in both forms, so callers can change it freely; the dense path tests
		/// every bit in turn.
		/// </summary>
		public SortedSet<long> ToSortedSet()
		{
			lock (this)
			{
				SortedSet<long> result;
				if (_bitField != null)
				{
					result = new SortedSet<long>();
					long bfLen = _bitField.Length;
					for (int i = 0; i < bfLen; i++)
					{
						if (_bitField.Get(i))
							result.Add(i);
					}
				}
				else
				{
					result = new SortedSet<long>(_rareValues);
				}
				return result;
			}
		}

		/// <summary>
		/// The sparse path writes each position times pseudoRowSize as the first Const.REC_ID_SIZE
		/// bytes of its BitConverter encoding, in ascending order, starting at the stream's
		/// beginning. It returns the number of IDs written.
		/// </summary>
		public long ToFastStream(FastSeekStream stream, int pseudoRowSize, DQueryProgressNode recordsProcessedProgress, long totalRowCount, out long recordIDsWritten)
		{
			lock (this)
			{
				if (_bitField != null)
					return _bitField.ToFastStream(stream, pseudoRowSize, recordsProcessedProgress, totalRowCount, out recordIDsWritten);

				recordsProcessedProgress.Start();
				recordsProcessedProgress.SetProgress(0, "Saving sorted set IDs to cache file.");
				recordIDsWritten = 0;
				int pos = 0;
				byte[] buffer = new byte[_rareValues.Count * Const.REC_ID_SIZE];
				foreach (long val in _rareValues)
				{
					byte[] valBytes = BitConverter.GetBytes(val * pseudoRowSize);
					for (int i = 0; i < Const.REC_ID_SIZE; )
						buffer[pos++] = valBytes[i++];
				}
				lock (stream)
				{
					stream.Seek(0, SeekOrigin.Begin);
					stream.Write(buffer, 0, pos);
					recordIDsWritten = _rareValues.Count;
				}
				recordsProcessedProgress.SetProgress(1, "Saved sorted set IDs to cache file.");
				recordsProcessedProgress.Stop();
				return recordIDsWritten;
			}
		}

		/// <summary>
		/// The sparse path inserts one (key, position times pseudoRowSize) pair per element, adds
		/// their number to insertedRecords and returns the new total; crtProcessedRecords is left
		/// unchanged on this path.
		/// </summary>
		public long AppendToIndex3File(Index3File indexFile, int pseudoRowSize, uint key, DQueryProgressNode recordsProcessedProgress, ref long crtProcessedRecords, ref long insertedRecords, long totalRowCount)
		{
			lock (this)
			{
				if (_bitField != null)
					return _bitField.AppendToIndex3File(indexFile, pseudoRowSize, key, recordsProcessedProgress, ref crtProcessedRecords, ref insertedRecords, totalRowCount);

				List<KeyValuePair<uint, long>> inserted = new List<KeyValuePair<uint, long>>(_rareValues.Count);
				foreach (long val in _rareValues)
				{
					inserted.Add(new KeyValuePair<uint, long>(key, val * pseudoRowSize));
				}
				if (inserted.Count > 0)
				{
					lock (indexFile)
						indexFile.InsertValues(inserted);
					insertedRecords += inserted.Count;
				}
				return insertedRecords;
			}
		}

		/// <summary>
		/// first and last are 0-based ranks in ascending order, not positions. For example, with
		/// the set {2, 7, 9}, first 1, last 2 and multiplier 10, the result is [70, 90].
		/// </summary>
		public List<long> GetIntervalValuesMultiplied(long first, long last, int valMultiplier)
		{
			lock (this)
			{
				if (_bitField != null)
					return _bitField.GetIntervalValuesMultiplied(first, last, valMultiplier);

				if (first > last || first < 0 || last >= _rareValues.Count)
				{
					LANDETROLog.LogWarning("Cannot get records from {0} to {1}. Total available records count is {2}.", first, last, _rareValues.Count);
					return null;
				}

				int resultIntSize = (int)(last - first + 1);
				if (resultIntSize <= 0)
					return null;

				List<long> result = new List<long>(resultIntSize);
				long count = 0;
				foreach (long value in _rareValues)
				{
					if (count < first)
					{
						count++;
						continue;
					}
					else if (count > last)
						break;
					result.Add(value * valMultiplier);
					count++;
				}
				return result;
			}
		}

		public long Count
		{
			get
			{
				lock (this)
				{
					if (_bitField != null)
						return _bitField.Count;
					else
						return _rareValues.Count;
				}
			}
		}

		/// <summary>
		/// Only the dense form keeps a count that can be recomputed; the sparse count is always the
		/// set size.
		/// </summary>
		public void Recount()
		{
			lock (this)
			{
				if (_bitField != null)
					_bitField.Recount();
			}
		}

		/// <summary>
		/// True for the sparse form; false when dense and also after Clear.
		/// </summary>
		public bool IsRare
		{
			get
			{
				bool result;
				lock (this)
				{
					result = _rareValues != null;
				}
				return result;
			}
		}
		#endregion
	}
}

/*
 * Keeps a cache of tag entries, grouped by event and OS version and loaded from an XML file, and
 * converts tag lists to and from the delimited text stored in event rows. TagList reads and writes
 * the XML form of TagEntry records. ExtTagsMgr fills a table keyed by event ID whose values are
 * TagsPerEvent objects; each of these holds one list per OS version, in file order, and answers
 * lookups by OS and position. ExtTagsMgr also parses strings of the form %@id@value~id~% into
 * value and id lists and builds such strings back. LANDETROEventsMgr passes each request to one of
 * two managers, chosen by the exact event source name.
 */
using System;
using System.Collections.Generic;
using ODBCModuleWrapper;
using selmcrmi;
using System.Collections;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.Serialization;

namespace EvtMgrs
{
    /// <summary>
    /// XmlSerializer writes each public field as an element of an entry in the tag file.
    /// </summary>
    [System.Serializable]
    public class TagEntry
    {
        public int eventID;
        public string tagID;
        public string osVersion;
        public string tagName;
    }


    /// <summary>
    /// Root object of the tag XML file. The order of entries is kept, and it later fixes the index
    /// of each tag for an event and OS.
    /// </summary>
    [System.Serializable]
    public class TagList
    {
        /// <summary>
        /// Starting with an empty list lets a new TagList be filled and saved directly;
        /// XmlSerializer also uses this constructor when reading.
        /// </summary>
        public TagList()
        { entries = new List<TagEntry>(); }

        public List<TagEntry> entries;

        /// <summary>
        /// Returns null on any failure, such as a missing file or bad XML, after logging the
        /// exception; callers must check for null before reading entries.
        /// </summary>
        public static TagList LoadTags(string _path)
        {
            TagList tl = null;
            StreamReader sr = null;
            try
            {
                LANDETROLog.LogInfo("Loading tag entries from {0}", _path);
                sr = new StreamReader(_path);
                // Let's build the serializer properly
                XmlSerializer ser = new XmlSerializer(typeof(TagList));
                XmlReaderSettings settings = new XmlReaderSettings();
                // The reader rejects any DTD and resolves no external resources, so only the
                // document body is read.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                tl = (TagList)ser.Deserialize(XmlReader.Create(sr, settings));
                
                LANDETROLog.LogInfo("Loaded {0} tag entries from {1}", tl.entries.Count, _path);
            }
            catch (Exception e)
            { LANDETROLog.LogException(e); }

            // Closing is done outside the try, so the file is released on success and on failure
            // alike.
            if (sr != null)
            { sr.Close(); }

            return tl;
        }


        /// <summary>
        /// Returns true only when the whole list was serialized. The writer is flushed and closed
        /// in both cases, and any existing file at _destPath is overwritten.
        /// </summary>
        public bool SaveTags(string _destPath)
        {
            bool ret = false;
            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(_destPath);
                XmlSerializer ser = new XmlSerializer(typeof(TagList));
                ser.Serialize(sw, this);
                LANDETROLog.LogInfo("Saved {0} entried to {1}", entries.Count, _destPath);
                ret = true;
            }
            catch (Exception e)
            { LANDETROLog.LogException(e); }
            if (sw != null)
            { sw.Flush(); sw.Close(); }

            return ret;
        }
    }

    /// <summary>
    /// Holds the tags for one event ID, grouped by OS version. Each OS maps to a List of TagEntry
    /// in the order AddEntryToCache received them, so index 0 is the first entry loaded for that
    /// event and OS.
    /// </summary>
    public class TagsPerEvent
    {
        protected int eventID;
        protected Hashtable lstTagsPerEvent;

        public TagsPerEvent(int eventid)
        {
            eventID = eventid;
            // Synchronized wraps each single Hashtable call in a lock.
            lstTagsPerEvent = Hashtable.Synchronized(new Hashtable());
        }

        /// <summary>
        /// Returns the tagID at position index for the OS, or null when the OS is unknown or index
        /// is past the end. A negative index makes the list throw, which is logged and also gives
        /// null. Example: with three entries for one OS, index 2 gives the third entry's tagID and
        /// index 3 gives null.
        /// </summary>
        public string GetTag(string osVersion, int index)
        {
            try
            {
                if (!lstTagsPerEvent.ContainsKey(osVersion))
                {
                    LANDETROLog.LogError("Cannot find tags for os {0}", osVersion);
                    return null;
                }

                List<TagEntry> ent = (List<TagEntry>)lstTagsPerEvent[osVersion];
                if (ent.Count <= index)
                {
                    LANDETROLog.LogWarning("Cannot find tags for {2}, index {0} on os {1}", index, osVersion, eventID);
                    return null;
                }
                return ent[index].tagID;
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error getting tag per event {0}, {1}, os {2}, index {3}/{4}",
                    e.Message,
                    e.InnerException != null ? e.InnerException.Message : "",
                    osVersion, index, eventID);
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetTag, but it returns tagName.
        /// </summary>
        public string GetTagName(string osVersion, int index)
        {
            try
            {
                if (!lstTagsPerEvent.ContainsKey(osVersion))
                {
                    LANDETROLog.LogError("Cannot find tags for os {0}", osVersion);
                    return null;
                }

                List<TagEntry> ent = (List<TagEntry>)lstTagsPerEvent[osVersion];
                if (ent.Count <= index)
                {
                    LANDETROLog.LogWarning("Cannot find tags for {2}, index {0} on os {1}", index, osVersion, eventID);
                    return null;
                }
                return ent[index].tagName;
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error getting tag per event {0}, {1}, os {2}, index {3}/{4}",
                    e.Message,
                    e.InnerException != null ? e.InnerException.Message : "",
                    osVersion, index, eventID);
            }
            return null;
        }

        /// <summary>
        /// Creates the OS list the first time that OS appears. A null entry or a null osVersion
        /// throws inside the try and is only logged, with -1 as the event id when the entry itself
        /// is null.
        /// </summary>
        public void AddEntryToCache(TagEntry entry)
        {
            List<TagEntry> lstVersion = null;
            try
            {
                if (!lstTagsPerEvent.ContainsKey(entry.osVersion))
                {
                    lstVersion = new List<TagEntry>();
                    lstTagsPerEvent.Add(entry.osVersion, lstVersion);
                    LANDETROLog.LogInfo("Added list for evid {0}, on os:{1}", entry.eventID, entry.osVersion);
                }
                else
                { lstVersion = (List<TagEntry>)lstTagsPerEvent[entry.osVersion]; }
                lstVersion.Add(entry);
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error to add entry to cache for event id {2}, error: {0}, {1}",
                    e.Message,
                    e.InnerException != null ? e.InnerException.Message : "",
                    entry != null ? entry.eventID : -1);
            }
        }
    }

    public class ExtTagsMgr
    {
        protected const string ID_START_SEPARATOR = "%@";
        protected const string ID_END_SEPARATOR = "@";
        protected const string TAG_START_SEPARATOR = "~";
        protected const string TAG_END_SEPARATOR = "~%";

        // as long as the ids of EXT_TAGS next to REL_EXT_TAGS, which are read 8 characters each
        protected const string DEFAULT_ID_PLACEHOLDER = "00000000";

        /// <summary>
        /// Maps a boxed int event ID to its TagsPerEvent. Lookups with an int find the entry
        /// because boxed ints compare by value.
        /// </summary>
        protected Hashtable lstTags;
        /// <summary>
        /// True only when the file load added at least one entry.
        /// </summary>
        protected bool tagsAreLoaded;

        public ExtTagsMgr()
        {
            lstTags = Hashtable.Synchronized(new Hashtable());
            // The cache is filled once, here, from the XML file.
            tagsAreLoaded = LoadTagsFromFile();
        }

        public bool TagsAreLoaded { get { return tagsAreLoaded; } }

        /// <summary>
        /// Groups entries by event ID, creating the TagsPerEvent the first time an ID appears, and
        /// then lets that object group the entry by OS.
        /// </summary>
        protected void AddEntryToCache(TagEntry entry)
        {
            TagsPerEvent ev = null;
            try
            {
                if (!lstTags.ContainsKey(entry.eventID))
                {
                    ev = new TagsPerEvent(entry.eventID);
                    lstTags.Add(entry.eventID, ev);
                }
                else
                { ev = (TagsPerEvent)lstTags[entry.eventID]; }
                ev.AddEntryToCache(entry);
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error inserting entry into tags cache {0}, {1}",
                    e.Message,
                    e.InnerException != null ? e.InnerException.Message : "");
            }
        }
        /// <summary>
        /// Loads the tags from the xml
        /// </summary>
        /// <returns>true if loaded successfully, false otherwise</returns>
        protected bool LoadTagsFromFile()
        {
            bool ret = false;
            // The file name is fixed; it is placed under the configured data folder and joined
            // with a backslash.
            string path = Config.DataFolder + '\\' +"extended_tags.xml";
            LANDETROLog.LogInfo("Loading tags from {0}", path);
            try
            {
                // LoadTags returns null on failure; reading tlist.entries then throws, and the
                // catch makes the method return false.
                TagList tlist = TagList.LoadTags(path);
                // add the tags to the hashtable
                TagEntry ent = null;
                for (int i = 0; i < tlist.entries.Count; i++)
                {
                    ent = tlist.entries[i];
                    AddEntryToCache(ent);
                }
                LANDETROLog.LogInfo("Added {0} entries to tags cache", tlist.entries.Count);
                // A file that is valid but has no entries also gives false.
                if (tlist.entries.Count > 0)
                { ret = true; }
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error loading tags {0}, {1}",
                    e.Message,
                    e.InnerException != null ? e.InnerException.Message : "");
            }
            return ret;
        }
        // legacy code
        protected bool LoadTagsFromDB()
        {
            bool ret = false;
            DBAccessWr DbConn = null;
            LANDETROLog.LogInfo("Loading tags from DB..");
            try
            {
                DbConn = new DBAccessWr();
                if (!DbConn.Connect())
                {
                    LANDETROLog.LogError("ERROR: cannot connect to the database to get extended tags");
                    return false;
                }
                // Reads every row of TAGS_PER_EVENT. Only OS_VERSION, TAG_ID and EVENT_ID are
                // used, so tagName stays null for entries loaded this way.
                ODBCRecordSetWr rs = DbConn.CreateRecordSet("SELECT * FROM TAGS_PER_EVENT");
                if (rs == null)
                {
                    throw new Exception("Cannot create recordset to get extended tags");
                }

                ODBCRowSetWr rst = rs.CreateRowSet();
                int rsCount = rs.GetRecordCount();
                // Fetches rows 0 to rsCount-1 into rst in one call; if the fetch fails, the load
                // ends through the catch.
                if (!rs.Fetch(rst, 0, rsCount - 1))
                {
                    throw new Exception("Cannot create rowset to get extended tags");
                }

                ODBCRowWr rowEvent = null;
                TagEntry tentry = null;
                // cach all the entries
                for (int i = 0; i < rsCount; i++)
                {
                    rowEvent = rst.GetRowAt(i);
                    tentry = new TagEntry();
                    tentry.osVersion = rowEvent.GetStringField("OS_VERSION");
                    tentry.tagID = rowEvent.GetStringField("TAG_ID");
                    tentry.eventID = rowEvent.GetIntField("EVENT_ID");
                    AddEntryToCache(tentry);
                }
                LANDETROLog.LogInfo("Added {0} entries to tags cache", rsCount);
                if (rsCount > 0)
                { ret = true; }

                // Keeps rs reachable up to this point, after every row of rst has been read.
                GC.KeepAlive(rs);
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error loading tags {0}, {1}",
                    e.Message,
                    e.InnerException != null ? e.InnerException.Message : "");
            }

            // Disconnects after success and after a caught failure; the early return above happens
            // only when Connect failed.
            if (DbConn != null && DbConn.IsConnected())
            { DbConn.Disconnect(); }

            return ret;
        }

        /// <summary>
        /// Returns null for an unknown event; otherwise it returns whatever TagsPerEvent.GetTag
        /// gives for that OS and position.
        /// </summary>
        public string GetTag(int eventID, string osVersion, int index)
        {
            try
            {
                if (!lstTags.Contains(eventID))
                {
                    LANDETROLog.LogWarning("Cannot find tags for eventid {0}, os {1}", eventID, osVersion);
                    return null;
                }
                TagsPerEvent ent = (TagsPerEvent)lstTags[eventID];
                return ent.GetTag(osVersion, index);
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error .. {0}, {1}, evid {2}, os {3}, index {4}",
                                e.Message,
                                e.InnerException != null ? e.InnerException.Message : "",
                                eventID, osVersion, index);
            }
            return null;
        }

        public List<string> GetSysTagsFromRow(ODBCRowWr _eventRow)
        {
            List<string> sysTagsValues = null;
            List<string> dummyExtTagsHashes = null;

            try
            {
                string _sysTags = _eventRow.GetStringField("SYS_TAGS");
                if (_sysTags.Length == 0)
                {
                 // that's okay - some events have no sys tags
                    return sysTagsValues;
                }

                // sys tags are recorded exactly as ext tags, so reuse the same parsing routine
                if (GetExtTagsFromString(_sysTags, 2, out sysTagsValues, out dummyExtTagsHashes))
                {
                    return sysTagsValues;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: error getting sys tags from row: {0}", e.Message);
            }
            
            return sysTagsValues; 
        }

        /// <summary>
        /// Reads the values from EXT_TAGS in both branches; REL_EXT_TAGS only decides the id width.
        /// When REL_EXT_TAGS is empty, the ids are two characters and the hash list is emptied;
        /// otherwise the ids are eight characters and are returned as hashes. If reading the row
        /// fields throws, it returns false with both lists null.
        /// </summary>
        public bool GetExtTagsFromRow(ODBCRowWr _eventRow, out List<string> _extTagsValues, out List<string> _extTagsHashes)
        {
            bool ret = false;

            _extTagsValues = null;
            _extTagsHashes = null;

            try
            {
                string _relExtTags = _eventRow.GetStringField("REL_EXT_TAGS");
                string _extTags = _eventRow.GetStringField("EXT_TAGS");

                if (_relExtTags.Length == 0)
                {
                    // legacy code, 2-digit identifier
                    ret = GetExtTagsFromString(_extTags, 2, out _extTagsValues, out _extTagsHashes);
                    _extTagsHashes.Clear();
                }
                else
                {
                    ret = GetExtTagsFromString(_extTags, 8, out _extTagsValues, out _extTagsHashes);
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: error getting ext tags from row: {0}", e.Message);
            }
            
            return ret;
        }

        public bool GetExtTagsFromString(string _extTags, int _tagLength, out List<string> _extTagsValues, out List<string> _extTagsHashes)
        {
            _extTagsValues = new List<string>();
            _extTagsHashes = new List<string>();
            bool ret = false;
           
            try
            {
                StringBuilder recomposer = new StringBuilder();
                int recomposerEndCursor = 0;
                ParseState currentParseState = ParseState.getTag;
                int extTagsCursor;
                string recomposerEndCursorString = "";

                // Example with _tagLength 2 and input %@ab@hi~ab~%: cursors 0-1 finish getTag;
                // cursors 2-3 give hash ab and end string ~ab, and the @ at 4 is skipped. Cursors
                // 5-6 add h and i, and cursors 7-9 match ~ab, giving hi~ab, which is trimmed to
                // hi. The cursor then jumps by 2, past ~%, to the end.
                for (extTagsCursor = 0; extTagsCursor < _extTags.Length; extTagsCursor++)
                {
                    // add one character
                    recomposer.Append(_extTags[extTagsCursor]);

                    switch (currentParseState)
                    {
                        case ParseState.getTag:
                            // Only the count is checked: whatever two characters follow each value
                            // are taken as the start separator.
                            if (recomposer.Length == ID_START_SEPARATOR.Length)
                            {
                                recomposer.Clear();
                                // we found a tag, look for the hash after
                                currentParseState = ParseState.getHash;
                            }
                            break;
                        case ParseState.getHash:
                            if (recomposer.Length == _tagLength)
                            {
                                _extTagsHashes.Add(recomposer.ToString());

                                // build the ending separator of the value
                                recomposerEndCursorString = TAG_START_SEPARATOR + recomposer.ToString();
                                recomposer.Clear();
                                // and extract a little more
                                extTagsCursor += ID_END_SEPARATOR.Length;
                                currentParseState = ParseState.getValue;
                            }
                            break;
                        case ParseState.getValue:
                            // recomposerEndCursor counts how many characters of ~id have matched
                            // in a row. Every character, matched or not, stays in recomposer, so
                            // the match is cut off the end afterwards.
                            if (recomposerEndCursorString[recomposerEndCursor] == _extTags[extTagsCursor])
                            {
                                recomposerEndCursor++;
                                if (recomposerEndCursor == recomposerEndCursorString.Length)
                                {
                                    string tmp = recomposer.ToString();

                                    // remove the ending separator from the tag
                                    _extTagsValues.Add(tmp.Substring(0, tmp.Length - recomposerEndCursorString.Length));

                                    // extract the remaining separator chars
                                    extTagsCursor += TAG_END_SEPARATOR.Length;
                                    currentParseState = ParseState.getTag;
                                    recomposer.Clear();
                                    recomposerEndCursorString = "";
                                    recomposerEndCursor = 0;
                                }
                            }
                            else // stale "~"
                            { recomposerEndCursor = 0; }
                            break;
                    }
                }
                // This point is also reached when the string ends inside a tag, in which case the
                // two lists can differ in length.
                ret = true;

            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: error getting ext tags from string {0}, error: {1}", _extTags, e.Message);
            }

            return ret;
        }

        public bool RecomposeExtTags(List<string> _extTagsValues, List<string> _extTagsHashes,
                                        out string _extTags, out string _relExtTags)
        {
            bool ret = false;

            _extTags = "";
            _relExtTags = "";

            try
            {
                StringBuilder extTags = new StringBuilder();
                StringBuilder relExtTags = new StringBuilder();

                string hash = "";
                for (int i = 0; i < _extTagsValues.Count; i++)
                {
                    if (i < _extTagsHashes.Count)
                    { hash = _extTagsHashes[i]; }
                    else
                    { hash = DEFAULT_ID_PLACEHOLDER; }

                    extTags.AppendFormat(
                        "{0}{1}{2}{3}{4}{5}{6}",
                        ID_START_SEPARATOR, hash, ID_END_SEPARATOR,
                        _extTagsValues[i], TAG_START_SEPARATOR, hash,
                        TAG_END_SEPARATOR
                                        );
                    
                    // {1:00} pads the position to at least two digits, so the first value gets 01.
                    relExtTags.AppendFormat(
                        "{0}{1:00}{2}{3}{4}{5:00}{6}",
                        ID_START_SEPARATOR, i + 1, ID_END_SEPARATOR,
                        _extTagsValues[i], TAG_START_SEPARATOR, i + 1,
                        TAG_END_SEPARATOR
                                        );
                }

                 _extTags = extTags.ToString();
                 _relExtTags = relExtTags.ToString();
                 // If building throws, for example on a null list, this is skipped and the method
                 // returns false with both outputs empty.
                 ret = true;
            }
            catch(Exception e)
            {
                LANDETROLog.LogError("ERROR: error recomposing ext tags: {0}", e.Message);
            }

            return ret;
        }

        /// <summary>
        /// Uses the same layout as REL_EXT_TAGS, with two-digit positions as ids, and
        /// GetSysTagsFromRow parses the result back. Returns an empty string for an empty list, and
        /// also, after logging, when building fails, for example on a null list.
        /// </summary>
        public string RecomposeSystTags(List<string> _sysTags)
        {
            try
            {
                StringBuilder sysTags = new StringBuilder();

                for (int i = 0; i < _sysTags.Count; i++)
                {
                 
                    sysTags.AppendFormat(
                        "{0}{1:00}{2}{3}{4}{5:00}{6}",
                        ID_START_SEPARATOR, i + 1, ID_END_SEPARATOR,
                        _sysTags[i], TAG_START_SEPARATOR, i+1,
                        TAG_END_SEPARATOR
                                        );
                }

                return sysTags.ToString();
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: error recomposing sys tags: {0}", e.Message);
            }

            return "";
        }

        /// <summary>
        /// Same lookup as GetTag, but it returns the tag name, which is null for entries loaded
        /// without one.
        /// </summary>
        public string GetTagName(int eventID, string osVersion, int index)
        {
            try
            {
                if (!lstTags.Contains(eventID))
                {
                    LANDETROLog.LogWarning("Cannot find tags for eventid {0}, os {1}", eventID, osVersion);
                    return null;
                }
                TagsPerEvent ent = (TagsPerEvent)lstTags[eventID];
                return ent.GetTagName(osVersion, index);
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error .. {0}, {1}, evid {2}, os {3}, index {4}",
                                e.Message,
                                e.InnerException != null ? e.InnerException.Message : "",
                                eventID, osVersion, index);
            }
            return null;
        }
    }

    /// <summary>
    /// Routes each request by the exact source string: the LANguard name goes to languardEventMgr
    /// and the EventsManager audit name goes to checkEventMgr. Any other source gets an empty
    /// string or an empty list.
    /// </summary>
    public class LANDETROEventsMgr
    {
		//Constants
		protected const string LANGUARD_SOURCE_NAME = "LANDETRO LANguard";
        protected const string ESM_AUDIT_SOURCE_NAME = "LANDETRO EventsManager";
		/// <summary>
		/// These are the same values as in ExtTagsMgr, so AddReplacementString writes the layout
		/// that GetExtTagsFromString reads.
		/// </summary>
		protected const string ID_START_SEPARATOR = "%@";
		protected const string ID_END_SEPARATOR = "@";
		protected const string TAG_START_SEPARATOR = "~";
		protected const string TAG_END_SEPARATOR = "~%";

        // class members 
        protected LANguardMgr languardEventMgr;
        protected CheckEventMgr checkEventMgr;
        protected bool isInitialized = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="LANDETROEventsMgr"/> class.
        /// </summary>
        public LANDETROEventsMgr()
        {
            languardEventMgr = new LANguardMgr();
            checkEventMgr = new CheckEventMgr();
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void  Initialize()
        {
            // Only checkEventMgr is initialized here, and calls after the first do nothing.
            if (!isInitialized)
            {
                checkEventMgr.Initialize();
                isInitialized = true;
            }
        }

        /// <summary>
        /// Gets the computer.
        /// </summary>
        /// <param name="_source">The _source.</param>
        /// <param name="_eventDescription">The _event desription.</param>
        /// <returns></returns>
        public string  GetComputer(string _source, string _eventDescription)
        {
            // String == is an exact, case-sensitive comparison, so a source must match these
            // constants character for character.
            if (_source == LANGUARD_SOURCE_NAME)
                return (languardEventMgr.GetComputer(_eventDescription));
            else if (_source == ESM_AUDIT_SOURCE_NAME)
                return (checkEventMgr.GetComputer(_eventDescription));
            else 
                return "";
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <param name="_eventID">The _event ID.</param>
        /// <param name="_source">The _source.</param>
        /// <param name="_categoryNumber">The _category number.</param>
        /// <returns></returns>
        public string  GetDescription(int _eventID, string _source, int _categoryNumber)
        {
            if (_source == LANGUARD_SOURCE_NAME)
                return languardEventMgr.GetDescription(_eventID, _categoryNumber);
            else if (_source == ESM_AUDIT_SOURCE_NAME)
                return checkEventMgr.GetDescription(_eventID, _categoryNumber);
            else 
                return "";
        }
        /// <summary>
        /// Gets the extendeD_ tags.
        /// </summary>
        /// <param name="_source">The _source.</param>
        /// <param name="_eventID">The _event ID.</param>
        /// <param name="_eventDescription">The _event desription.</param>
        /// <param name="_importantField">The _important field.</param>
        /// <returns></returns>
        public List<string> GetExtendedTags(int _eventID, string _source, string _eventDescription, ref string _importantField)
        {
            // _importantField is passed by reference to the chosen manager; for any other source
            // it is left unchanged.
            if (_source == LANGUARD_SOURCE_NAME)
                return languardEventMgr.GetExtendedTags(_eventID, _eventDescription, ref _importantField);
            else if (_source == ESM_AUDIT_SOURCE_NAME)
                return checkEventMgr.GetExtendedTags(_eventID, _eventDescription, ref _importantField);
            else
                return new List<string>();
        }
		/// <summary>
		/// Gets the category.
		/// </summary>
		/// <param name="_eventID">The _event ID.</param>
		/// <param name="_source">The _source.</param>
		/// <param name="_categoryNumber">The _category number.</param>
		/// <returns></returns>
        public string  GetCategory(int _eventID, string _source, int _categoryNumber)
        {
            if (_source == LANGUARD_SOURCE_NAME)
                return languardEventMgr.GetCategory(_eventID, _categoryNumber);
            else if (_source == ESM_AUDIT_SOURCE_NAME)
                return checkEventMgr.GetCategory(_eventID, _categoryNumber);
            else
                return "";
        }
        public static void AddReplacementString(StringBuilder _tagsRepository, string _replacementStringToAdd, string _tagID)
		{
            _tagsRepository.AppendFormat(
                                    "{0}{1}{2}{3}{4}{5}{6}",
                                    ID_START_SEPARATOR, _tagID, ID_END_SEPARATOR, _replacementStringToAdd, TAG_START_SEPARATOR, _tagID,
                                    TAG_END_SEPARATOR
                                    );
		}
    }
}

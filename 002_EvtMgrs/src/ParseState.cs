namespace EvtMgrs
{
    /// <summary>
    /// States of the tag-string scanner of ExtTagsMgr.GetExtTagsFromString.
    /// </summary>
    public enum ParseState
    {
        getTag,
        getHash,
        getValue
    }
}

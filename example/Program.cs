/*
 * Inserts three events into the main database, then filters them by event id and prints the
 * matches. It also sends a logon event and a service event to the graphics cache and saves a tag
 * list to the data folder before reading back one tag name. Finally it stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DLib;
using DLib.Common;
using DLib.v2;
using DLib.v2.Filter;
using EvtMgrs;
using selmcrmi.FilteringConfig;

// A client of the DLib server and of the event managers. DLibServer is started by the client
// library when it is not running; the data goes to the folders of the settings (selmcrmi.ini).
internal static class Program
{
    private static void Main()
    {
        var rows = new List<DRow>();
        for (int i = 0; i < 3; i++)
        {
            DRow row = DLibAPI.MainDBaseGetRow("events");
            row.SetValue("date", DateTime.Now);
            row.SetValue("rule name", i == 1 ? "logon failed" : "logon");
            row.SetValue("monitored machine", "PC" + i);
            // The event ids come out as 4624, 4625, 4624, so two rows of this batch match the
            // filter below. Rows left by earlier runs can raise the count.
            row.SetValue("event id", 4624 + i % 2);
            rows.Add(row);
        }
        Console.WriteLine("inserted: " + DLibAPI.MainDBaseInsertNRows("events", rows));

        DTable table = DLibAPI.GetMainDBaseTable("events");
        var lines = new List<FilterLine> { new FilterLine { FieldName = "event id", FieldOperator = FieldOperator.EQUALS, FieldType = FieldType.Integer, StringValue = "4624" } };
        int error;
        string message;
        // AddQuery returns the key of the query, and RunQuery, GetResultsCountForQuery and
        // GetResultsForQuery all take that key.
        string query = table.AddQuery(new DQuery(table, lines, null), out error, out message);
        table.RunQuery(query, true);
        Console.WriteLine("event 4624: {0} of {1} rows", table.GetResultsCountForQuery(query), table.RowCount);
        // Asks for the results at positions 0 to 9 of the query.
        foreach (DRow row in table.GetResultsForQuery(query, 0, 9))
            Console.WriteLine("  {0}  {1}", ByteConverter.ToString(row.GetValue("monitored machine")), ByteConverter.ToString(row.GetValue("rule name")));

        var cache = new GraphicsCacheMgr();
        Console.WriteLine("logon cached: " + cache.AddLogonEvent(528, DateTime.Now, "PC1", true, new List<string> { "bob", "CORP" }));
        Console.WriteLine("service cached: " + cache.AddServiceEvent(7036, DateTime.Now, "PC1", new List<string> { "Spooler", "Running" }));
        // Stops the cache once both events have been added.
        cache.StopCache();

        var tags = new TagList();
        tags.entries.Add(new TagEntry { eventID = 4624, osVersion = "6.1", tagID = "A1B2C3D4", tagName = "TargetUserName" });
        // The data folder is created before the tags are saved, so that the file has a folder to
        // go into.
        Directory.CreateDirectory(selmcrmi.Config.DataFolder);
        tags.SaveTags(Path.Combine(selmcrmi.Config.DataFolder, "extended_tags.xml"));
        // Asks for tag 0 of the event id and version just saved; that entry is the only one in the
        // list.
        Console.WriteLine("tag 0 of event 4624: " + new ExtTagsMgr().GetTagName(4624, "6.1", 0));

        // Stops the server before the program ends.
        ServerMgr.GetServerInterface().Stop();
    }
}

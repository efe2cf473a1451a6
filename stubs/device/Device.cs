// Stand-in for the time-attendance or access device that Program reads: it can't be had here.
// `mono Device.exe PORT KIND FILE` listens on 127.0.0.1:PORT, one connection at a time, and answers
// the line protocol that the Pull SDK and zkemkeeper stand-ins speak (PULL/ZKEM, TABLE, LOG) from
// the records in FILE, one a line, Pin<TAB>Time<TAB>Status, kept as given. KIND is pull (an access
// panel), ssr (an attendance terminal) or legacy (an older terminal).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

static class Device
{
    static readonly string[] AllFields = { "Pin", "Time", "Status" };

    static int Main(string[] args)
    {
        if(args.Length < 3)
        {
            Console.Error.WriteLine("usage: Device.exe PORT KIND FILE");
            return 2;
        }
        var kind = args[1];
        var records = new List<string>();
        foreach(var line in File.ReadAllLines(args[2]))
        {
            if(line.Length > 0)
            {
                records.Add(line);
            }
        }

        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("LISTENING " + listener.LocalEndpoint);
        while(true)
        {
            using(var client = listener.AcceptTcpClient())
            {
                try
                {
                    Serve(client.GetStream(), kind, records);
                }
                catch(IOException)
                {
                }
            }
        }
    }

    static void Serve(Stream stream, string kind, List<string> records)
    {
        var reader = new StreamReader(stream, Encoding.UTF8);
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        var sdk = reader.ReadLine();
        if(!(sdk == "PULL" && kind == "pull") && !(sdk == "ZKEM" && (kind == "ssr" || kind == "legacy")))
        {
            writer.WriteLine("NO");
            return;
        }
        writer.WriteLine("OK " + kind);

        string request;
        while((request = reader.ReadLine()) != null)
        {
            var words = request.Split(new[] { ' ' }, 3);
            if(words[0] == "TABLE" && kind == "pull" && words.Length == 3)
            {
                writer.Write(Table(words[1], words[2], records));
            }
            else if(words[0] == "LOG" && kind != "pull")
            {
                foreach(var record in records)
                {
                    writer.WriteLine(record);
                }
                writer.WriteLine();
            }
        }
    }

    /// <summary>
    /// The answer to TABLE: the text's byte count on a line, then the text; 0 with no records, -1
    /// for an unknown table or field.
    /// </summary>
    static string Table(string table, string fieldList, List<string> records)
    {
        var fields = fieldList == "*" ? AllFields : fieldList.Split(',');
        var columns = new List<int>();
        foreach(var field in fields)
        {
            columns.Add(Array.IndexOf(AllFields, field));
        }
        if(table != "transaction" || columns.Contains(-1))
        {
            return "-1\n";
        }
        if(records.Count == 0)
        {
            return "0\n";
        }

        var text = new StringBuilder(string.Join(",", fields) + "\n");
        foreach(var record in records)
        {
            var values = record.Split('\t');
            var row = new List<string>();
            foreach(var column in columns)
            {
                row.Add(values[column]);
            }
            text.Append(string.Join(",", row) + "\n");
        }
        return Encoding.UTF8.GetByteCount(text.ToString()) + "\n" + text;
    }
}

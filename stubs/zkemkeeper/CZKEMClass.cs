// Stand-in for the zkemkeeper COM library's interop assembly (Interop.zkemkeeper), which is
// Windows-only and can't be had here. Only the members that src/Program.cs calls, speaking the
// device stand-in's line protocol (stubs/device) over TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace zkemkeeper
{
    public class CZKEMClass
    {
        private TcpClient client;
        private StreamReader reader;
        private StreamWriter writer;
        private string kind;
        private readonly List<string> pins = new List<string>();
        private readonly List<int[]> records = new List<int[]>();
        private int next;

        /// <summary>
        /// Connects and asks for the zkemkeeper protocol; true when the device is an ssr or legacy
        /// terminal.
        /// </summary>
        public bool Connect_Net(string ip, int port)
        {
            Disconnect();
            try
            {
                client = new TcpClient();
                client.Connect(ip, port);
                var stream = client.GetStream();
                reader = new StreamReader(stream, Encoding.UTF8);
                writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                writer.WriteLine("ZKEM");
                var answer = reader.ReadLine();
                if(answer == "OK ssr" || answer == "OK legacy")
                {
                    kind = answer.Substring(3);
                    return true;
                }
            }
            catch(Exception)
            {
            }
            Disconnect();
            return false;
        }

        /// <summary>
        /// This stub ignores both arguments and only reports whether a connection is open, whereas
        /// the real library disables or enables the device's keypad and screen as asked.
        /// </summary>
        public bool EnableDevice(int machineNumber, bool enable)
        {
            return kind != null;
        }

        /// <summary>
        /// Reads the whole log from the device and keeps it for the Get...LogData calls.
        /// </summary>
        public bool ReadGeneralLogData(int machineNumber)
        {
            if(kind == null)
            {
                return false;
            }
            pins.Clear();
            records.Clear();
            next = 0;
            try
            {
                writer.WriteLine("LOG");
                string line;
                while((line = reader.ReadLine()) != null && line.Length > 0)
                {
                    // Pin<TAB>Y-M-D h:m:s<TAB>Status: the six numbers of the time, then Status.
                    var fields = line.Split('\t');
                    var numbers = new List<int>();
                    foreach(var part in (fields[1] + " " + fields[2]).Split(new[] { '-', ' ', ':' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        numbers.Add(int.Parse(part));
                    }
                    pins.Add(fields[0]);
                    records.Add(numbers.ToArray());
                }
                return line != null;
            }
            catch(Exception)
            {
                return false;
            }
        }

        public bool SSR_GetGeneralLogData(int machineNumber, out string enrollNumber, out int verifyMode, out int inOutMode, out int year, out int month, out int day, out int hour, out int minute, out int second, ref int workCode)
        {
            enrollNumber = "";
            verifyMode = inOutMode = year = month = day = hour = minute = second = 0;
            if(kind != "ssr" || next >= records.Count)
            {
                return false;
            }
            enrollNumber = pins[next];
            var r = records[next++];
            year = r[0];
            month = r[1];
            day = r[2];
            hour = r[3];
            minute = r[4];
            second = r[5];
            inOutMode = r[6];
            return true;
        }

        public bool GetGeneralLogData(int machineNumber, ref int tMachineNumber, ref int enrollNumber, ref int eMachineNumber, ref int verifyMode, ref int inOutMode, ref int year, ref int month, ref int day, ref int hour, ref int minute)
        {
            if(kind != "legacy" || next >= records.Count)
            {
                return false;
            }
            enrollNumber = int.Parse(pins[next]);
            var r = records[next++];
            year = r[0];
            month = r[1];
            day = r[2];
            hour = r[3];
            minute = r[4];
            verifyMode = 0;
            inOutMode = r[6];
            return true;
        }

        public void Disconnect()
        {
            if(client != null)
            {
                client.Close();
            }
            client = null;
            kind = null;
        }
    }
}

/*
 * Reads attendance punch records from a networked time-clock device, given its IP, port and an
 * optional machine number. The records go to standard output behind status lines such as
 * #CONNECTED, #OK, #EMPTY and #ERR. Main parses the arguments, preloads the native pull library
 * and hands off to ReadDevice. ReadDevice connects through plcommpro.dll and tries six table and
 * field-list combinations via ReadTable. If none yields data, ReadOldDevice retries through
 * CZKEMClass and formats each record via AppendPunch. The static pullAlreadyAnnounced flag links
 * both paths so #CONNECTED is printed at most once.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using zkemkeeper;
using Microsoft.VisualBasic.CompilerServices;

[StandardModule]
sealed class Program
{
    [DllImport("plcommpro.dll", EntryPoint="Connect", CharSet=CharSet.Ansi)]
    private static extern IntPtr PullConnect(string parameters);

    [DllImport("plcommpro.dll", EntryPoint="Disconnect")]
    private static extern void PullDisconnect(IntPtr handle);

    [DllImport("plcommpro.dll", EntryPoint="GetDeviceData", CharSet=CharSet.Ansi)]
    private static extern int PullGetDeviceData(IntPtr handle, StringBuilder buffer, int bufferSize, string tableName, string fieldNames, string filter, string options);

    /// <summary>
    /// Binds the same native entry point as the import above. This pointer form lets ReadTable pass
    /// raw unmanaged memory, and the StringBuilder form serves as its fallback.
    /// </summary>
    [DllImport("plcommpro.dll", EntryPoint="GetDeviceData", CharSet=CharSet.Ansi)]
    private static extern int PullGetDeviceDataPtr(IntPtr handle, IntPtr buffer, int bufferSize, string tableName, string fieldNames, string filter, string options);

    /// <summary>
    /// Used by the two loaders to load native libraries from a chosen folder before any P/Invoke
    /// call reaches them.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint="SetDllDirectory", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern bool SetDllDirectory(string lpPathName);

    [DllImport("kernel32.dll", EntryPoint="LoadLibrary", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern IntPtr LoadLibrary(string lpFileName);
    /// <summary>
    /// Set once the pull connection succeeds, so ReadOldDevice does not print a second #CONNECTED
    /// line.
    /// </summary>
    private static bool pullAlreadyAnnounced = false;
    
    /// <summary>
    /// Exits with 2 for missing arguments, 3 for an exception escaping here, and otherwise with
    /// ReadDevice's code. The entry thread runs in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        try{
            if(args == null || args.Length < 2)
            {
                Console.WriteLine("#ERR missing ip/port");
                return 2;
            }

            var ip = args[0].Trim();
            int port = 4370;
            // TryParse writes 0 on failure, so the default must be restored: a port argument of
            // "abc" ends as 4370.
            if(!int.TryParse(args[1].Trim(), out port))
            {
                port = 4370;
            }

            int machineNo = 1;
            if(args.Length >= 3)
            {
                // A failed parse leaves machineNo at 0, which the check below turns into 1; inputs
                // of "0" and "-5" end the same way.
                int.TryParse(args[2].Trim(), out machineNo);
            }

            if(machineNo <= 0)
            {
                machineNo = 1;
            }

            // Must run before the first P/Invoke into plcommpro.dll. If no searched folder has the
            // library, nothing is loaded here and the standard DLL search applies at that first
            // call.
            LoadPullSdk();
            return ReadDevice(ip, port, machineNo);
        }catch(Exception ex)
        {
            // Records the exception in the Visual Basic runtime error state and clears it again;
            // every catch below repeats this pair.
            ProjectData.SetProjectError(ex);
            Console.WriteLine("#ERR " + ex.Message);
            ProjectData.ClearProjectError();
            return 3;
        }
    }

    /// <summary>
    /// Searches three folders in order: the app's PullSdk\x86 subfolder, the 32-bit system folder,
    /// then the system directory. It uses the first folder that holds plcommpro.dll and loads it.
    /// </summary>
    private static void LoadPullSdk()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var dirs = new []{
            Path.Combine(baseDir, "PullSdk", "x86"),
            Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
            Environment.SystemDirectory
        };

        foreach(var dir in dirs)
        {
            var mainDll = Path.Combine(dir, "plcommpro.dll");
            if(!File.Exists(mainDll))
            {
                continue;
            }

            // Points the DLL search path at this folder so the preloaded libraries resolve their
            // own dependencies there. It is not reset afterwards.
            SetDllDirectory(dir);
            var depNames = new []{
                "pltcpcomm.dll",
                "plcomms.dll",
                "plusbcomm.dll",
                "plrscagent.dll",
                "plrscomm.dll",
                "plcommpro.dll"
            };

            // Dependencies are loaded in listed order, and any that are absent are skipped; their
            // load results are not checked.
            foreach(var depName in depNames)
            {
                var dep = Path.Combine(dir, depName);
                if(File.Exists(dep))
                {
                    LoadLibrary(dep);
                }
            }
            // Only a successful load of plcommpro.dll ends the search; a failure moves on to the
            // next folder, which sets the search path again.
            if(LoadLibrary(mainDll) != IntPtr.Zero)
            {
                break;
            }
        }
    }

    /// <summary>
    /// On .NET Framework, this attribute lets the catch below also handle corrupted-state
    /// exceptions, such as access violations raised inside the native calls.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    [SecurityCritical]
    private static int ReadDevice(string ip, int port, int machineNo)
    {
        int exitCode = 0;
        IntPtr handle = IntPtr.Zero;
        var connected = false;

        try
        {
            var parameters = "protocol=TCP,ipaddress=" + ip + ",port=" + port.ToString() + ",timeout=8000,passwd=0";
            handle = PullConnect(parameters);
            // A zero handle means no connection and no exception, so control falls through to
            // ReadOldDevice with connected still false.
            if(handle != IntPtr.Zero)
            {
                connected = true;
                pullAlreadyAnnounced = true;
                Console.WriteLine("#CONNECTED");
                Console.Out.Flush();

                // Tries each table with each field list in order: transaction with *, with
                // comma-separated names, then with tab-separated names, then the same three for
                // attlog. The first non-empty body wins.
                var tables = new [] { "transaction", "attlog" };
                var fieldLists = new [] { "*", "Pin,Time,Status", "Pin\tTime\tStatus" };
                foreach(var tableName in tables)
                {
                    foreach(var fieldList in fieldLists)
                    {
                        var body = ReadTable(handle, tableName, fieldList);
                        if(string.IsNullOrWhiteSpace(body))
                        {
                            continue;
                        }

                        Console.WriteLine("#OK");
                        Console.WriteLine(body);
                        // Returning here still runs the finally block, so the handle is
                        // disconnected before exit code 0.
                        return 0;
                    }
                }
            }
        }catch(Exception ex)
        {
            ProjectData.SetProjectError(ex);
            // An exception before a connection exists ends the run with exit 3 and no fallback. An
            // exception after it is swallowed, and the fallback reader is tried.
            if(!connected)
            {
                Console.WriteLine("#ERR " + ex.Message);
                ProjectData.ClearProjectError();
                return 3;
            }
            ProjectData.ClearProjectError();
        }finally
        {
            if(handle != IntPtr.Zero)
            {
                try
                {
                    PullDisconnect(handle);
                }catch(Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
        }

        if(connected)
        {
            // Waits 300 ms after the pull session closes before the second SDK connects, but only
            // when that session had connected.
            Thread.Sleep(300);
        }
        int result = ReadOldDevice(ip, port, machineNo);
        // Result 1 means data and 2 means #EMPTY was already printed; both succeed. A 0 counts as
        // empty only if the pull connection worked. Result 3 passes through, and a 0 with no
        // connection at all prints #ERR connect and exits 2.
        if(result == 1 || result == 2)
        {
            exitCode = 0;
        }
        else if(connected && result == 0)
        {
            Console.WriteLine("#EMPTY");
            exitCode = 0;
        }
        else if(result == 3)
        {
            exitCode = 3;
        }
        else
        {
            Console.WriteLine("#ERR connect");
            exitCode = 2;
        }

        return exitCode;
    }

    [HandleProcessCorruptedStateExceptions]
    [SecurityCritical]
    private static int ReadOldDevice(string ip, int port, int machineNo)
    {
        // Returns 0 when Connect_Net fails, 1 after printing #OK and rows, 2 after printing
        // #EMPTY, and 3 after printing an exception message.
        CZKEMClass sdk = null;
        try
        {
            LoadZkemSdk();

            sdk = new CZKEMClass();
            var connected = sdk.Connect_Net(ip, port);
            if(!connected)
            {
                return 0;
            }

            if(!pullAlreadyAnnounced)
            {
                Console.WriteLine("#CONNECTED");
                Console.Out.Flush();
            }

            try
            {
                // The device stays disabled during the read and is re-enabled in the finally
                // block; a failure to disable it is ignored.
                sdk.EnableDevice(machineNo, false);
            }
            catch(Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            var readOk = false;
            try
            {
                readOk = sdk.ReadGeneralLogData(machineNo);
            }
            catch(Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            // A failed first read gets one retry after disabling again and waiting 200 ms.
            if(!readOk)
            {
                try
                {
                    sdk.EnableDevice(machineNo, false);
                    Thread.Sleep(200);
                    readOk = sdk.ReadGeneralLogData(machineNo);
                }
                catch(Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }

            var body = new StringBuilder();
            // The header is written up front, so the row count, not the body length, decides
            // between #OK and #EMPTY.
            body.AppendLine("Pin\tTime\tStatus");

            int count = 0;
            if(readOk)
            {
                // SSR records are tried first; the legacy integer-PIN reader runs only when no SSR
                // row was accepted.
                count = AppendSsrLogs(sdk, machineNo, body);
                if(count == 0)
                {
                    count = AppendLegacyLogs(sdk, machineNo, body);
                }
            }

            if(count == 0)
            {
                Console.WriteLine("#EMPTY");
                return 2;
            }

            Console.WriteLine("#OK");
            Console.Write(body.ToString());
            return 1;
        }
        catch(Exception ex)
        {
            ProjectData.SetProjectError(ex);
            // An exception prints its message and returns 3. The finally block still re-enables the
            // device and disconnects.
            Console.WriteLine("#ERR " + ex.Message);
            ProjectData.ClearProjectError();
            return 3;
        }
        finally
        {
            // Each cleanup call has its own try, so a failed re-enable still lets Disconnect run.
            if(sdk != null)
            {
                try
                {
                    sdk.EnableDevice(machineNo, true);
                }
                catch(Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }

                try
                {
                    sdk.Disconnect();
                }
                catch(Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
        }
    }

    /// <summary>
    /// Uses the same folder search as LoadPullSdk, starting with a ZkemSdk\x86 subfolder. It
    /// preloads zkemsdk.dll, when present, before zkemkeeper.dll.
    /// </summary>
    private static void LoadZkemSdk()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var dirs = new []{
            Path.Combine(baseDir, "ZkemSdk", "x86"),
            Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
            Environment.SystemDirectory
        };

        foreach(var dir in dirs)
        {
            var sdkDll = Path.Combine(dir, "zkemkeeper.dll");
            if(!File.Exists(sdkDll))
            {
                continue;
            }

            SetDllDirectory(dir);
            var engineDll = Path.Combine(dir, "zkemsdk.dll");
            if(File.Exists(engineDll))
            {
                LoadLibrary(engineDll);
            }
            if(LoadLibrary(sdkDll) != IntPtr.Zero)
            {
                break;
            }
        }
    }

    private static int AppendSsrLogs(CZKEMClass sdk, int machineNo, StringBuilder body)
    {
        int count = 0;
        var enrollNum = "";
        int year, month, day, hour, minute, second, workcode = default, inOutMode, verifyMode;
        // Reads records until the SDK returns false; rows that AppendPunch rejects are neither
        // written nor counted.
        while(sdk.SSR_GetGeneralLogData(machineNo, out enrollNum, out verifyMode, out inOutMode, out year, out month, out day, out hour, out minute, out second, ref workcode))
        {
            if(AppendPunch(body, enrollNum, year, month, day, hour, minute, second, inOutMode))
            {
                count += 1;
            }
        }

        return count;
    }

    private static int AppendLegacyLogs(CZKEMClass sdk, int machineNo, StringBuilder body)
    {
        int count = 0;
        int tMachineNo = default, enrollNum = default, eMachineNo = default, verifyMode = default, inOutMode = default, year = default, month = default, day = default, hour = default, minute = default;
        while(sdk.GetGeneralLogData(machineNo, ref tMachineNo, ref enrollNum, ref eMachineNo, ref verifyMode, ref inOutMode, ref year, ref month, ref day, ref hour, ref minute))
        {
            // The legacy call gives an integer enroll number and no seconds, so the number is
            // turned into text and 0 is passed for seconds.
            if(AppendPunch(body, enrollNum.ToString(), year, month, day, hour, minute, 0, inOutMode))
            {
                count += 1;
            }
        }

        return count;
    }

    /// <summary>
    /// Appends one tab-separated row of pin, timestamp and in/out mode. It returns false without
    /// writing anything when the date fails the checks.
    /// </summary>
    private static bool AppendPunch(StringBuilder body, string enrollNo, int year, int month, int day, int hour, int minute, int second, int inOutMode)
    {
        // Two-digit years are read as 2000s, so 24 becomes 2024; a year of 0 stays 0 and is
        // rejected below.
        if(year > 0 && year < 100)
        {
            year += 2000;
        }

        // Only the year and the month and day ranges are checked. Hours, minutes and seconds are
        // not capped; negative ones are raised to 0.
        if(year < 1900 || month < 1 || month > 12 || day < 1 || day > 31)
        {
            return false;
        }

        if(hour < 0) hour = 0;
        if(minute < 0) minute = 0;
        if(second < 0) second = 0;

        // For example, pin 15 with 2024, 3, 7, 8, 5, 9 and mode 1 writes "15", a tab, "2024-03-07
        // 08:05:09", a tab, "1" and a newline.
        body.Append(enrollNo);
        body.Append("\t");
        body.Append(year.ToString("0000"));
        body.Append("-");
        body.Append(month.ToString("00"));
        body.Append("-");
        body.Append(day.ToString("00"));
        body.Append(" ");
        body.Append(hour.ToString("00"));
        body.Append(":");
        body.Append(minute.ToString("00"));
        body.Append(":");
        body.Append(second.ToString("00"));
        body.Append("\t");
        body.AppendLine(inOutMode.ToString());

        return true;
    }

    [HandleProcessCorruptedStateExceptions]
    [SecurityCritical]
    private static string ReadTable(IntPtr handle, string tableName, string fieldList)
    {
        // Tries buffers of 256 KiB, 1 MiB and 4 MiB; only a return of -2 moves on to the next
        // size.
        int[] bufferSizes = new [] { 262144, 1048576, 4194304 };
        foreach(var bufferSize in bufferSizes)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocHGlobal(bufferSize);
                // Zeroing the first byte makes the buffer read as an empty string if the native
                // call writes nothing.
                Marshal.WriteByte(buffer, 0);
                int retVal = PullGetDeviceDataPtr(handle, buffer, bufferSize, tableName, fieldList, "", "");

                if(retVal == -2)
                {
                    continue;
                }

                // Any other negative result retries the same read through the StringBuilder import
                // at the same capacity.
                if(retVal < 0)
                {
                    var sb = new StringBuilder(bufferSize);
                    retVal = PullGetDeviceData(handle, sb, sb.Capacity, tableName, fieldList, "", "");
                    if(retVal == -2)
                    {
                        continue;
                    }
                    if(retVal < 0 || string.IsNullOrWhiteSpace(sb.ToString()))
                    {
                        return "";
                    }
                    return sb.ToString().Trim();
                }

                var body = Marshal.PtrToStringAnsi(buffer);
                // If the buffer starts with a null byte but the call reported a positive length,
                // up to retVal bytes are read, capped at one byte below the buffer size. So retVal
                // 500 reads 500, while retVal 300000 with a 262144 buffer reads 262143.
                if(string.IsNullOrWhiteSpace(body) && retVal > 0)
                {
                    body = Marshal.PtrToStringAnsi(buffer, Math.Min(retVal, bufferSize - 1));
                }
                if(string.IsNullOrWhiteSpace(body))
                {
                    return "";
                }
                return body.Trim();
            }catch(Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                // Any exception ends the search with an empty result instead of trying a larger
                // buffer.
                return "";
            }finally
            {
                // The finally block runs on continue too, so each attempt frees its own buffer.
                if(buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        // Reached only when every buffer size returned -2.
        return "";
    }
}

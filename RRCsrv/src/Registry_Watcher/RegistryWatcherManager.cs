/*
 * Runs a background watcher that reads a list of registry keys from a text file, converts each key
 * to its kernel \REGISTRY form and asks a native helper library to start or stop a driver that
 * reports registry changes. Start reads the pause setting, enables two process privileges, loads
 * the key list, starts the driver when the settings allow, then starts one thread running
 * WatchEvents and one running Run. Run polls the library for change records, matches each against
 * the enabled keys, formats the new and old data as text and buffers a copy for each matched key.
 * WriteLogData later appends a buffer to that key's regchanges_<index>.dat file with
 * DataContractSerializer. The lists watchedKeys, watchedKeyNames, keyEnabled, lastFlushTimes and
 * pendingRecords are rebuilt together by ReadWatchedKeys, read by index, and guarded by locking
 * watchedKeys. Named mutexes and events in VSSettings coordinate the key file, the log files and
 * state changes with other code.
 */
using DalnoLia.Utils;
using DalnoLia.Settings;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Text;
using System.Security.Principal;
using System.Windows;
using System.Diagnostics;
using System.CodeDom;
using System.CodeDom.Compiler;
using Microsoft.Win32;

namespace RRCsrv.Registry_Watcher
{
   /// <summary>
   /// The application object reaches an instance through App.objRegistryWatcher, whose
   /// bStopWatching flag OnEventWatchedListChange resets.
   /// </summary>
   public class RegistryWatcherManager
   {
      /// <summary>
      /// A key's buffer is kept while it holds at most 1000 records, so the 1001st record for a key
      /// that is not active forces a write to its log file.
      /// </summary>
      private const int RecordLimit = 1000;
      /// <summary>
      /// A key's buffer is also written once 5 minutes have passed since its last write, but this
      /// is checked only when a new record for that key arrives.
      /// </summary>
      private const int FlushMinutes = 5;
      /// <summary>
      /// Loaded from the pause setting. While true, the active key loses its write-on-every-record
      /// rule and Run does not signal evWatchedRegChanged.
      /// </summary>
      public bool bPausedWatching;
      public bool bStopWatchingWhenAppClosed;
      /// <summary>
      /// Base of HRESULTs that wrap Win32 error codes, used by GetWin32Error to recover the plain
      /// code.
      /// </summary>
      private const UInt32 HResultWin32Facility = 0x80070000;
      private const UInt32 ErrorSuccess = 0;
      private const UInt32 ErrorFileNotFound = 2;
      private const UInt32 ErrorAlreadyExists = 183;
      private const UInt32 ErrorServiceAlreadyRunning = 1056;

      /// <summary>
      /// Every call site here sets driverListening to true right after this call, so the flag
      /// tracks whether the driver was last started or stopped.
      /// </summary>
      [DllImport("RRCHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void dll_DriverListen();

      /// <summary>
      /// Called from the finalizer, StopWatchedKeys, the exit paths of Run and WatchEvents, and
      /// each call site clears driverListening afterwards.
      /// </summary>
      [DllImport("RRCHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void dll_DriverUnload();
      /// <summary>
      /// Fills caller-allocated buffers with one pending change and sets bHasNew to say whether one
      /// was returned. Run treats dataNewLen and dataOldLen as byte counts into the UInt32 arrays,
      /// and the StringBuilder capacities set in Run bound what the library can write.
      /// </summary>
      [DllImport("RRCHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
      public static extern void dll_GetRecord(ref bool bHasNew, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pRegPath, ref UInt32 regPathLength, ref UInt32 processID, ref UInt32 eventType, ref UInt32 recordType,
                                              ref UInt32 dataTypeNew, ref UInt32 dataTypeOld, [MarshalAs(UnmanagedType.LPArray)] UInt32[] dataNew, [MarshalAs(UnmanagedType.LPArray)] UInt32[] dataOld, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder regvalue,
                                              ref UInt32 dataNewLen, ref UInt32 dataOldLen, ref UInt32 regValueLen, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder processName, ref UInt32 processNameLen);

      [DllImport("RRCHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      private static extern void dll_SetRegKeysToWatch([MarshalAs(UnmanagedType.LPWStr)] string param1, int param2, int param3);

      /// <summary>
      /// Mirrors the Win32 LUID layout so LookupPrivilegeValue can fill it directly.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      public struct LUID
      {
         public uint LowPart;
         public int HighPart;
      }

      [StructLayout(LayoutKind.Sequential)]
      public struct LUID_AND_ATTRIBUTES
      {
         public LUID LUID;
         public uint Attributes;
      }

      /// <summary>
      /// The privilege array is marshalled inline with exactly one element, which matches the
      /// PrivilegeCount of 1 that EnableDisablePrivilege sets.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      public struct TOKEN_PRIVILEGES
      {
         public uint PrivilegeCount;
         [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
         public LUID_AND_ATTRIBUTES[] Privileges;
      }

      /// <summary>
      /// Opens the access token of the given process. EnableDisablePrivilege asks only for the
      /// right to adjust privileges.
      /// </summary>
      [DllImport("advapi32.dll", SetLastError = true)]
      public static extern bool OpenProcessToken(
                                    Microsoft.Win32.SafeHandles.SafeProcessHandle ProcessHandle,
                                    TokenAccessLevels DesiredAccess,
                                    out Microsoft.Win32.SafeHandles.SafeAccessTokenHandle TokenHandle);

      /// <summary>
      /// EnableDisablePrivilege passes a zero buffer length and a null previous-state pointer, so
      /// the old privilege state is not returned.
      /// </summary>
      [DllImport("advapi32.dll", SetLastError = true)]
      public static extern bool AdjustTokenPrivileges(
                                    Microsoft.Win32.SafeHandles.SafeAccessTokenHandle TokenHandle,
                                    [MarshalAs(UnmanagedType.Bool)]bool DisableAllPrivileges,
                                    ref TOKEN_PRIVILEGES NewState,
                                    UInt32 BufferLength,
                                    IntPtr PreviousState,
                                    out UInt32 ReturnLength);

      /// <summary>
      /// A null system name looks up the privilege on the local machine.
      /// </summary>
      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
      public static extern bool LookupPrivilegeValue(
       string lpSystemName,
       string lpName,
       out LUID lpLuid);

      /// <summary>
      /// Turns an HRESULT in the Win32 facility back into its Win32 code by subtracting the
      /// facility base, e.g. 0x80070002 gives 2. Zero is returned unchanged, and the result is only
      /// meaningful for HRESULTs built from Win32 codes.
      /// </summary>
      public UInt32 GetWin32Error(UInt32 result)
      {
         if (result == ErrorSuccess)
            return ErrorSuccess;

         return result - HResultWin32Facility;
      }

      /// <summary>
      /// Writes all buffered records, resets every per-key list, then parses the key file and
      /// returns the kernel paths of its entries. Run and OnEventWatchedListChange call it while
      /// holding the lock on watchedKeys and copy the result into watchedKeys.
      /// </summary>
      public List<string> ReadWatchedKeys()
      {
         // WaitOne can throw AbandonedMutexException when an earlier owner ended without
         // releasing; the mutex is still acquired then, so the exception is ignored.
         try { VSSettings.mutexRegistryWatcherFiles.WaitOne(); }
         catch {}
         // Buffered records must reach their log files before pendingRecords is discarded below.
         // If the write fails, the mutex is released and the exception passes to the caller.
         try { WriteAllData(); }
         catch { VSSettings.mutexRegistryWatcherFiles.ReleaseMutex(); throw; }
         watchedKeyNames = new List<String>();
         lastFlushTimes = new List<DateTime>();
         // pendingRecords is still null on the first call, before any key list has been loaded.
         if (pendingRecords != null)
         {
            for (int i = 0; i < pendingRecords.Count; i++)
            {
               pendingRecords[i].Clear();
               pendingRecords[i] = null;
            }
            pendingRecords.Clear();
         }
         pendingRecords = new List<List<Utils.CRegWatcherRecord>>();
         // -1 means no line carries the active-key marker.
         activeKeyIndex = -1;
         string[] lines = null;
         string dataPath = Utils.portDataPath;
         string fileName = "WatchedSrv.txt";
         try
         {
            // Creating the folder and an empty file means a first run reads an empty list instead
            // of failing.
            if (!Directory.Exists(dataPath))
            {
               Directory.CreateDirectory(dataPath);
            }
            string filePath = Path.Combine(dataPath, fileName);
            if (!File.Exists(filePath))
            {
               File.Create(filePath).Close();
            }
            using (StreamReader reader = new StreamReader(filePath))
            {
               // Empty entries are dropped, so blank lines are skipped and line indices count only
               // the non-empty lines.
               lines = reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }
         }
         catch {return new List<string>(); }
         finally
         {
            // Runs on success and also on the early return from the catch. A read failure returns
            // an empty list, while watchingEnabled and keyEnabled keep their earlier values.
            VSSettings.mutexRegistryWatcherFiles.ReleaseMutex();
         }
         // Watching counts as on when at least one line is enabled.
         watchingEnabled = false;
         List<string> keys = new List<string>();

         keyEnabled = new List<bool>();
         if (lines != null)
         {
            for (int i = 0; i < lines.Length; i++)
            {
               string line = lines[i];
               // Each line reads "<bool>_<key>", optionally preceded by "|" to mark the active
               // key. Example: "|True_HKEY_CURRENT_USER\Software" sets activeKeyIndex to this
               // line's index, enabled to true and the key to "HKEY_CURRENT_USER\Software".
               if (line.StartsWith("|"))
               {
                  activeKeyIndex = i;
                  line = line.Substring(1);
               }
               // The split is at the first underscore only, so key names may contain underscores.
               int separator = line.IndexOf("_");
               string keyName = line.Substring(separator + 1);
               // bool.Parse accepts True or False in any case; any other prefix throws
               // FormatException, and a line with no underscore throws in Substring. Neither is
               // caught in this method.
               bool enabled = bool.Parse(line.Substring(0, separator));
               keyEnabled.Add(enabled);
               if (enabled)
                  watchingEnabled = true;
               string kernelPath = keyName;
               // A line with an empty key adds nothing to keys, watchedKeyNames, lastFlushTimes or
               // pendingRecords, although keyEnabled already received an entry for it.
               if (kernelPath.Length > 0)
               {
                  // Root names are rewritten to the kernel form the driver reports, e.g.
                  // HKEY_LOCAL_MACHINE\SOFTWARE becomes \REGISTRY\MACHINE\SOFTWARE. A name with no
                  // known root, such as "...", is kept as it stands.
                  if (kernelPath.StartsWith("HKEY_LOCAL_MACHINE"))
                  {
                     kernelPath = "\\REGISTRY\\MACHINE" + kernelPath.Remove(0, "HKEY_LOCAL_MACHINE".Length);
                  }
                  else if (kernelPath.StartsWith("HKEY_CURRENT_USER"))
                  {
                     // HKEY_CURRENT_USER maps to the hive named by the SID of the account this
                     // process runs under.
                     var userSid = WindowsIdentity.GetCurrent().User;
                     kernelPath = "\\REGISTRY\\USER\\" + userSid.Value + kernelPath.Remove(0, "HKEY_CURRENT_USER".Length);
                  }
                  else if (kernelPath.StartsWith("HKEY_CLASSES_ROOT"))
                  {
                     kernelPath = "\\REGISTRY\\MACHINE\\SOFTWARE\\Classes" + kernelPath.Remove(0, "HKEY_CLASSES_ROOT".Length);
                  }
                  else if (kernelPath.StartsWith("HKEY_USERS"))
                  {
                     kernelPath = "\\REGISTRY\\USER" + kernelPath.Remove(0, "HKEY_USERS".Length);
                  }
                  else if (kernelPath.StartsWith("HKEY_CURRENT_CONFIG"))
                  {
                     // Run maps this hardware-profile path back to HKEY_CURRENT_CONFIG when it
                     // formats a record.
                     kernelPath = "\\REGISTRY\\MACHINE\\SYSTEM\\ControlSet001\\Hardware Profiles\\0001" + kernelPath.Remove(0, "HKEY_CURRENT_CONFIG".Length);
                  }
                  keys.Add(kernelPath);
                  watchedKeyNames.Add(keyName);
                  lastFlushTimes.Add(Utils.GetMinDateTime());
                  pendingRecords.Add(new List<Utils.CRegWatcherRecord>());
               }
            }
         }
         return keys;
      }

      /// <summary>
      /// Writes the buffered records, clears the per-key lists, rewrites the key file with every
      /// True_ replaced by False_, and then unloads the driver.
      /// </summary>
      public void StopWatchedKeys()
      {
         try { VSSettings.mutexRegistryWatcherFiles.WaitOne(); }
         catch { }
         try { WriteAllData(); }
         catch { VSSettings.mutexRegistryWatcherFiles.ReleaseMutex(); throw; }
         watchedKeyNames = new List<String>();
         // lastFlushTimes must already exist, so ReadWatchedKeys has to run before this method.
         lastFlushTimes.Clear();
         if (pendingRecords != null)
         {
            for (int i = 0; i < pendingRecords.Count; i++)
            {
               pendingRecords[i].Clear();
               pendingRecords[i] = null;
            }
            pendingRecords.Clear();
         }
         string dataPath = Utils.portDataPath;
         string fileName = "WatchedSrv.txt";
         string content = "";
         try
         {
            if (!Directory.Exists(dataPath))
            {
               Directory.CreateDirectory(dataPath);
            }
            string filePath = Path.Combine(dataPath, fileName);
            if (!File.Exists(filePath))
            {
               File.Create(filePath).Close();
            }
            using (StreamReader reader = new StreamReader(filePath))
            {
               content = reader.ReadToEnd();
               // Turning every entry off in the file makes the next load report watching as off.
               content = content.Replace("True_", "False_");
            }
            using (StreamWriter writer = new StreamWriter(filePath))
            {
               writer.Write(content);
            }
         }
         catch { return; }
         finally
         {
            VSSettings.mutexRegistryWatcherFiles.ReleaseMutex();
         }
         // Only reached when the file was rewritten; after a file error the method returns
         // earlier, leaving watchingEnabled and the driver as they were.
         watchingEnabled = false;
         if(driverListening)
         {
            dll_DriverUnload();
            driverListening = false;
         }
      }

      /// <summary>
      /// Holds the thread running Run.
      /// </summary>
      private System.Threading.Thread watcherThread;
      /// <summary>
      /// Kernel paths of the watched keys. The list is only cleared and refilled, never replaced,
      /// so it stays the one object every lock in this class uses.
      /// </summary>
      private List<string> watchedKeys;
      /// <summary>
      /// Key names as written in the file, read by index in Run to decide how a record's path is
      /// rewritten.
      /// </summary>
      private List<string> watchedKeyNames;
      /// <summary>
      /// Time of each key's last log write, used by the 5-minute flush rule.
      /// </summary>
      private List<DateTime> lastFlushTimes;
      /// <summary>
      /// Index of the line marked "|"; its records are written on every change unless watching is
      /// paused.
      /// </summary>
      private int activeKeyIndex = -1;
      /// <summary>
      /// One buffer of unwritten records per watched key, in the same order as watchedKeyNames.
      /// </summary>
      private List<List<Utils.CRegWatcherRecord>> pendingRecords;
      /// <summary>
      /// Enabled flag of each parsed line; every match pass skips keys whose flag is false.
      /// </summary>
      private List<bool> keyEnabled;
      /// <summary>
      /// When true while watching is on, Run calls StopWatchedKeys and signals evWatcherStop.
      /// </summary>
      public bool bStopWatching;
      private bool watchingEnabled;
      /// <summary>
      /// Tracks whether the driver was last started or unloaded, so each call site can skip a
      /// repeated start or stop.
      /// </summary>
      private bool driverListening;

      /// <summary>
      /// The log mutex is created by name, so every process that opens that name shares it; it is
      /// created only once per process.
      /// </summary>
      public RegistryWatcherManager()
      {
         watchedKeys = new List<string>();
         if (VSSettings.mutexRWreadingLog == null)
         {
            VSSettings.mutexRWreadingLog = new Mutex(false, VSSettings.strRWreadingLogMutexID);
         }
      }

      /// <summary>
      /// Unloads the driver when the instance is garbage collected, whether or not it was
      /// listening.
      /// </summary>
      ~RegistryWatcherManager()
      {
         dll_DriverUnload();
         driverListening = false;
      }

      /// <summary>
      /// Reads the pause setting, enables privileges, loads the key list, starts or stops the
      /// driver, then starts the event thread and the polling thread.
      /// </summary>
      public void Start()
      {
         long nPaused = 0;
         VSSettings.VSGetSettings(VSSettings.CAT_WATCHER, VSSettings.VAL_PAUSE_REALTIME_WATCHER, out nPaused, 0);
         bPausedWatching = nPaused > 0;
         // A failure here throws out of Start before any thread has been started.
         EnableDisablePrivilege("SeDebugPrivilege", true);
         EnableDisablePrivilege("SeLoadDriverPrivilege", true);
         // Loads the key list, which sets watchingEnabled; the arguments are not used by the
         // handler.
         OnEventWatchedListChange(null, null);
         if (!watchingEnabled)
         {
            if (driverListening)
            {
               dll_DriverUnload();
               driverListening = false;
               WriteAllData();
            }
         }
         else
         {
            long nStopOnAppClose = 0;
            bool bMutexCreated = false;
            VSSettings.VSGetSettings(VSSettings.CAT_WATCHER, VSSettings.VAL_RW_STOP_ON_CLOSE, out nStopOnAppClose, VSSettings.DEF_RW_STOP_ON_CLOSE);
            try
            {
               // Creating the named mutex with initial ownership shows whether it already existed;
               // when this process created it, it is released at once. If construction throws,
               // bMutexCreated stays false and the driver starts.
               Mutex mutex = new Mutex(true, "DalnoLia", out bMutexCreated);
               if (bMutexCreated)
                  mutex.ReleaseMutex();
            }
            catch
            {
            }

            if (!driverListening)
            {
               // The driver starts when either "Stop Watcher on app close" is off or the main
               // application's named mutex already existed. bMutexCreated true means this process
               // created the mutex, so no main application holds it.
               if ((nStopOnAppClose == 0) || (!bMutexCreated))
               {
                  dll_DriverListen();
                  driverListening = true;
               }
            }
         }
         // The event thread starts before the polling thread, so list and pause changes are
         // handled from the first pass.
         StartEventWatcher();
         watcherThread = new Thread(new ThreadStart(this.Run));
         watcherThread.Start();
      }

      private void Run()
      {
         // Reused across polls as output buffers, and their capacities bound the path, value name
         // and process name the library can return.
         StringBuilder pRegPath = new StringBuilder(2048);
         StringBuilder regvalue = new StringBuilder(16383);
         StringBuilder processName = new StringBuilder(0x7FFF);
         // Reloads the list under the lock so the parallel per-key lists are consistent before the
         // first match.
         lock (watchedKeys)
         {
            List<string> keys = ReadWatchedKeys();
            watchedKeys.Clear();
            watchedKeys.AddRange(keys);
         }
         // The SID is read once and used to map \REGISTRY\USER\<SID> paths back to
         // HKEY_CURRENT_USER.
         var user = WindowsIdentity.GetCurrent().User;
         while (true)
         {
            // A stop request runs once per successful StopWatchedKeys, which sets watchingEnabled
            // to false. If the file rewrite fails, watchingEnabled stays true and the request is
            // retried on the next pass.
            if (bStopWatching && watchingEnabled)
            {
               lock (watchedKeys)
               {
                  StopWatchedKeys();
                  VSSettings.evWatcherStop.Set();
               }
            }
            bool bIsOpen = false;
            // The watcher lives only while the main program (process "DalnoLia") runs.
            // Without one it stops the driver, writes pending records and ends this process.
            var processes = Process.GetProcessesByName("DalnoLia");
            if (processes.Length > 0)
               bIsOpen = true;
            if (!bIsOpen)
            {
               dll_DriverUnload();
               driverListening = false;
               WriteAllData();
               Environment.Exit(1);
               return;
            }

            // With watching off, the loop sleeps 1000 ms per pass.
            if(!watchingEnabled)
               Thread.Sleep(1000);
            else
            {
               // Out-parameters are reset on every pass so values from an earlier record are not
               // reused.
               bool bHasNew = false;
               UInt32 processID = 0;
               UInt32 eventType = 0;
               UInt32 recordType = 0;
               UInt32 dataTypeNew = 0;
               UInt32 dataTypeOld = 0;
               UInt32 dataNewLen = 0;
               UInt32 dataOldLen = 0;
               UInt32 regValueLen = 0;
               UInt32 regPathLength = 0;
               UInt32 processNameLen = 0;
               // Two arrays of Utils.MB UInt32 values, i.e. four bytes per element, are allocated
               // on every pass as buffers for the new and old value data.
               UInt32[] dataNew = new UInt32[Utils.MB];
               UInt32[] dataOld = new UInt32[Utils.MB];

               dll_GetRecord(ref bHasNew, pRegPath, ref regPathLength, ref processID, ref eventType, ref recordType, ref dataTypeNew, ref dataTypeOld, dataNew, dataOld, regvalue, ref dataNewLen, ref dataOldLen, ref regValueLen, processName, ref processNameLen);

               if (bHasNew)
               {
                  var regpath = pRegPath.ToString();
                  // Changes under paths starting with \REGISTRY\A are dropped without matching.
                  if (!regpath.StartsWith("\\REGISTRY\\A"))
                  {
                     // An update in progress (RRcUpdInPrg set to "RRCY") ends the watcher
                     if ((eventType == (uint)DorviTia.CommonDefs.eRW_EventTypes.ValueSet) && (regvalue.ToString().CompareTo("RRcUpdInPrg") == 0) && (regpath.Contains("\\VS Dorrilix Group\\Dorrilix Registry Cleaner\\General")))
                     {
                        // dataNewLen counts bytes including a two-byte UTF-16 terminator, which
                        // the -2 leaves out of the decoded marker.
                        byte[] data = (dataNew.SelectMany(BitConverter.GetBytes)).ToArray();
                        var strMarker = System.Text.Encoding.Unicode.GetString(data, 0, (int)dataNewLen - 2);
                        if(strMarker.CompareTo("RRCY") == 0)
                        {
                           // The three mutexes are taken in this order so the final write waits
                           // for their other holders; the process then exits while holding them.
                           try { VSSettings.mutexBackupFile.WaitOne(); }
                           catch { }
                           try { VSSettings.mutexRegScanner.WaitOne(); }
                           catch { }
                           try { VSSettings.mutexRegistryWatcherFiles.WaitOne(); }
                           catch { }

                           dll_DriverUnload();
                           driverListening = false;
                           WriteAllData();
                           Environment.Exit(1);
                           return;
                        }
                     }
                     // The keys are matched and the record filed under one lock, so a reload of the
                     // key list cannot change the per-key lists or their indices in between.
                     lock (watchedKeys)
                     if (watchedKeys.Count > 0)
                     {
                        // Holds matched key indices as strings, tested with Contains before each
                        // Add.
                        ArrayList matchedIndices = new ArrayList();
                        string strIndex = "";
                        bool bMatched = false;
                        // Three passes gather the indices of every enabled watched key that this
                        // change hits: an exact path match, a change below the key, and the "..."
                        // entry that takes every change. matchedIndices holds each index once as a string, so
                        // a key hit by several passes is logged once.
                        lock (watchedKeys)
                        {
                           for (int x = 0; x < watchedKeys.Count; x++)
                           {
                              string watchedKey = watchedKeys[x];
                              if ((watchedKey.Length > 0) && keyEnabled[x] && (regpath.CompareTo(watchedKey) == 0))
                              {
                                 bMatched = true;
                                 strIndex = x+"";
                                 if (!matchedIndices.Contains(strIndex))
                                    matchedIndices.Add(strIndex);
                              }
                           }
                        }

                        lock (watchedKeys)
                        {
                           for (int x = 0; x < watchedKeys.Count; x++)
                           {
                              string watchedKey = watchedKeys[x];
                              if ((watchedKey.Length > 0) && keyEnabled[x])
                              {
                                 // Matches changes below a watched key. Example: a key
                                 // \REGISTRY\MACHINE\SOFTWARE\Foo splits into 5 parts, and a
                                 // change at \REGISTRY\MACHINE\SOFTWARE\Foo\Bar has 6, starts with
                                 // the key and has "Foo" as part 4, so it matches. For
                                 // \REGISTRY\MACHINE\SOFTWARE\FooBar\X, part 4 is "FooBar", so the
                                 // prefix alone does not match. The comparisons are
                                 // case-sensitive.
                                 string[] regPathParts = regpath.Split('\\');
                                 string[] keyParts = watchedKey.Split('\\');

                                 int regPathPartCount = regPathParts.Length;
                                 int keyPartCount = keyParts.Length;
                                 if((regPathPartCount > keyPartCount) && (regpath.StartsWith(watchedKey))  && (regPathParts[keyPartCount-1].CompareTo(keyParts[keyPartCount - 1]) == 0))
                                 {
                                    bMatched = true;
                                    strIndex = x + "";
                                    if (!matchedIndices.Contains(strIndex))
                                       matchedIndices.Add(strIndex);
                                 }
                              }
                           }
                        }
                        lock (watchedKeys)
                        {
                           for (int x = 0; x < watchedKeys.Count; x++)
                           {
                              string watchedKey = watchedKeys[x];
                              // The literal "..." entry is never rewritten by ReadWatchedKeys, so
                              // it keeps this value and catches every change.
                              if ((watchedKey.Length > 0) && keyEnabled[x] && (watchedKey.CompareTo("...") == 0))
                              {
                                 bMatched = true;
                                 strIndex = x + "";
                                 if (!matchedIndices.Contains(strIndex))
                                    matchedIndices.Add(strIndex);
                              }
                           }
                        }
                        if (bMatched)
                        {
                           string strDataNew = "";
                           string strDataOld = "";
                           string strValueName = regvalue.ToString();
                           string strProcessPath = processName.ToString();
                           // A zero length discards any text left from an earlier record, so the
                           // name is then looked up by process ID below.
                           if (processNameLen == 0)
                              strProcessPath = "";

                           // For a deleted key or value the new data is blanked, so those records
                           // carry only the old value. bMatched is reused here and no longer means a
                           // key matched.
                           if ((eventType == (uint)DorviTia.CommonDefs.eRW_EventTypes.DeletedKey) || (eventType == (uint)DorviTia.CommonDefs.eRW_EventTypes.DeletedValue))
                              bMatched = true;
                           else
                              bMatched = false;
                           if (bMatched)
                           {
                              strDataNew = "";
                              dataNewLen = 0;
                              dataTypeNew = 0;
                           }
                           // Kernel paths are turned back into root names after matching, testing
                           // the longer prefixes first: hardware profile and Classes before
                           // \REGISTRY\MACHINE, and the current user's SID before \REGISTRY\USER.
                           // Example: \REGISTRY\MACHINE\SOFTWARE\Classes\.txt becomes
                           // HKEY_CLASSES_ROOT\.txt.
                           if (regpath.StartsWith("\\REGISTRY\\MACHINE\\SYSTEM\\ControlSet001\\Hardware Profiles\\0001"))
                              regpath = "HKEY_CURRENT_CONFIG" + regpath.Remove(0, "\\REGISTRY\\MACHINE\\SYSTEM\\ControlSet001\\Hardware Profiles\\0001".Length);
                           else if (regpath.StartsWith("\\REGISTRY\\MACHINE\\SOFTWARE\\Classes"))
                              regpath = "HKEY_CLASSES_ROOT" + regpath.Remove(0, "\\REGISTRY\\MACHINE\\SOFTWARE\\Classes".Length);
                           else if (regpath.StartsWith("\\REGISTRY\\MACHINE"))
                              regpath = "HKEY_LOCAL_MACHINE" + regpath.Remove(0, "\\REGISTRY\\MACHINE".Length);
                           else if (regpath.StartsWith("\\REGISTRY\\USER\\" + user.Value))
                              regpath = "HKEY_CURRENT_USER" + regpath.Remove(0, ("\\REGISTRY\\USER\\" + user.Value).Length);
                           else if (regpath.StartsWith("\\REGISTRY\\USER"))
                              regpath = "HKEY_USERS" + regpath.Remove(0, "\\REGISTRY\\USER".Length);

                           Utils.CRegWatcherRecord watcherRecord = new Utils.CRegWatcherRecord();
                           // The field receives DateTime.Now.Ticks, which counts 100-nanosecond
                           // units of local time.
                           var ticks = DateTime.Now.Ticks;
                           watcherRecord.timeInMilliseconds = ticks;
                           watcherRecord.eventType = eventType;
                           watcherRecord.recordType = recordType;
                           watcherRecord.processId = processID;
                           try
                           {
                              // Without a path from the driver, the process name is read by ID. If
                              // that process has already ended, GetProcessById throws and the path
                              // is left empty.
                              if (strProcessPath.Length == 0)
                                 watcherRecord.strProcessPath = Process.GetProcessById((int)processID).ProcessName;
                              else
                                 watcherRecord.strProcessPath = strProcessPath;
                           }
                           catch (Exception)
                           {
                              watcherRecord.strProcessPath = "";
                           }
                           watcherRecord.strRegPath = regpath;
                           watcherRecord.strValueName = strValueName;
                           watcherRecord.dataTypeNew = dataTypeNew;
                           // Any failure while formatting leaves strDataNew empty on the record. A
                           // type not listed in the switch also yields an empty string.
                           try
                           {
                              strDataNew = "";
                              switch ((DorviTia.CommonDefs.eRW_ValueDataTypes)dataTypeNew)
                              {
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_BINARY:
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_GEN_BINARY_SHELL:
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_BINARY_RESOURCE_LIST:
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_BINARY_ALIAS:
                                    {
                                       // Each byte becomes two lowercase hex digits and a space,
                                       // e.g. bytes 0x0A 0xFF give "0a ff ".
                                       byte[] bytes = (dataNew.SelectMany(BitConverter.GetBytes)).ToArray();
                                       for (int x = 0; x < dataNewLen; x++)
                                       {
                                          var hexByte = Convert.ToString(bytes[x], 16);
                                          if (hexByte.Length == 1)
                                             hexByte = "0" + hexByte;
                                          strDataNew += hexByte + " ";
                                       }
                                       break;
                                    }
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_STRING:
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_EXPAND_STRING:
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_STRING_LINK:
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_MULTI_STRING:
                                    {
                                       // Data of 2 bytes or less, only a terminator, stays empty.
                                       // The C# code provider then writes the text as a quoted
                                       // literal with escape sequences.
                                       if((int)dataNewLen - 2 > 0)
                                       {
                                          byte[] bytes = (dataNew.SelectMany(BitConverter.GetBytes)).ToArray();
                                          strDataNew = System.Text.Encoding.Unicode.GetString(bytes, 0, (int)dataNewLen-2);
                                       }
                                       using (var stringWriter = new StringWriter())
                                       using (var provider = CodeDomProvider.CreateProvider("CSharp"))
                                       {
                                          provider.GenerateCodeFromExpression(new CodePrimitiveExpression(strDataNew), stringWriter, null);
                                          strDataNew = stringWriter.ToString();
                                       }
                                       strDataNew = strDataNew.Replace("\r", @"\r");
                                       strDataNew = strDataNew.Replace("\n", @"\n");
                                       // Escaped NULs become spaces, so multi-string data "a\0b\0"
                                       // decodes to "a\0b" and ends as "a b".
                                       strDataNew = strDataNew.Replace(@"\0", " ");
                                       strDataNew = strDataNew.Replace("\f", @"\f");
                                       strDataNew = strDataNew.Replace("\v", @"\v");
                                       strDataNew = strDataNew.Replace("\t", @"\t");
                                       strDataNew = strDataNew.Replace("\b", @"\b");
                                       strDataNew = strDataNew.Replace("\a", @"\a");                                       
                                       // Removes the quotes around the generated literal; an empty
                                       // value gives "\"\"" and ends as "".
                                       strDataNew = strDataNew.Remove(0, 1);
                                       strDataNew = strDataNew.Remove(strDataNew.Length - 1, 1);
                                       break;
                                    }
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_UINT32:
                                    {
                                       byte[] bytes = (dataNew.SelectMany(BitConverter.GetBytes)).ToArray();
                                       // Assembles the first four bytes little-endian, e.g. 01 00
                                       // 00 00 gives "0x00000001 (1)".
                                       uint ui32Data = (uint)(bytes[0] | bytes[1] << 8 | bytes[2] << 16 | bytes[3] << 24);
                                       strDataNew = $"0x{ui32Data:X8} ({ui32Data})";
                                       break;
                                    }
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_UINT32_BIG_ENDIAN:
                                    {
                                       byte[] bytes = (dataNew.SelectMany(BitConverter.GetBytes)).ToArray();
                                       // Assembles the first four bytes big-endian, e.g. 00 00 00
                                       // 01 gives "0x00000001 (1)".
                                       uint ui32Data = (uint)(bytes[3] | bytes[2] << 8 | bytes[1] << 16 | bytes[0] << 24);
                                       strDataNew = $"0x{ui32Data:X8} ({ui32Data})";
                                       break;
                                    }
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_UINT64:
                                    {
                                       byte[] bytes = (dataNew.SelectMany(BitConverter.GetBytes)).ToArray();
                                       // Bytes 4 to 7 form the high half and 0 to 3 the low half.
                                       // Example: a 01 at byte 4 with all others zero gives
                                       // 0x100000000 (4294967296); X8 pads to at least 8 digits,
                                       // so larger values show more.
                                       uint ui32High = (uint)(bytes[4] | bytes[5] << 8 | bytes[6] << 16 | bytes[7] << 24);
                                       uint ui32Low = (uint)(bytes[0] | bytes[1] << 8 | bytes[2] << 16 | bytes[3] << 24);
                                       UInt64 ui64Data = (UInt64)ui32High << 32 | ui32Low;
                                       strDataNew = $"0x{ui64Data:X8} ({ui64Data})";
                                       break;
                                    }
                              }
                              watcherRecord.strDataNew = strDataNew;
                           }
                           catch (Exception)
                           {
                              watcherRecord.strDataNew = "";
                           }

                           // The old data is formatted by the same rules as the new data, with its
                           // own byte count.
                           watcherRecord.dataTypeOld = dataTypeOld;
                           try
                           {
                              strDataOld = "";
                              switch ((DorviTia.CommonDefs.eRW_ValueDataTypes)dataTypeOld)
                              {
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_BINARY:
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_GEN_BINARY_SHELL:
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_BINARY_RESOURCE_LIST:
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_BINARY_ALIAS:
                                    {
                                       byte[] bytes = (dataOld.SelectMany(BitConverter.GetBytes)).ToArray();
                                       for (int x = 0; x < dataOldLen; x++)
                                       {
                                          var hexByte = Convert.ToString(bytes[x], 16);
                                          if (hexByte.Length == 1)
                                             hexByte = "0" + hexByte;
                                          strDataOld += hexByte + " ";
                                       }
                                       break;
                                    }
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_STRING:
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_EXPAND_STRING:
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_STRING_LINK:
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_MULTI_STRING:
                                    {
                                       {
                                          if ((int)dataOldLen - 2 > 0)
                                          {
                                             byte[] bytes = (dataOld.SelectMany(BitConverter.GetBytes)).ToArray();
                                             strDataOld = System.Text.Encoding.Unicode.GetString(bytes, 0, (int)dataOldLen - 2);
                                          }
                                       }
                                       using (var stringWriter = new StringWriter())
                                       using (var provider = CodeDomProvider.CreateProvider("CSharp"))
                                       {
                                          provider.GenerateCodeFromExpression(new CodePrimitiveExpression(strDataOld), stringWriter, null);
                                          strDataOld = stringWriter.ToString();
                                       }
                                       strDataOld = strDataOld.Replace("\r", @"\r");
                                       strDataOld = strDataOld.Replace("\n", @"\n");
                                       strDataOld = strDataOld.Replace(@"\0", " ");
                                       strDataOld = strDataOld.Replace("\f", @"\f");
                                       strDataOld = strDataOld.Replace("\v", @"\v");
                                       strDataOld = strDataOld.Replace("\t", @"\t");
                                       strDataOld = strDataOld.Replace("\b", @"\b");
                                       strDataOld = strDataOld.Replace("\a", @"\a");
                                       strDataOld = strDataOld.Remove(0, 1);
                                       strDataOld = strDataOld.Remove(strDataOld.Length - 1, 1);
                                       break;
                                    }
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_UINT32:
                                    {
                                       byte[] bytes = (dataOld.SelectMany(BitConverter.GetBytes)).ToArray();
                                       uint ui32Data = (uint)(bytes[0] | bytes[1] << 8 | bytes[2] << 16 | bytes[3] << 24);
                                       strDataOld = $"0x{ui32Data:X8} ({ui32Data})";
                                       break;
                                    }
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_UINT32_BIG_ENDIAN:
                                    {
                                       byte[] bytes = (dataOld.SelectMany(BitConverter.GetBytes)).ToArray();
                                       uint ui32Data = (uint)(bytes[3] | bytes[2] << 8 | bytes[1] << 16 | bytes[0] << 24);
                                       strDataOld = $"0x{ui32Data:X8} ({ui32Data})";
                                       break;
                                    }
                                 case DorviTia.CommonDefs.eRW_ValueDataTypes.eRW_UINT64:
                                    {
                                       byte[] bytes = (dataOld.SelectMany(BitConverter.GetBytes)).ToArray();
                                       uint ui32High = (uint)(bytes[4] | bytes[5] << 8 | bytes[6] << 16 | bytes[7] << 24);
                                       uint ui32Low = (uint)(bytes[0] | bytes[1] << 8 | bytes[2] << 16 | bytes[3] << 24);
                                       UInt64 ui64Data = (UInt64)ui32High << 32 | ui32Low;
                                       strDataOld = $"0x{ui64Data:X8} ({ui64Data})";
                                       break;
                                    }
                              }
                              watcherRecord.strDataOld = strDataOld;
                              }
                           catch (Exception)
                           {
                              watcherRecord.strDataOld = "";
                           }

                           // Records whether any buffer reached a log file during this record,
                           // which decides whether readers are signalled.
                           bool bWritten = false;

                           // Each matched key gets its own copy of the record, so path rewrites
                           // for one key do not change the others.
                           foreach (string strMatchedIndex in matchedIndices)
                           {
                              try
                              {
                                 Utils.CRegWatcherRecord keyRecord = (Utils.CRegWatcherRecord)watcherRecord.Clone();
                                 int keyIndex = int.Parse(strMatchedIndex);
                                 string keyName = watchedKeyNames[keyIndex];
                                 DateTime lastFlush = lastFlushTimes[keyIndex];
                                 // For keys watched under HKEY_USERS, the paths are rewritten into
                                 // HKEY_USERS form. Example: with SID S,
                                 // HKEY_CURRENT_USER\Software\X becomes HKEY_USERS\S\Software\X.
                                 if ((keyName.CompareTo("HKEY_USERS") == 0) ||
                                      (keyName.StartsWith("HKEY_USERS\\" + WindowsIdentity.GetCurrent().User.Value)))
                                 {
                                    keyRecord.strRegPath = keyRecord.strRegPath.Replace("HKEY_CURRENT_USER", "HKEY_USERS\\" + WindowsIdentity.GetCurrent().User.Value);
                                    keyRecord.strRegPath = keyRecord.strRegPath.Replace("HKEY_LOCAL_MACHINE\\SOFTWARE", "HKEY_USERS\\SOFTWARE" + WindowsIdentity.GetCurrent().User.Value);
                                    keyRecord.strRegPath = keyRecord.strRegPath.Replace("HKEY_CLASSES_ROOT", "HKEY_USERS\\SOFTWARE\\Classes\\" + WindowsIdentity.GetCurrent().User.Value);
                                 }
                                 // For keys watched under HKEY_LOCAL_MACHINE, Classes changes are
                                 // shown below it, e.g. HKEY_CLASSES_ROOT\.txt becomes
                                 // HKEY_LOCAL_MACHINE\SOFTWARE\Classes\.txt.
                                 if (keyName.StartsWith("HKEY_LOCAL_MACHINE"))
                                 {
                                    keyRecord.strRegPath = keyRecord.strRegPath.Replace("HKEY_CLASSES_ROOT\\", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Classes\\");
                                }
                                 pendingRecords[keyIndex].Add(keyRecord);
                                 // The record stays buffered only while all three hold: at most
                                 // 1000 records, under 5 minutes since the last write, and the key
                                 // is not the active one or watching is paused. So the active key
                                 // is written on every change unless paused.
                                 if ((pendingRecords[keyIndex].Count <= RecordLimit) &&
                                     ((DateTime.Now - lastFlush).TotalMinutes < FlushMinutes) &&
                                     ((keyIndex != activeKeyIndex) || (bPausedWatching)))
                                    continue;
                                 string logsPath = Utils.rwLogsPath;
                                 // The log file name carries the key's index, so a reordered key
                                 // file sends a key's records to a different file.
                                 string logFileName = "regchanges_" + strMatchedIndex + ".dat";
                                 if (!Directory.Exists(logsPath))
                                 {
                                    Directory.CreateDirectory(logsPath);
                                 }
                                 string logFile = Path.Combine(logsPath, logFileName);
                                 // If the write throws, the catch below swallows it; the buffer
                                 // and lastFlushTimes stay as they are, so the records are retried
                                 // at the next flush.
                                 WriteLogData(logFile, pendingRecords[keyIndex]);
                                 pendingRecords[keyIndex].Clear();
                                 lastFlushTimes[keyIndex] = DateTime.Now;
                                 bWritten = true;
                              }
                              catch
                              {                      
                              }
                           }
                           // Readers are told about new log data only when something was written
                           // and watching is not paused.
                           if (bWritten && !bPausedWatching)
                              VSSettings.evWatchedRegChanged.Set();
                           // Pauses 10 ms after each matched record before the next poll.
                           Thread.Sleep(10);
                        }
                     }
                  }
               }
               else
               {
                  // With no new record the loop waits 5 ms before polling the driver again.
                  Thread.Sleep(5);
               }
            }
         }
      }

      /// <summary>
      /// Appends every non-empty buffer to its key's log file. It takes no lock on watchedKeys and
      /// does not update lastFlushTimes, and a write failure passes to the caller.
      /// </summary>
      public void WriteAllData()
      {
         if (watchedKeyNames == null)
            return;
         for (int index = 0; index < watchedKeyNames.Count; index++)
         {
            if (pendingRecords[index].Count == 0)
               continue;
            string logsPath = Utils.rwLogsPath;
            string logFileName = "regchanges_" + index.ToString() + ".dat";
            if (!Directory.Exists(logsPath))
            {
               Directory.CreateDirectory(logsPath);
            }
            string logFile = Path.Combine(logsPath, logFileName);
            WriteLogData(logFile, pendingRecords[index]);
         }
      }

      /// <summary>
      /// Reads the existing log, appends the new records and writes the whole list back, all while
      /// holding the shared log mutex so readers see a complete file.
      /// </summary>
      private void WriteLogData(string logFile, List<Utils.CRegWatcherRecord> newLog)
      {
         try
         {
            // Abandoned-mutex exceptions still grant ownership, so they are ignored and the write
            // goes on.
            VSSettings.mutexRWreadingLog.WaitOne();
         }
         catch
         {

         }
         List<Utils.CRegWatcherRecord> completeLog = null;
         if (!File.Exists(logFile))
         {
            completeLog = new List<Utils.CRegWatcherRecord>();
         }
         else
         {
            try
            {
               // Opening with FileShare.ReadWrite lets other processes keep the file open while it
               // is read.
               using (FileStream stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
               {
                  DataContractSerializer serializer = new DataContractSerializer(typeof(List<Utils.CRegWatcherRecord>));
                  completeLog = (List<Utils.CRegWatcherRecord>)serializer.ReadObject(stream);
               }
            }
            catch (Exception ex)
            {
               // An unreadable log is replaced by a list holding only the new records, so its old
               // content is lost at the write below; the error is logged.
               completeLog = new List<Utils.CRegWatcherRecord>();
               Utils.appLog.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n" + ex.StackTrace, Utils.LogLevel.ERROR);
            }
         }

         for (int i = 0; i < newLog.Count; i++)
         {
            completeLog.Add(newLog[i]);

         }

         try
         {
            // The file is opened without truncating and cut to the written length afterwards,
            // as the list replacing an unreadable log can be shorter than the old content.
            using (FileStream stream = new FileStream(logFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
               DataContractSerializer serializer = new DataContractSerializer(completeLog.GetType());
               serializer.WriteObject(stream, completeLog);
               stream.SetLength(stream.Position);
               stream.Flush();
            }
            // The caller's buffer is emptied only after a successful write.
            newLog.Clear();
            Utils.ClearListMemory(completeLog);
         }
         finally
         {
            // Releases the log mutex even when serializing or writing throws.
            VSSettings.mutexRWreadingLog.ReleaseMutex();
         }
      }

      /// <summary>
      /// The new thread is a foreground thread, so it keeps the process alive while its loop runs.
      /// </summary>
      public void StartEventWatcher()
      {
         Thread thread = new Thread(new ThreadStart(this.WatchEvents));
         thread.Start();
      }

      /// <summary>
      /// Reloads the key list under the lock, then clears the stop request on the watcher held by
      /// the App object. The sender and event arguments are not used.
      /// </summary>
      void OnEventWatchedListChange(object sender, FileSystemEventArgs e)
      {
         lock (watchedKeys)
         {
            List<string> keys = ReadWatchedKeys();
            watchedKeys.Clear();
            watchedKeys.AddRange(keys);
            ((App)Application.Current).objRegistryWatcher.bStopWatching = false;
         }

      }

      /// <summary>
      /// Looks up the privilege's LUID, opens this process's token and enables or removes that one
      /// privilege. Each failing step throws with the Win32 error message, and the token is
      /// disposed on both outcomes of the adjust call.
      /// </summary>
      public static void EnableDisablePrivilege(string privilegeName, Boolean bEnable)
      {
         LUID luid;

         if (!LookupPrivilegeValue(null, privilegeName, out luid))
            throw new Exception(("EnableDisablePrivilege: LookupPrivilegeValue failed: ") + Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error())!.Message);

         Microsoft.Win32.SafeHandles.SafeAccessTokenHandle hToken;
         
         if (!OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().SafeHandle,
                                  TokenAccessLevels.AdjustPrivileges, out hToken))
            throw new Exception(("EnableDisablePrivilege: OpenProcessToken failed: ") + Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error())!.Message);

         LUID_AND_ATTRIBUTES privilege = new LUID_AND_ATTRIBUTES()
         {
            LUID = luid,
            Attributes = (uint)(bEnable ?
                     2 // SE_PRIVILEGE_ENABLED 
                     :
                     4 // SE_PRIVILEGE_REMOVED
                     )
         };

         TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES()
         {
            PrivilegeCount = 1,
            Privileges = new LUID_AND_ATTRIBUTES[] { privilege }
         };
         {
            UInt32 returnLength;
            // Passing false for DisableAllPrivileges means only the single entry in tp is changed.
            if (!AdjustTokenPrivileges(hToken, false, ref tp, 0, IntPtr.Zero, out returnLength))
            {
               hToken.Dispose();
               throw new Exception(("EnableDisablePrivilege: AdjustTokenPrivileges failed: ") + Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error())!.Message);
            }
            hToken.Dispose();
         }
      }

      /// <summary>
      /// Runs while the application object exists. Each of the four waits blocks up to 300 ms, so a
      /// pass with no events takes about 1200 ms, and every step swallows its own exceptions so one
      /// failure does not stop the others.
      /// </summary>
      private void WatchEvents()
      {
         while (Application.Current != null)
         {
            try
            {
               // A changed key list is reloaded, and the driver is then started or unloaded to
               // match watchingEnabled.
               if (VSSettings.evWatchedChanged.WaitOne(300))
               {
                  OnEventWatchedListChange(null, null);
                  if (!watchingEnabled)
                  {
                     if (driverListening)
                     {
                        dll_DriverUnload();
                        driverListening = false;
                        // Buffered records are written under the lock because Run may be filing
                        // records into the same lists.
                        lock (watchedKeys)
                        WriteAllData();
                     }
                  }
                  else
                  {
                     if (!driverListening)
                     {
                        dll_DriverListen();
                        driverListening = true;
                     }
                  }
               }
            }
            catch
            {
            }
            try
            {
               // A pause change rereads the setting; any value above zero pauses watching.
               if (VSSettings.evWatchedPauseChanged.WaitOne(300))
               {
                  long nPaused = 0;
                  VSSettings.VSGetSettings(VSSettings.CAT_WATCHER, VSSettings.VAL_PAUSE_REALTIME_WATCHER, out nPaused, 0);
                  bPausedWatching = false;
                  if (nPaused > 0)
                     bPausedWatching = true;
               }
            }
            catch
            {
            }
            try
            {
               // When the main application opens, the driver is started again if watching is on
               // and it is not already listening.
               if (VSSettings.evAppOpening.WaitOne(300))
               {
                  if (!driverListening)
                     if (watchingEnabled)
                     {
                        dll_DriverListen();
                        driverListening = true;
                     }
               }
            }
            catch
            {
            }
            try
            {
               // When the main application closes, the driver is unloaded only if the
               // stop-on-close setting is on.
               if (VSSettings.evAppClosing.WaitOne(300))
               {
                  long nStopOnAppClose = 0;
                  VSSettings.VSGetSettings(VSSettings.CAT_WATCHER, VSSettings.VAL_RW_STOP_ON_CLOSE, out nStopOnAppClose, VSSettings.DEF_RW_STOP_ON_CLOSE);
                  if ((nStopOnAppClose > 0) && (driverListening))
                  {
                     dll_DriverUnload();
                     driverListening = false;
                  }
               }
            }
            catch
            {
            }
         }
      }

   }
}

/*
 * Runs as a Windows service that starts a set of helper processes from the install directory,
 * keeps one of them alive, and answers control requests from other processes. Startup runs on a
 * background thread. It maps a shared-memory block holding expiration data and creates named
 * events and a mutex. It then starts each listed process, waits for the NKO server to signal and
 * answer on its named pipe, and signals ReadyForIO and then ServiceRunning. Last, it brings up the
 * optional remote IO server, the PXI resource manager service and a PCI memory driver. Custom
 * commands arrive through OnCustomCommand and report back through the command-completed and
 * command-successful events, while power events reach OnPowerEvent through a callback that
 * PowerEventSetup installs by reflection. OnStop undoes startup in order, and every step logs to
 * the event log set up in the constructor.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Text;
using System.Timers;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace Agilent.TMFramework.Connectivity
{
    public class ElviZa : System.ServiceProcess.ServiceBase
    {

        #region Constants

        // GPIB-32 stuff
        /// <summary>
        /// Passed as the second argument of EnableAgilent488 to pick the SysWOW64 directory instead
        /// of the native system directory.
        /// </summary>
        private const bool SysWow64True = true;
        private const bool SysWow64False = false;

        #endregion

        #region Private Fields

        /// <summary>
        /// Gate read by EventViewerWriteEntry; while it is false every log write is skipped,
        /// including the error reports from the catch blocks throughout the class.
        /// </summary>
        private bool eventViewerLoggingEnabled = true;

        /// <summary>
        /// Tracks the start and stop calls for the remote IO server rather than the process itself:
        /// StartLanServer sets it once Start returns and StopLanServer clears it. OnPowerEvent
        /// reads it to refuse a suspend query.
        /// </summary>
        private bool lanServerRunning = false;

        /// <summary>
        /// Set at the start of OnStop and read by the watchdog thread, whose outer loop ends when
        /// it becomes true.
        /// </summary>
        private bool serviceIsStopping = false;

        /// <summary>
        /// Process object from the last remote IO server start. StopLanServer drops this reference
        /// without killing the process, which is told to end through the kill event instead.
        /// </summary>
        private System.Diagnostics.Process lanServer;

        /// <summary>
        /// Original control callback taken from the base class by PowerEventSetup;
        /// ServiceCallbackEx forwards every non-power control code to it.
        /// </summary>
        private Delegate m_Forward;

        // file names of processes to start
        private static string[] processFileNameList = new string[]{
            "AgilentNkoServer.exe",
            "bin\\iproc488.exe",  // The new router process that converts GPIB-VXI operations into VISA calls
            "bin\\iproc82357.exe"
        };
        /// <summary>
        /// OnStartThread and the watchdog treat slot 0 as the NKO server. The kill loop in OnStop
        /// starts at 1, so this slot is neither waited on nor killed there.
        /// </summary>
        private const int NkoServerIndex = 0; // NKO Server should always be first in this list
        /// <summary>
        /// Slot of the bin\iproc488.exe entry, shared by processFileNameList and mServer.
        /// </summary>
        private const int Iproc488Index = 1;

        /// <summary>
        /// Address of the mapped view of the shared-memory block, kept as an int. 0 means no view,
        /// and UninitializeServiceSharedMemory unmaps only when it is non-zero.
        /// </summary>
        private int serviceSharedMemoryStructPointer = 0;
        /// <summary>
        /// Handle of the file mapping behind that view. 0 means the mapping was not created, which
        /// also keeps InitializeServiceSharedMemory from mapping a view.
        /// </summary>
        private int serviceSharedMemoryStructFileHandle = 0;

        // keep track of each of the processes we started
        private System.Diagnostics.Process[] mServer = new System.Diagnostics.Process[processFileNameList.Length];

        /// <summary>
        /// Source name used both for this class's own writes and for the event source registered in
        /// the constructor.
        /// </summary>
        private const string eventLogSource = "AgIOLService";

        // Name of the event log that will accept messages from the source.
        private const string eventLogName = "AgilentIOLibraries";

        /// <summary>
        /// Disposed in Dispose when non-null; InitializeComponent does not assign it.
        /// </summary>
        private System.ComponentModel.IContainer components;

        // Global Event Handles

        private int serviceStoppingHandle = -1;
        /// <summary>
        /// Named-object handles shared with other processes start at -1 and return to -1 when
        /// OnStop closes them, so a closed slot looks the same as one that was never created.
        /// </summary>
        private int serviceRunningHandle = -1;
        /// <summary>
        /// Created unsignaled and set by SignalReadyForIOEvent only after the NKO server answers on
        /// its pipe.
        /// </summary>
        private int readyForIOHandle = -1;
        /// <summary>
        /// Manual-reset event that StopLanServer sets and StartLanServer resets before it launches
        /// a new remote IO server.
        /// </summary>
        private int lanServerKillHandle = -1;
        /// <summary>
        /// The successful and completed events form the reply of OnCustomCommand to whoever sent
        /// the command, and the named mutex is created alongside them.
        /// </summary>
        private int commandSuccessfulHandle = -1;
        private int commandCompletedHandle = -1;
        private int commandMutexHandle = -1;

        /// <summary>
        /// Event log component created by InitializeComponent; its Source and Log are assigned
        /// afterwards, both in the constructor and in PowerEventSetup.
        /// </summary>
        private EventLog AgilentIOLibrariesEventLog;
        #endregion

        #region Constructor

        public ElviZa()
        {
            // Must run first because it creates the EventLog component that is configured just
            // below.
            InitializeComponent();
            // Registers the source under the custom log only when it is absent. CreateEventSource
            // throws if the source already exists, so the check lets construction repeat across
            // service starts.
            if (!System.Diagnostics.EventLog.SourceExists(eventLogSource))
            {
                System.Diagnostics.EventLog.CreateEventSource(
                    eventLogSource,eventLogName);
            }

            AgilentIOLibrariesEventLog.Source = eventLogSource;
            AgilentIOLibrariesEventLog.Log = eventLogName;

            // With 0 retention days, the oldest entries are overwritten when the log is full, so
            // writes never fail because the log is full. Mono's event log has no overflow policy.
            try
            {
                AgilentIOLibrariesEventLog.ModifyOverflowPolicy(
                    OverflowAction.OverwriteAsNeeded, 0);
            }
            catch (NotSupportedException)
            {
            }

            // From here on, messages written through IoLog end up in this service's event log
            // through EventViewerWriteEntry, with the same timestamp prefix.
            IoLog.WriteLogMessage = new IoLog.WriteLogMessageDelegate(EventViewerWriteEntry);

            EventViewerWriteEntry(
                string.Format("Agilent IO Libraries Service version {0} is initialized.",
                IoRegistry.IOLSVersionString));

            // Runs after the source is registered, because registering the source creates the
            // log's key under Eventlog, which this method opens.
            CreateUnmanagedEventLogRegistryKeys();
            
            // The instance is not stored; later code reads TimeBomb only through static members
            // such as HasExpired, InWarningPeriod and TimeBombEnabled.
            TimeBomb timeBomb = new TimeBomb();

        }//end ElviZa()

        #endregion

        #region Starting and Stopping Services

        /// <summary>
        /// Hands startup to a background thread so that OnStart returns to the service control
        /// manager at once, even though waiting on the NKO server can take minutes. As a background
        /// thread it does not keep the process alive on its own.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Thread onStartThread = new Thread(new ThreadStart(OnStartThread));
            onStartThread.IsBackground = true;
            onStartThread.Start();
        }//end OnStart()

        /// <summary>
        /// Order matters: raise the flag, signal the stopping event and the LAN server's kill event,
        /// give waiters a second, close the named handles, then deal with the child processes, the
        /// shared memory and the PXI resource manager.
        /// </summary>
        protected override void OnStop()
        {
            // Stays "-1" in the final log entry when reading the process id throws.
            string myProcessId = "-1";

            // Raised before anything else so that the watchdog thread stops its restart loop while
            // the children are shut down.
            serviceIsStopping = true;

            try
            {
                myProcessId = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();

                // Signal the service stopping event to indicate we are stopping.
                if (HandleValid (serviceStoppingHandle))
                {
                    GlobalObjectsNative.SetEvent (serviceStoppingHandle);
                }
                // Sets the remote IO server's kill event and clears lanServerRunning while the
                // kill handle is still open.
                StopLanServer ();

                // A named event survives only while some process still holds a handle to it, so
                // this pause comes before the service closes its own handles below.
                System.Threading.Thread.Sleep(1000);

                // Cleanup all the remaining event and mutex handles
                if (HandleValid (serviceStoppingHandle))
                {
                    // Each close is followed by -1 so that HandleValid rejects the slot
                    // afterwards, for example in a later command or signal call.
                    GlobalObjectsNative.CloseHandle(serviceStoppingHandle);
                    serviceStoppingHandle = -1;
                }

                if (HandleValid (serviceRunningHandle))
                {
                    GlobalObjectsNative.CloseHandle(serviceRunningHandle);
                    serviceRunningHandle = -1;
                }

                if (HandleValid (readyForIOHandle))
                {
                    GlobalObjectsNative.CloseHandle(readyForIOHandle);
                    readyForIOHandle = -1;
                }

                if (HandleValid (lanServerKillHandle))
                {
                    GlobalObjectsNative.CloseHandle(lanServerKillHandle);
                    lanServerKillHandle = -1;
                }

                if (HandleValid (commandSuccessfulHandle))
                {
                    GlobalObjectsNative.CloseHandle(commandSuccessfulHandle);
                    commandSuccessfulHandle = -1;
                }

                if (HandleValid (commandCompletedHandle))
                {
                    GlobalObjectsNative.CloseHandle(commandCompletedHandle);
                    commandCompletedHandle = -1;
                }

                if (HandleValid (commandMutexHandle))
                {
                    GlobalObjectsNative.CloseHandle(commandMutexHandle);
                    commandMutexHandle = -1;
                }

                // Check to see if we started the other processes.  If so, kill them.
                for (int ii=1; ii<mServer.Length; ii++)
                {
                    // Only router slots are visited here, because the loop starts at 1. A null
                    // slot belongs to a process that failed to start or was never started.
                    System.Diagnostics.Process iProc = mServer[ii];

                    try
                    {
                        // see if we started a local process
                        if (iProc != null)
                        {
                            // Each router gets up to one second to exit by itself before it is
                            // killed, so with two routers this loop waits about two seconds at
                            // most.
                            iProc.WaitForExit(1000);

                            if (!iProc.HasExited)
                            {
                                EventViewerWriteEntry(string.Format("Killing process {0}",
                                    iProc.ProcessName));

                                iProc.Kill();
                                iProc.Close();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one process is logged, and the loop moves on to the next
                        // slot.
                        EventViewerWriteEntry(string.Format("Exception killing a process,\n{0}",
                            ex.ToString()),EventLogEntryType.Error);
                    }
                }// for

            }
            catch (Exception ex)
            {
                EventViewerWriteEntry(
                    string.Format("Agilent IO Libraries shutdown error.\n{0}",ex.ToString()),
                     EventLogEntryType.Error);
            }

            // This cleanup runs even when the block above threw, because it sits outside that try.
            UninitializeServiceSharedMemory();

            // Stops the PXI resource manager service with the same five-second poll as at startup,
            // then unloads the PCI memory driver through agPciMemDriverLoad(0).
            StopPXIRM();
            StopAgPciMem();

            EventViewerWriteEntry (String.Format ("Agilent IO Libraries Service has stopped.  pid = {0}", myProcessId));
        }//end OnStop()

        protected override void OnCustomCommand(int command)
        {
            // Stays false for Failure and for unknown codes, so only commandCompleted is signaled
            // for them.
            bool commandSuccess = false;

            try
            {
                // Both reply events are manual-reset, so they are cleared before the command runs.
                // Otherwise a signal left by the previous command would still be visible to the
                // sender.
                GlobalObjectsNative.ResetEvent (commandCompletedHandle);
                GlobalObjectsNative.ResetEvent (commandSuccessfulHandle);

                // The integer control code is cast to the shared command enum, and any value
                // outside it falls to the default branch.
                switch ((IOServiceControllerInterface.Command)command)
                {
                    case IOServiceControllerInterface.Command.Failure:
                        EventViewerWriteEntry("OnCustomCommand: Falure command received");
                        commandSuccess = false;
                        break;

                    case IOServiceControllerInterface.Command.Success:
                        EventViewerWriteEntry("OnCustomCommand: Success command received");
                        commandSuccess = true;
                        break;

                    case IOServiceControllerInterface.Command.StopRemoteIOServer:
                        EventViewerWriteEntry("OnCustomCommand: StopRemoteIOServer command received");
                        StopLanServer();
                        commandSuccess = true;
                        break;

                    case IOServiceControllerInterface.Command.StartRemoteIOServer:
                        StartLanServer();
                        commandSuccess = true;
                        EventViewerWriteEntry("OnCustomCommand: StartRemoteIOServer command received");
                        break;

                    case IOServiceControllerInterface.Command.DisableAgilent488:
                        EventViewerWriteEntry("OnCustomCommand: DisableAgilent488 command received");
                        // SysWow64False selects Environment.SystemDirectory, and the result of the
                        // file swap becomes the reply to the sender.
                        commandSuccess = EnableAgilent488(false, SysWow64False);
                        break;

                    case IOServiceControllerInterface.Command.EnableAgilent488:
                        EventViewerWriteEntry("OnCustomCommand: EnableAgilent488 command received");
                        commandSuccess = EnableAgilent488(true, SysWow64False);
                        break;

                    case IOServiceControllerInterface.Command.DisableAgilent488SysWow64:
                        EventViewerWriteEntry("OnCustomCommand: DisableAgilent488SysWow64 command received");
                        // SysWow64True selects the directory from GetSysWow64Directory. On a
                        // system without one that path is empty, and EnableAgilent488 returns true
                        // without touching any file.
                        commandSuccess = EnableAgilent488(false, SysWow64True);
                        break;

                    case IOServiceControllerInterface.Command.EnableAgilent488SysWow64:
                        EventViewerWriteEntry("OnCustomCommand: EnableAgilent488SysWow64 command received");
                        commandSuccess = EnableAgilent488(true, SysWow64True);
                        break;

                    case IOServiceControllerInterface.Command.UpdateSharedMemory:
                        EventViewerWriteEntry("OnCustomCommand: UpdateSharedMemory command received");
                        // Rewrites the shared-memory block from the current TimeBomb state, so
                        // readers see fresh expiration data without a service restart.
                        MarshalServiceSharedMemory();
                        commandSuccess = true;
                        break;

                    case IOServiceControllerInterface.Command.RestartAgilentPxiResourceManager:
                        EventViewerWriteEntry("OnCustomCommand: RestartAgilentPxiResourceManager command received");
                        // Stops the PXI resource manager service if it is running and starts it
                        // again, waiting up to about five seconds for each step.
                        StartPXIRM();
                        commandSuccess = true; // ignore results for the time being
                        break;

                    default:
                        EventViewerWriteEntry(
                            string.Format("OnCustomCommand: Unrecognized command {0} received",
                            command));
                        break;
                }

                if (commandSuccess)
                {
                    // Success is set before completion, so a sender woken by commandCompleted
                    // already finds commandSuccessful in its final state.
                    GlobalObjectsNative.SetEvent (commandSuccessfulHandle);
                }

                GlobalObjectsNative.SetEvent (commandCompletedHandle);
            }
            catch (Exception ex)
            {
                // When anything above throws, commandCompleted is not set for this command; the
                // exception is only logged.
                EventViewerWriteEntry(
                    string.Format("OnCustomCommand exception:\n{0}",
                    ex.ToString()), EventLogEntryType.Error);
            }
        }//end OnCustomCommand()

        //LAN Connectivity doesn't support suspend and hibernate
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // true allows the power change. Only QuerySuspend can yield false here, and
            // ServiceCallbackEx turns that into a denial code.
            bool returnVal = true;
            switch (powerStatus)
            {
                //QuerySuspend allows the application to override the suspend.
                case PowerBroadcastStatus.QuerySuspend:
                    // A running remote IO server vetoes suspend: with lanServerRunning true, this
                    // returns false.
                    returnVal = !lanServerRunning;
                    EventViewerWriteEntry(string.Format("Returning {0} from QuerySuspend power event.",
                                                        returnVal.ToString()));
                    break;

                case PowerBroadcastStatus.ResumeSuspend:
                    EventViewerWriteEntry(string.Format("Returning {0} from ResumeSuspend power event.",
                                                        returnVal.ToString()));
                    break;

                case PowerBroadcastStatus.PowerStatusChange:
                    // Power-status changes return true without a log entry.
                    break;
                default:
                    // Other statuses defer to ServiceBase, and the answer it gives is logged with
                    // the status name.
                    returnVal = base.OnPowerEvent(powerStatus);
                    EventViewerWriteEntry(string.Format("Returning {0} from a {1} power event",
                                                        returnVal.ToString(),
                                                        powerStatus.ToString()));
                    break;
            }

            return returnVal;
        }//end OnPowerEvent()

        protected override void OnContinue()
        {
            EventViewerWriteEntry("OnContinue()");
            base.OnContinue();
        }//end OnContinue()

        protected override void OnPause()
        {
            EventViewerWriteEntry("OnPause()");
            base.OnPause();
        }//end OnPause()

        protected override void OnShutdown()
        {
            // Logged before the base call; this runs at system shutdown only because CanShutdown
            // is set in InitializeComponent.
            EventViewerWriteEntry("OnShutdown()");
            base.OnShutdown();
        }//end OnShutdown()

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // The format puts the session id first, so session 1 logging on is written as
            // OnSessionChange(1:SessionLogon).
            EventViewerWriteEntry(string.Format("OnSessionChange({1}:{0})",
                changeDescription.Reason.ToString(),
                changeDescription.SessionId));
            base.OnSessionChange(changeDescription);
        }//end OnSessionChange

        /// <summary>
        /// Startup sequence run on the thread started by OnStart. Shared memory and the named
        /// objects are set up before the expiration check, so they exist even when no process is
        /// started.
        /// </summary>
        private void OnStartThread()
        {
            // Get own process Id.  We copy that for the other child processes we start
            // so that they know our process id.
            string myProcessId = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();

            EventViewerWriteEntry(string.Format("Agilent IO Libraries Service is starting.  pid = {0}", myProcessId));

            // The block is filled with expiration data whether or not the software has expired,
            // and this happens before any child process starts.
            InitializeServiceSharedMemory();
            
            // Create global named objects used by processes to communicate with the service.
            CreateGlobalNamedObjects();

            // Check for expired software
            if (TimeBomb.HasExpired)
            {
                // Don't start any more processes
            }
            else
            {
                // Start all the processes.  NKO Server is first, and the rest are routers
                for (int ii=0; ii<processFileNameList.Length; ii++)
                {
                    // Slots are filled in list order, so the NKO server at index 0 is started and
                    // checked before any router process starts.
                    StartProcess(ii);

                    if (ii == NkoServerIndex)
                    {
                        // We have just started NkoSever.  Make sure it is responding.
                        InitializeNkoServer(ii);

                        // NkoServer should always be running.  Spin a new thread
                        // to keep an eye on it and restart it if it stops.
                        Thread nkoWatchdogThread = new Thread(new ThreadStart(NkoServerWatchdog));
                        // As a background thread it never blocks process exit; its loop also ends
                        // once OnStop sets serviceIsStopping.
                        nkoWatchdogThread.IsBackground = true;
                        nkoWatchdogThread.Start();
                    }
                }

                // Signal that we are up and running
                SignalServiceRunningEvent();

                // Set the RebootOccurred flag
                SetRebootOccurredFlag();

                // Reset "Reboot Required" flag. This may be overridden by InitializeNkoServer above.
                ResetRebootRequiredVxiFlag();

                // Optionally Start the LAN Server.
                EventViewerWriteEntry("Agilent IO Libraries Service is calling AutoStartLanServer().");
                // Starts the remote IO server only when the registry setting AutoStartIOServer is
                // true; otherwise it waits for a StartRemoteIOServer command.
                AutoStartLanServer();

                // Restart PXI Resource Manager
                EventViewerWriteEntry("Agilent IO Libraries Service is calling startPXIRM().");
                // Restarts the PXI resource manager service only after the NKO server and the
                // routers have been started.
                StartPXIRM();

                // Loads the PCI memory driver last, once the PXI resource manager has been
                // restarted.
                StartAgPciMem();
                
                EventViewerWriteEntry ("Agilent IO Libraries Service is now running.");
            }
        }//end OnStartThread()

        /// <summary>
        /// Restarts the PXI resource manager service: it stops the service if running, then starts
        /// it. Each wait polls 50 times at 100 ms, about five seconds, and a timeout is only logged
        /// as a warning.
        /// </summary>
        private void StartPXIRM()
        {
            try
            {
                // stop Agilent PXI Resource Manager service
                int timeout = 0;
                // If the service is not installed, the first Status read throws, and the catch
                // below logs it as an error.
                ServiceController controller = new ServiceController();
                controller.ServiceName = "AgilentPXIResourceManager";

                if (controller.Status == ServiceControllerStatus.Running)
                {
                    controller.Stop();
                    // ServiceController caches Status, so each pass calls Refresh; without it the
                    // loop would keep seeing the old value until the timeout.
                    while (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        if (timeout >= 50)
                            break;
                        Thread.Sleep(100);
                        controller.Refresh();
                        timeout++;
                    }
                    if (controller.Status == ServiceControllerStatus.Stopped)
                    {
                        EventViewerWriteEntry("Agilent PXI Resource Manager is stopped.", EventLogEntryType.Information);
                    }
                    else
                    {
                        EventViewerWriteEntry("Failed to stop Agilent PXI Resource Manager.", EventLogEntryType.Warning);
                    }
                }

                // start PXI Resource Manager service
                timeout = 0;
                // If the stop timed out and the service is still running, Start throws, and the
                // catch below logs it.
                controller.Start();
                // The wait goes on through StartPending until the status is Running.
                while (controller.Status != ServiceControllerStatus.Running)
                {
                    if (timeout >= 50)
                        break;
                    Thread.Sleep(100);
                    controller.Refresh();
                    timeout++;
                }
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    EventViewerWriteEntry("Agilent PXI Resource Manager is re-started successfully.", EventLogEntryType.Information);
                }
                else
                {
                    EventViewerWriteEntry("Failed to start Agilent PXI Resource Manager.", EventLogEntryType.Warning);
                }
            }
            catch (Exception ex)
            {
                EventViewerWriteEntry("Exception raised when starting Agilent PXI Resource Manager. Message: "
                    + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The same stop-and-poll step as in StartPXIRM without the restart; a service that is not
        /// Running is left as it is.
        /// </summary>
        private void StopPXIRM()
        {
            try
            {
                // stop Agilent PXI Resource Manager service
                int timeout = 0;
                ServiceController controller = new ServiceController();
                controller.ServiceName = "AgilentPXIResourceManager";

                if (controller.Status == ServiceControllerStatus.Running)
                {
                    controller.Stop();
                    while (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        if (timeout >= 50)
                            break;
                        Thread.Sleep(100);
                        controller.Refresh();
                        timeout++;
                    }
                    if (controller.Status == ServiceControllerStatus.Stopped)
                    {
                        EventViewerWriteEntry("Agilent PXI Resource Manager is stopped.", EventLogEntryType.Information);
                    }
                    else
                    {
                        EventViewerWriteEntry("Failed to stop Agilent PXI Resource Manager.", EventLogEntryType.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                EventViewerWriteEntry("Exception raised when stopping Agilent PXI Resource Manager. Message: "
                    + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Native loader for the PCI memory driver: 1 loads it and 0 unloads it. Both callers
        /// ignore the returned code.
        /// </summary>
        [DllImport("agModInst.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "agPciMemDriverLoad")]
        private static extern uint agPciMemDriverLoad(int load);
        /// <summary>
        /// Supplies the process id sent as ProcId in the NkoServerRespondingEx messages.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "GetCurrentProcessId")]
        private static extern uint GetCurrentProcessId();

        private void StartAgPciMem()
        {
            try
            {
                // A missing DLL or entry point shows up as an exception here and is logged rather
                // than stopping startup.
                agPciMemDriverLoad(1);
            }
            catch (Exception ex)
            {
                EventViewerWriteEntry(string.Format("StartAgPciMem(1) exception: {0}",
                    ex.ToString()), EventLogEntryType.Error);
            }
        }

        private void StopAgPciMem()
        {
            try
            {
                agPciMemDriverLoad(0);
            }
            catch (Exception ex)
            {
                EventViewerWriteEntry(string.Format("StartAgPciMem(0) exception: {0}",
                    ex.ToString()), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Starts entry ii of processFileNameList with the service's process id as its only
        /// argument, and stores the Process in mServer[ii]. On failure the slot becomes null, which
        /// the watchdog reads as no NKO server and the OnStop loop skips.
        /// </summary>
        private void StartProcess(int ii)
        {
            // Get own process Id.  We copy that for the other child processes we start
            // so that they know our process id.
            string argServiceProcessID = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();

            string IOLibsInstallDir = IoRegistry.IolsInstallDir;

            mServer[ii] = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo startInfo =
                    new System.Diagnostics.ProcessStartInfo();
            // List entries are relative to the install directory, so bin\iproc488.exe becomes that
            // directory's bin\iproc488.exe.
            startInfo.FileName = Path.Combine(IOLibsInstallDir,processFileNameList[ii]);

            startInfo.Arguments = argServiceProcessID;
            mServer[ii].StartInfo = startInfo;
            try
            {
                mServer[ii].Start();

                // wait until the process is idle, if necessary.
                try
                {
                    // Waits at most 5 seconds. For a process without a message loop
                    // WaitForInputIdle throws, and that is ignored.
                    mServer[ii].WaitForInputIdle(5000);
                }
                catch
                {
                    //ignore
                }

                // Refreshes the Process data before ProcessName is read for the log entry.
                mServer[ii].Refresh();

                EventViewerWriteEntry(string.Format("Started process: {0}",
                    mServer[ii].ProcessName));

            }
            catch (Exception ex)
            {
                EventViewerWriteEntry(string.Format(
                    "Unable to start process '{0}'.\n{1}",
                    processFileNameList[ii],ex.ToString()),
                    EventLogEntryType.Error);
                mServer[ii] = null;
            }
        }

        /// <summary>
        /// Waits in two stages for the NKO server in slot ii: first for its named running event to
        /// appear and be signaled, then for its pipe to accept a connection. It signals ReadyForIO
        /// only after both. The priority is High during the wait and AboveNormal at the end.
        /// </summary>
        private void InitializeNkoServer(int ii)
        {
            try
            {
                // Defaults to 120000 ms. A stored 0 skips the open loop below entirely, so the
                // open-error path is taken at once.
                int nkoStartupTimeoutMilliseconds = GetNkoStartupTimeoutMilliseconds ();

                // Put NKO Server priority to High for faster start-up
                mServer[ii].PriorityClass = ProcessPriorityClass.High;

                // Wait for NKO-Server to signal that it is running
                EventViewerWriteEntry(string.Format("Opening nkoServerRunningEvent. (NkoStartupTimeoutMilliseconds = {0})",
                    nkoStartupTimeoutMilliseconds));
                // HandleValid treats -1 as no handle, so the loop below runs at least once
                // whenever the timeout is positive.
                int nkoServerRunningEvent = -1;

                int nkoTimeoutMilliseconds = nkoStartupTimeoutMilliseconds;

                DateTime startTime = DateTime.Now;
                // Retries the open once a second because the NKO server creates the event itself
                // and may not have done so yet; the remaining time is recomputed from the start
                // time on every pass.
                while ((! HandleValid (nkoServerRunningEvent)) && (nkoTimeoutMilliseconds > 0))
                {
                    nkoServerRunningEvent = GlobalObjectsNative.OpenEvent(0x1F0003 /* EVENT_ALL_ACCESS */, false,
                        IOServiceControllerInterface.NkoServerRunningEventName);

                    TimeSpan elapsed = DateTime.Now - startTime;
                    // Example: with 120000 ms and 7500 ms elapsed, 112500 ms remain. Once the
                    // elapsed time passes the budget, the value is clamped to 0 and the loop ends.
                    nkoTimeoutMilliseconds = nkoStartupTimeoutMilliseconds - ((int) elapsed.TotalMilliseconds);
                    if (nkoTimeoutMilliseconds < 0)
                    {
                        nkoTimeoutMilliseconds = 0;
                    }

                    if (! HandleValid (nkoServerRunningEvent))
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }

                if (! HandleValid(nkoServerRunningEvent))
                {
                    // GetLastError is read right after the last failed OpenEvent, so the log shows
                    // that call's error code.
                    int nkoEventOpenError = GlobalObjectsNative.GetLastError();
                    EventViewerWriteEntry(
                        string.Format("Error {0} while attempting to open nkoServerRunningEvent.",
                        nkoEventOpenError));
                }
                else
                {
                    // Give it at least the minimum time
                    int nkoMinimumTimeoutMilliseconds = nkoStartupTimeoutMilliseconds/2;
                    // Keeps at least half the budget for the wait. With 120000 ms, if the event
                    // opened after 70000 ms, the 50000 ms left are raised to 60000.
                    if (nkoTimeoutMilliseconds < nkoMinimumTimeoutMilliseconds)
                    {
                        EventViewerWriteEntry(string.Format("Milliseconds left = {0}, changing it to {1}.)",
                            nkoTimeoutMilliseconds, nkoMinimumTimeoutMilliseconds));
                        nkoTimeoutMilliseconds = nkoMinimumTimeoutMilliseconds;
                    }

                    EventViewerWriteEntry(string.Format("Waiting for NkoServer to signal that it is running. (Milliseconds left = {0})",
                        nkoTimeoutMilliseconds));

                    // A result of 0 means the event was signaled. A timeout or failure gives
                    // another value, which is logged with the last error.
                    int wfsoResult = GlobalObjectsNative.WaitForSingleObject(nkoServerRunningEvent, nkoTimeoutMilliseconds);
                    if (wfsoResult == 0) // WAIT_OBJECT_0
                    {
                        EventViewerWriteEntry("NkoServer has signaled that it is running");

                        // Close the event handle we just used
                        GlobalObjectsNative.CloseHandle(nkoServerRunningEvent);
                        nkoServerRunningEvent = -1;

                        // after awhile the event seems to get signaled prematurely!
                        System.Threading.Thread.Sleep(1000);

                        // Is NKO responding to requests?
                        bool nkoServerResponding = false;
                        int nkoCounter = 0;
                        const int maxNkoTries = 120; // we already waited a few secs above.
                        // Probes the pipe once a second for up to 120 tries, about two more
                        // minutes, and stops at the first successful open.
                        while ((nkoServerResponding == false) && (nkoCounter < maxNkoTries))
                        {
                            nkoServerResponding = NkoServerResponding();
                            if (nkoServerResponding == false)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                            nkoCounter++;
                        }

                        if (nkoServerResponding)
                        {
                            SignalReadyForIOEvent();
                            EventViewerWriteEntry(
                                string.Format("NkoServer ready after {0} tries.  ReadyForIOEvent has been signaled",
                                nkoCounter));
                        }
                        else
                        {
                            int lastErrorCode = GlobalObjectsNative.GetLastError();
                            EventViewerWriteEntry(
                                string.Format("NkoServer not ready after {0} tries, lastError={1}.",
                                nkoCounter, lastErrorCode));
                        }
                    }
                    else
                    {
                        int lastErrorCode = GlobalObjectsNative.GetLastError();
                        EventViewerWriteEntry(
                            string.Format("NkoServer failed to start. wfsoResult={0}, lastError={1}.",
                            wfsoResult, lastErrorCode));
                    }
                }

                // Put NkoServer priority back to AboveNormal for system use
                mServer[ii].PriorityClass = ProcessPriorityClass.AboveNormal;
            }
            catch (Exception ex)
            {
                // A null slot from a failed start throws on the first PriorityClass assignment and
                // lands here, so no wait takes place.
                EventViewerWriteEntry(string.Format("Unable to initialie NkoServer.\n{0}",
                    ex.ToString()), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Probes the NKO server by opening its named pipe, and answers true whenever the open
        /// succeeds, whatever happens to the write. With FileShareNone and OpenExisting, the open
        /// fails when the pipe does not exist or all of its instances are in use.
        /// </summary>
        private bool NkoServerResponding()
        {
            bool responding = false;

            IntPtr securityAttributes = new IntPtr (0);

            // Local pipe path: \\.\pipe\ followed by the shared pipe name.
            string nkoPipeName = string.Format("\\\\.\\pipe\\{0}", IOServiceControllerInterface.NkoPipeName);

            int hPipeIfx = GlobalObjectsNative.CreateFile (nkoPipeName,
                                                       NamedPipeNative.GenericRead | NamedPipeNative.GenericWrite,
                                                       NamedPipeNative.FileShareNone,
                                                       securityAttributes,
                                                       NamedPipeNative.OpenExisting,
                                                       0,
                                                       0);
            if (hPipeIfx != ((int) IoNativeMethods.INVALID_HANDLE_VALUE))
            {
                bool success;
                IntPtr hPipe = new IntPtr (hPipeIfx);

                // CreateFile succeeded. Clear the error-state.
                GlobalObjectsNative.SetLastError (0);

                // Just do a nonsense write. We don't care if the call fails.
                byte[] sendMessage = Encoding.UTF8.GetBytes (string.Empty);
                // The string is empty, so its length is 0 and only the length prefix, holding 0,
                // is written, with no body after it.
                uint messageLength = ((uint) sendMessage.Length);
                byte[] bytesWritten = new byte[IoNativeMethods.IntegerSize];
                success = NamedPipeNative.WriteFile (hPipe,
                                                     BitConverter.GetBytes (messageLength),
                                                     IoNativeMethods.IntegerSize,
                                                     bytesWritten,
                                                     0);
                // A failed write is logged only as a warning and does not change the result.
                if (success == false)
                {
                    EventViewerWriteEntry(
                       string.Format("NkoServerResponding: WriteFile returned {0}, error={1}",
                       success, GlobalObjectsNative.GetLastError()), EventLogEntryType.Warning);
                }

                // The handle is closed before returning, so each probe holds a pipe instance only
                // briefly.
                GlobalObjectsNative.CloseHandle (hPipeIfx);

                // CreateFile succeed, so we we treat this as the NKO Server
                // as responding.
                responding = true;
            }

            return responding;
        }

        /// <summary>
        /// A deeper probe that asks the NKO server to create and then close four test objects: an
        /// event, a semaphore, a mutex and a file mapping. Each call overwrites nkoResponding, so
        /// the return value reflects only the last close message, where true means that the pipe
        /// opened.
        /// </summary>
        private bool NkoServerRespondingEx()
        {
            bool nkoResponding = false;
            try
            {
                const string TestEventName = "__AgilentIOService_TestEvent";
                const string TestSemaphoreName = "__AgilentIOService_TestSemaphore";
                const string TestMutexName = "__AgilentIOService_TestMutex";
                const string TestFileMappingName = "__AgilentIOService_TestFileMapping";

                // The ProcId in every message is this service's own process id.
                uint processId = GetCurrentProcessId();
                int eventHandle = 0;

                string createMessage;
                createMessage = string.Format("<CreateEvent ProcId=\"{0}\" SecurityAttributes=\"1\" bManualReset=\"1\" bInitialState=\"0\" lpName=\"{1}\"/>",
                    processId, TestEventName);
                // The handle from each create reply is passed to the matching close message; it is
                // 0 if the reply carried none.
                nkoResponding = NkoServerSendMessage(createMessage, out eventHandle);
                nkoResponding = NkoServerSendCloseMessage(processId, eventHandle);

                // Try and create a Semaphore handle with the NKO-Server
                int semaphoreHandle = 0;

                createMessage = string.Format("<CreateSemaphore ProcId=\"{0}\" SecurityAttributes=\"1\" lInitialCount=\"0\" lMaximumCount=\"1\" lpName=\"{1}\"/>",
                    processId, TestSemaphoreName);
                nkoResponding = NkoServerSendMessage(createMessage, out semaphoreHandle);
                nkoResponding = NkoServerSendCloseMessage(processId, semaphoreHandle);

                // Try and create a Mutex handle with the NKO-Server
                int mutexHandle = 0;

                createMessage = string.Format("<CreateMutex ProcId=\"{0}\" SecurityAttributes=\"1\" bInitialOwner=\"0\" lpName=\"{1}\"/>",
                    processId, TestMutexName);
                nkoResponding = NkoServerSendMessage(createMessage, out mutexHandle);
                nkoResponding = NkoServerSendCloseMessage(processId, mutexHandle);

                // Try and create a Mapped File handle with the NKO-Server
                int mappingHandle = 0;

                // flProtect 4 matches the PAGE_READWRITE value used in
                // InitializeServiceSharedMemory, and hFile -1 with a 1024-byte low size asks for a
                // 1 KB mapping not backed by a file.
                createMessage = string.Format("<CreateFileMapping ProcId=\"{0}\" hFile=\"-1\" SecurityAttributes=\"1\" flProtect=\"4\" dwMaximumSizeHigh=\"0\" dwMaximumSizeLow=\"1024\" lpName=\"{1}\"/>",
                    processId, TestFileMappingName);
                nkoResponding = NkoServerSendMessage(createMessage, out mappingHandle);
                nkoResponding = NkoServerSendCloseMessage(processId, mappingHandle);
            }
            catch (Exception ex)
            {
                EventViewerWriteEntry(string.Format("NkoServerRespondingEx execption:\n{0}",
                    ex.ToString()));
            }

            return nkoResponding;
        }

        /// <summary>
        /// Builds a CloseHandle message, so process 4 and handle 8 give &lt;CloseHandle ProcId="4"
        /// Handle="8"/&gt;. Any handle in the reply is discarded.
        /// </summary>
        private bool NkoServerSendCloseMessage(uint processId, int handle)
        {
            int closedHandle = 0;

            string closeMessage = string.Format("<CloseHandle ProcId=\"{0}\" Handle=\"{1}\"/>", processId,
                handle);
            return NkoServerSendMessage(closeMessage, out closedHandle);
        }

        /// <summary>
        /// Opens a new pipe connection for each message and closes it afterwards. Returns true once
        /// the pipe opens, even if the exchange fails. handle is 0 unless a reply carried a
        /// handle.
        /// </summary>
        private bool NkoServerSendMessage(string message, out int handle)
        {
            bool created = false;
            handle = 0;

            IntPtr securityAttributes = new IntPtr(0);

            string nkoPipeName = string.Format("\\\\.\\pipe\\{0}", IOServiceControllerInterface.NkoPipeName);

            int hPipeIfx = GlobalObjectsNative.CreateFile(nkoPipeName,
                                                          NamedPipeNative.GenericRead | NamedPipeNative.GenericWrite,
                                                          NamedPipeNative.FileShareNone,
                                                          securityAttributes,
                                                          NamedPipeNative.OpenExisting,
                                                          0,
                                                          0);
            // -1 is the Win32 invalid-handle value that a failed CreateFile returns.
            if (hPipeIfx != -1)
            {
                IntPtr hPipe = new IntPtr(hPipeIfx);
                // The result of the exchange is ignored; only the pipe open decides the return
                // value.
                NkoServerCommunicate(hPipe, message, out handle);
                GlobalObjectsNative.CloseHandle(hPipeIfx);
                created = true;
            }
            else
            {
                EventViewerWriteEntry("NkoServerSendMessage: GlobalObjectsNative.CreateFile failed.",
                    EventLogEntryType.Error);
            }

            return created;
        }

        /// <summary>
        /// Sends one framed request on an open pipe and reads one framed reply. Each frame is a
        /// length prefix followed by the bytes; the request is UTF-8 and the reply is decoded as
        /// ASCII. It returns true only if all four pipe operations succeed.
        /// </summary>
        private bool NkoServerCommunicate(IntPtr hPipeIntPtr, string nkoMessage, out int nkoHandle)
        {
            nkoHandle = 0; // nothing new to report
            // Clears the error state so that the GetLastError values logged below come from this
            // exchange.
            GlobalObjectsNative.SetLastError(0);
            bool success;

            // The server expects the first four bytes to be message length
            byte[] sendMessage = Encoding.UTF8.GetBytes(nkoMessage);
            // The length is the UTF-8 byte count rather than the character count; for ASCII-only
            // XML the two are equal.
            uint messageLength = ((uint)sendMessage.Length);
            byte[] bytesWritten = new byte[IoNativeMethods.IntegerSize];
            // The prefix comes from BitConverter, so it is in the machine's byte order,
            // little-endian on Windows.
            success = NamedPipeNative.WriteFile(hPipeIntPtr,
                                                 BitConverter.GetBytes(messageLength),
                                                 IoNativeMethods.IntegerSize,
                                                 bytesWritten,
                                                 0);

            // Now write the rest of the message
            if (success)
            {
                EventViewerWriteEntry(string.Format("NkoServerCommunicate: NamedPipeNative.WriteFile of message length succeeded.\nMessage Length = {0}",
                    messageLength), EventLogEntryType.Information);

                // Now write the rest of the message
                success = NamedPipeNative.WriteFile(hPipeIntPtr,
                                                     sendMessage,
                                                     messageLength,
                                                     bytesWritten,
                                                     0);
                if (success)
                {
                    EventViewerWriteEntry(string.Format("NkoServerCommunicate: NamedPipeNative.WriteFile of message succeeded.\nNKOMessage='{0}'",
                        nkoMessage), EventLogEntryType.Information);

                }
                else
                {
                    EventViewerWriteEntry(string.Format("NkoServerCommunicate: NamedPipeNative.WriteFile of message failed. LastError={0}\nNKOMessage='{1}'",
                        GlobalObjectsNative.GetLastError(), nkoMessage), EventLogEntryType.Warning);
                }

            }
            else
            {
                EventViewerWriteEntry(string.Format("NkoServerCommunicate: NamedPipeNative.WriteFile failed. LastError={0}\nNKOMessage = '{1}'",
                    GlobalObjectsNative.GetLastError(), nkoMessage), EventLogEntryType.Warning);
            }

            // Server will do whatever was requested, then send a response
            if (success)
            {
                // The reply starts with its own length prefix, read into a buffer of IntegerSize
                // bytes.
                byte[] readMessage = new byte[IoNativeMethods.IntegerSize];
                byte[] bytesRead = new byte[IoNativeMethods.IntegerSize];
                int dataLength = 0;

                success = NamedPipeNative.ReadFile(hPipeIntPtr,
                    readMessage,
                    ((uint)readMessage.Length),
                    bytesRead,
                    0);
                if (success)
                {
                    // The first four bytes give the body length in machine byte order, and the
                    // body buffer is sized from it.
                    dataLength = BitConverter.ToInt32(readMessage, 0);

                    EventViewerWriteEntry(string.Format("NkoServerCommunicate: NamedPipeNative.ReadFile of length succeeded.\nLength = {0}", dataLength),
                        EventLogEntryType.Information);

                    byte[] readBuffer = new byte[dataLength];
                    success = NamedPipeNative.ReadFile(hPipeIntPtr,
                                                    readBuffer,
                                                    ((uint)dataLength),
                                                    bytesRead,
                                                    0);

                    if (success)
                    {
                        // The handle is the text before the first comma. "12,ok" yields 12; ",ok"
                        // has its comma at 0 and keeps 0; "x,ok" fails TryParse, which also leaves
                        // 0.
                        string inputstring = System.Text.Encoding.ASCII.GetString(readBuffer);
                        if (inputstring.Contains(",")) {
                            int commaIndex = inputstring.IndexOf(",");
                            if (commaIndex>0) {
                                string responseHandleString = inputstring.Substring(0, commaIndex);

                                Int32.TryParse(responseHandleString, out nkoHandle);
                            }
                        }

                        EventViewerWriteEntry(string.Format("NkoServerCommunicate: NamedPipeNative.ReadFile of response succeeded.\nMessage = '{0}'\nResponse = '{1}'\nHandle = {2}",
                            nkoMessage, inputstring, nkoHandle),
                            EventLogEntryType.Information);

                    }
                    else
                    {
                        EventViewerWriteEntry(string.Format("NkoServerCommunicate: NamedPipeNative.ReadFile of response failed. LastError={0}",
                            GlobalObjectsNative.GetLastError()), EventLogEntryType.Warning);
                    }

                }
                else
                {
                    EventViewerWriteEntry(string.Format("NkoServerCommunicate: NamedPipeNative.ReadFile of length failed. LastError={0}",
                        GlobalObjectsNative.GetLastError()), EventLogEntryType.Warning);
                }
            }

            return success;
        }

        /// <summary>
        /// Keeps the NKO server in slot 0 alive until OnStop sets serviceIsStopping. It waits on
        /// the process for the configured interval. An exit, or two failed pipe probes, leads to
        /// closing the slot, a delay, and a restart through StartProcess and InitializeNkoServer.
        /// Interval and delay come from the registry, and an interval of 0 turns the watchdog off.
        /// </summary>
        public void NkoServerWatchdog()
        {
            int nkoWatchdogIntervalMilliseconds = 0; // disabled if zero

            // Fetch NkoWatchdog frequency from Registry
            using (IoRegistry ioRegistry = new IoRegistry())
            {
                const string valueName = "NkoWatchdogIntervalMilliseconds";
                // A stored 0 keeps the default, and the default is 0 too, so the watchdog stays
                // off unless the registry holds a non-zero interval.
                int currentValue = ioRegistry.GetValue(valueName, nkoWatchdogIntervalMilliseconds);
                if (currentValue != 0)
                {
                    nkoWatchdogIntervalMilliseconds = currentValue;
                }
            }

            // if nkoWatchdogIntervalMillseconds is less than zero, then set it to zero
            if (nkoWatchdogIntervalMilliseconds < 0)
            {
                // Example: a stored -5 becomes 0, which turns the watchdog off just below.
                nkoWatchdogIntervalMilliseconds = 0;
            }

            // If nkoWatchdogInvervalMilliseconds is zero, watchdog is disabled.
            if (nkoWatchdogIntervalMilliseconds == 0)
            {
                EventViewerWriteEntry("NkoServerWatchdog: Not using NkoWatchdog thread.\n(NkoWatchdogIntervalMilliseconds = 0)");
                return;
            }

            // Check for RestartDelay value in registry
            int restartDelayMilliseconds = 5000;
            using (IoRegistry ioRegistry = new IoRegistry())
            {
                const string valueName = "NkoRestartDelayMilliseconds";
                // A stored 0 keeps the 5000 ms default. The only way to get no delay is a negative
                // value, which is clamped to 0 below: a stored -1 gives 0 ms.
                int currentValue = ioRegistry.GetValue(valueName, restartDelayMilliseconds);
                if (currentValue != 0)
                {
                    restartDelayMilliseconds = currentValue;
                }
            }

            // if restartDelayMilliseconds is less than zero, set it to zero
            if (restartDelayMilliseconds < 0)
            {
                restartDelayMilliseconds = 0;
            }

            EventViewerWriteEntry(string.Format(
                "NkoServerWatchdog: thread has started.\nNkoWatchdogIntervalMilliseconds ={0}\nNkoRestartDelayMilliseconds={1}",
                nkoWatchdogIntervalMilliseconds, restartDelayMilliseconds));

            try
            {
                // serviceIsStopping is checked only at the top of this outer loop, that is,
                // between restarts and after a tracked process has left the inner loop.
                while (! serviceIsStopping)
                {
                    if (mServer[NkoServerIndex] == null)
                    {
                        // There is no NKO Sever process.  Let's restart it immediately.
                        EventViewerWriteEntry("NkoServerWatchdog: Restarting NkoServer.");
                        // StartProcess fills the slot on success; InitializeNkoServer then waits
                        // for the event and the pipe again and signals ReadyForIO once more.
                        StartProcess(NkoServerIndex);
                        InitializeNkoServer(NkoServerIndex);

                        // The start failed: the next try waits, as a restart does.
                        if (mServer[NkoServerIndex] == null)
                        {
                            System.Threading.Thread.Sleep(restartDelayMilliseconds);
                        }
                    }
                    else
                    {
                        // Runs as long as a process is tracked. Every exit or kill path below sets
                        // the slot to null, which hands control back to the outer loop for a
                        // restart.
                        while (mServer[NkoServerIndex] != null)
                        {
                            // Wait NkoWatchdogIntervalMilliseconds for the process to exit
                            bool isProcessExited = mServer[NkoServerIndex].WaitForExit (nkoWatchdogIntervalMilliseconds);

                            if (isProcessExited)
                            {
                                // Process exited. Clean up service resources and restart
                                EventViewerWriteEntry("NkoServerWatchdog: NkoServer has exited.");
                                // Close releases the Process object before the slot is cleared,
                                // and the delay that follows spaces out restarts of a server that
                                // keeps exiting.
                                mServer[NkoServerIndex].Close();
                                mServer[NkoServerIndex] = null;
                                System.Threading.Thread.Sleep(restartDelayMilliseconds);
                                // Loop will restart the process
                            }
                            else
                            {
                                // Process has not exited.  Check if responding.
                                bool nkoIsResponding = NkoServerResponding();
                                if (nkoIsResponding == false)
                                {
                                    // Give it another chance, just to be safe
                                    EventViewerWriteEntry(
                                        string.Format("NkoServerWatchdog: NkoServer has stopped responding.  Try once more. error={0}",
                                        GlobalObjectsNative.GetLastError()), EventLogEntryType.Warning);
                                    // The second probe comes one restart delay later, so a pipe
                                    // that is busy only for a moment does not lead to a kill.
                                    System.Threading.Thread.Sleep(restartDelayMilliseconds);
                                    nkoIsResponding = NkoServerResponding();
                                }

                                if (nkoIsResponding == false)
                                {
                                    EventViewerWriteEntry(
                                        string.Format("NkoServerWatchdog: NkoServer has stopped responding. error={0}",
                                        GlobalObjectsNative.GetLastError()), EventLogEntryType.Error);
                                    // Ends the process that failed both probes before its slot is
                                    // cleared for the restart.
                                    mServer[NkoServerIndex].Kill();
                                    mServer[NkoServerIndex].Close();
                                    mServer[NkoServerIndex] = null;
                                    System.Threading.Thread.Sleep(restartDelayMilliseconds);
                                    // Loop will restart now that mServer[NkoServerIndex] is set to null
                                }
                                else
                                {
                                    // NKO is alive and well. Do nothing and go back and wait longer.
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                 // Any exception ends the watchdog for the rest of the service's life once this
                 // entry is written.
                 EventViewerWriteEntry (string.Format("NkoServerWatchdog: exception\n{0}", ex.ToString()));
            }
            EventViewerWriteEntry("NkoServerWatchdog: thread has ended.");
        }

        #endregion


        #region Private Methods

        #region Named Objects

        /// <summary>
        /// CreateEvent and CreateMutex return 0 on failure, while the handle fields start at -1 and
        /// are reset to -1 after closing, so both values mean no handle.
        /// </summary>
        private bool HandleValid(int handle)
        {
            return (handle != 0) && (handle != -1);
        }

        /// <summary>
        /// Called right after each create, so that GetLastError still holds that call's error;
        /// nothing is logged for a valid handle.
        /// </summary>
        private void LogEventCreationError(int handle, string name)
        {
            if (! HandleValid (handle))
            {
                int errorCode = GlobalObjectsNative.GetLastError();
                EventViewerWriteEntry (
                    String.Format ("Error {0} creating event '{1}'", errorCode, name));
            }
        }

        /// <summary>
        /// Creates the manual-reset events and the mutex that other processes use to see the
        /// service's state and to exchange commands, all with the full-access security attributes.
        /// A failed creation is logged and the next object is still created; only an exception
        /// stops the sequence.
        /// </summary>
        private void CreateGlobalNamedObjects()
        {
            try
            {
                // Get Security Descriptor so that restricted users can access the events.
                IntPtr securityAttributes = FullAccessSecurityDescriptor.SecAttr;

                // Create Service Running and Service Stopping events and reset them to indicate
                // we are neither running nor stopping.
                serviceRunningHandle = GlobalObjectsNative.CreateEvent (securityAttributes,
                        1, // manual reset
                        0,
                        IOServiceControllerInterface.ServiceRunningEventName);
                LogEventCreationError (serviceRunningHandle, IOServiceControllerInterface.ServiceRunningEventName);
                // If a named event already exists, CreateEvent opens it and keeps its current
                // state rather than the initial one, which is why the stopping event is reset
                // explicitly below.
                serviceStoppingHandle = GlobalObjectsNative.CreateEvent (securityAttributes,
                        1, // manual reset
                        0,
                        IOServiceControllerInterface.ServiceStoppingEventName);
                LogEventCreationError (serviceStoppingHandle, IOServiceControllerInterface.ServiceStoppingEventName);

                if (HandleValid (serviceStoppingHandle))
                {
                    GlobalObjectsNative.ResetEvent (serviceStoppingHandle);
                }

                // Create and initialize event used to kill the remote IO Server
                lanServerKillHandle = GlobalObjectsNative.CreateEvent (securityAttributes,
                        1, // manual reset
                        0,
                        IOServiceControllerInterface.LanServerKillEventName);
                LogEventCreationError (lanServerKillHandle, IOServiceControllerInterface.LanServerKillEventName);

                // ReadyForIO starts unsignaled when new and is set only by SignalReadyForIOEvent.
                readyForIOHandle = GlobalObjectsNative.CreateEvent (securityAttributes,
                        1, // manual reset
                        0,
                        IOServiceControllerInterface.ReadyForIOEventName);
                LogEventCreationError (readyForIOHandle, IOServiceControllerInterface.ReadyForIOEventName);

                // Create and initialize events and Mutex used for communication with
                // the remote LAN service process.
                commandSuccessfulHandle = GlobalObjectsNative.CreateEvent (securityAttributes,
                        1, // manual reset
                        0,
                        IOServiceControllerInterface.CommandSuccessfulEventName);
                LogEventCreationError (commandSuccessfulHandle, IOServiceControllerInterface.CommandSuccessfulEventName);
                commandCompletedHandle = GlobalObjectsNative.CreateEvent (securityAttributes,
                        1, // manual reset
                        0,
                        IOServiceControllerInterface.CommandCompletedEventName);
                LogEventCreationError (commandCompletedHandle, IOServiceControllerInterface.CommandCompletedEventName);
                // Initial owner 0: the service does not hold the command mutex after creating it.
                commandMutexHandle = GlobalObjectsNative.CreateMutex (securityAttributes,
                        0,
                        IOServiceControllerInterface.CommandMutexName);
                LogEventCreationError (commandMutexHandle, IOServiceControllerInterface.CommandMutexName);
            }
            catch(Exception ex)
            {
                EventViewerWriteEntry(
                    string.Format("CreateGlobalNamedObjects exception:\n{0}",ex.ToString()),
                    EventLogEntryType.Error);
            }
        }//end CreateGlobalNamedObjects()


        #endregion

        #region Event Signalling

        /// <summary>
        /// Sets the manual-reset ServiceRunning event once startup has launched the processes;
        /// being manual-reset, it stays signaled for every later waiter.
        /// </summary>
        private void SignalServiceRunningEvent()
        {
            try
            {
                if (HandleValid (serviceRunningHandle))
                {
                    GlobalObjectsNative.SetEvent(serviceRunningHandle);
                }
            }
            catch(Exception ex)
            {
                EventViewerWriteEntry(string.Format("Error setting ServiceRunning Event.\n{0}",ex.ToString()),
                    EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Called from InitializeNkoServer after the pipe answers, also on restarts by the
        /// watchdog; an invalid handle turns it into a no-op.
        /// </summary>
        private void SignalReadyForIOEvent()
        {
            try
            {
                if (HandleValid (readyForIOHandle))
                {
                    GlobalObjectsNative.SetEvent(readyForIOHandle);
                }
            }
            catch(Exception ex)
            {
                EventViewerWriteEntry(string.Format("Error setting ReadForIO Event.\n{0}",ex.ToString()),
                    EventLogEntryType.Error);
            }
        }

        #endregion

        #region LAN Server Control
        /// <summary>
        /// The registry decides whether the remote IO server starts with the service; otherwise it
        /// starts only on a StartRemoteIOServer command.
        /// </summary>
        private void AutoStartLanServer()
        {
            if (IoRegistry.AutoStartIOServer)
            {
                //Start the LAN server
                StartLanServer();
            }
        }

        /// <summary>
        /// Launches the remote I/O server from the install directory. Any start error is caught and
        /// logged; lanServerRunning is set to true only once the process has started.
        /// </summary>
        private void StartLanServer()
        {
            string iolsInstallDir = IoRegistry.IolsInstallDir;
            string sicllandFullPath = "bin\\siclland.exe";

            try
            {
                // clear event that kills server
                if (HandleValid (lanServerKillHandle))
                {
                    // A kill event left signaled by an earlier StopLanServer would stay set
                    // because it is manual-reset; resetting it here keeps that old signal from
                    // reaching the new server.
                    GlobalObjectsNative.ResetEvent (lanServerKillHandle);
                }

                //set-up process information
                lanServer = new System.Diagnostics.Process();
                System.Diagnostics.ProcessStartInfo startInfo =
                        new System.Diagnostics.ProcessStartInfo();
                startInfo.FileName = Path.Combine(iolsInstallDir, sicllandFullPath);
                lanServer.StartInfo = startInfo;

                //start process
                lanServer.Start();
                // Set right after Start returns; if Start throws, the flag keeps its previous
                // value.
                lanServerRunning = true;
                lanServer.Refresh();

                EventViewerWriteEntry(string.Format("Remote IO Server started (process: {0}).",
                    lanServer.ProcessName));
            }
            catch (Exception ex)
            {
                EventViewerWriteEntry(string.Format("Error starting remote IO server\n{0}",ex.ToString()),
                    EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Stops the remote IO server only by signaling its kill event; the process is neither
        /// waited on nor killed here. lanServerRunning is cleared even if the signaling throws,
        /// because that line sits after the try.
        /// </summary>
        private void StopLanServer()
        {
            try
            {
                // Clear the server reference to ensure that it is garbage collected
                lanServer = null;

                // Set event which will be used to kill the remote IO server
                if (HandleValid (lanServerKillHandle))
                {
                    GlobalObjectsNative.SetEvent (lanServerKillHandle);
                }
            }
            catch (Exception ex)
            {
                EventViewerWriteEntry(string.Format("Error stopping LAN Server.\n{0}",
                    ex.ToString()),EventLogEntryType.Error);
            }

            lanServerRunning = false;
        }
        #endregion


        /// <summary>
        /// Information-level shorthand for the overload below.
        /// </summary>
        private void EventViewerWriteEntry(string message)
        {
            EventViewerWriteEntry(message, EventLogEntryType.Information);
        }

        /// <summary>
        /// Prefixes each message with the local time: date as yyyyMMdd, then time to milliseconds
        /// and the UTC offset. Write errors are swallowed, so a failed log write never reaches the
        /// caller.
        /// </summary>
        private void EventViewerWriteEntry(string message, EventLogEntryType eventType)
        {
            if(eventViewerLoggingEnabled)
            {
                try
                {
                    DateTime presentTime = DateTime.Now;
                    string iso8601TimeString = presentTime.ToString(@"yyyyMMdd.HH:mm:ss.fffzzz");
                    string fullMessage = string.Format("{0}:\n{1}", iso8601TimeString, message);

                    AgilentIOLibrariesEventLog.WriteEntry(fullMessage, eventType);
                }
                catch
                {
                    //ignore
                }
            }
        }//end EventViewerWriteEntry

        /// <summary>
        /// Writes the integer 1 under RebootOccurred each time startup gets past the expiration
        /// check.
        /// </summary>
        private void SetRebootOccurredFlag()
        {
            try
            {
                using (IoRegistry ioRegistry = new IoRegistry())
                {
                    const string valueName = "RebootOccurred";
                    int value = 1;
                    ioRegistry.SetValue(valueName, value);
                }
            }
            catch (Exception ex)
            {
                EventViewerWriteEntry(string.Format("Error setting RebootOccurred flag\n{0}",ex.ToString()),
                    EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Writes RebootRequiredVxi as the string "0" rather than as an integer.
        /// </summary>
        private void ResetRebootRequiredVxiFlag()
        {
            try
            {
                using (IoRegistry ioRegistry = new IoRegistry())
                {
                    const string valueName = "RebootRequiredVxi";
                    const string value = "0";
                    ioRegistry.SetValue(valueName, value);
                }
            }
            catch (Exception ex)
            {
                EventViewerWriteEntry(string.Format("Error resetting rebootRequiredVxiValue flag\n{0}",ex.ToString()),
                    EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Swaps gpib-32.dll in the chosen system directory. Enabling backs up the current file to
        /// gpib-32.orig.dll, unless a backup is already there, and copies agtgpib32.dll over it.
        /// Disabling restores the backup, or deletes gpib-32.dll when there is no backup. Returns
        /// false when a step fails.
        /// </summary>
        private bool EnableAgilent488(bool enable, bool sysWow64)
        {
            // walledGardenPath is the active gpib-32.dll, orig488Path its backup, and
            // agilent488Path the replacement that is copied over it; all three live in the same
            // chosen directory.
            string walledGardenPath;
            string orig488Path;
            string agilent488Path;

            if (! sysWow64)
            {
                walledGardenPath = Path.Combine(Environment.SystemDirectory, "gpib-32.dll");
                orig488Path = Path.Combine(Environment.SystemDirectory, "gpib-32.orig.dll");
                agilent488Path = Path.Combine(Environment.SystemDirectory, "agtgpib32.dll");
            }
            else
            {
                string systemDirectory = GetSysWow64Directory();
                // An empty result means there is no SysWOW64 directory, and the call counts as
                // done.
                if (systemDirectory.Length <= 0)
                {
                    IoLog.Message("EnableAgilent488 Error", "Attempt to rename SysWow64 files on 32-bit system.");
                    // Successful enough, since there is no SysWow64 directory to rename
                    return true;
                }
                walledGardenPath = Path.Combine(systemDirectory, "gpib-32.dll");
                orig488Path = Path.Combine(systemDirectory, "gpib-32.orig.dll");
                agilent488Path = Path.Combine(systemDirectory, "agtgpib32.dll");
            }

            if (enable)
            {
                // A backup left by an earlier enable holds the original, so it is kept.
                bool backupExists = File.Exists(orig488Path);

                // Has to be copy-delete, to avoid a 'dependency problem'
                // Clear walledgarden directory
                if (File.Exists(walledGardenPath) && !backupExists)
                {
                    try
                    {
                        // A failure here happens before any file has changed, so the method just
                        // returns false.
                        File.Copy(walledGardenPath, orig488Path, true);
                    }
                    catch (Exception ex)
                    {
                        string message = string.Format("Could not copy {0} to {1}.", walledGardenPath, orig488Path);
                        IoLog.Message(ex.Message, message);
                        return false;
                    }
                }

                // Copy Agilent488 DLL into walledgarden directory
                if (File.Exists(agilent488Path))
                {
                    bool copyException = false;

                    try
                    {
                        // Overwrites gpib-32.dll. When agtgpib32.dll is absent this step is
                        // skipped, and the method still returns true.
                        File.Copy(agilent488Path, walledGardenPath, true);
                    }
                    catch (Exception ex)
                    {
                        string message = string.Format(
                            "Could not copy Agilent488 router to {0}.", walledGardenPath);
                        IoLog.Message(ex.Message, message);
                        copyException = true;
                    }

                    // If copy failed, attempt to restore the original and return failure
                    if (copyException == true)
                    {
                        try
                        {
                            // The overwrite failed, so gpib-32.dll is still in place. A backup
                            // made by this call is removed to leave only the starting files.
                            if (!backupExists)
                            {
                                File.Delete(orig488Path);
                            }
                        }
                        catch (Exception ex)
                        {
                            string message = string.Format(
                                "Could not delete {0} after failed copy operation.", orig488Path);
                            IoLog.Message(ex.Message, message);
                        }
                        return false;
                    }
                }
            }
            else
            {
                // Even simpler to disable - copy-delete
                if (File.Exists(orig488Path))
                {
                    // Restores the backup over gpib-32.dll and then removes the backup, so after a
                    // successful disable no gpib-32.orig.dll remains and the next enable makes a
                    // fresh one.
                    try
                    {
                        bool deleteException = false;
                        File.Copy(orig488Path, walledGardenPath, true);
                        try
                        {
                            File.Delete(orig488Path);
                        }
                        catch (Exception ex)
                        {
                            string message = string.Format("Could not delete {0}.", orig488Path);
                            IoLog.Message(ex.Message, message);
                            deleteException = true;
                        }

                        // If delete failed, attempt to re-load the file and return failure
                        if (deleteException == true)
                        {
                            try
                            {
                                // Puts the replacement back, so the files match the enabled state
                                // the failed disable started from, with the backup still present.
                                File.Copy(agilent488Path, walledGardenPath, true);
                            }
                            catch (Exception ex)
                            {
                                string message = string.Format(
                                    "Could not restore {0} after failed delete of {1}.",
                                    walledGardenPath, orig488Path);
                                IoLog.Message(ex.Message, message);
                            }
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        string message = string.Format("Could not copy {0} to {1}.",
                            orig488Path, walledGardenPath);
                        IoLog.Message(ex.Message, message);
                        return false;
                    }
                }
                else
                {
                    // With no backup to restore, disabling removes gpib-32.dll outright.
                    if (File.Exists(walledGardenPath))
                    {
                        try
                        {
                            File.Delete(walledGardenPath);
                        }
                        catch (Exception ex)
                        {
                            string message = string.Format("Could not delete {0}.", walledGardenPath);
                            IoLog.Message(ex.Message, message);
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads NkoStartupTimeoutMilliseconds from the registry and keeps 120000 ms only when the
        /// read throws; unlike the watchdog settings, a stored 0 is used as it is.
        /// </summary>
        private int GetNkoStartupTimeoutMilliseconds()
        {
            int timeoutMilliseconds = 120000; // Two minutes
            try
            {
                using (IoRegistry ioRegistry = new IoRegistry())
                {
                    const string valueName = "NkoStartupTimeoutMilliseconds";
                    timeoutMilliseconds = ioRegistry.GetValue(valueName, timeoutMilliseconds);
                }
            }
            catch (Exception ex)
            {
                IoLog.Message(ex.Message, "Exception while reading Nko startup timeout.");
            }
            return timeoutMilliseconds;
        }

        /// <summary>
        /// The StringBuilder gives the native call a 256-character buffer; if the call writes
        /// nothing, it stays empty and an empty string is returned.
        /// </summary>
        private string GetSysWow64Directory()
        {
            // Use PInvoke to call GetSystemWow64Directory in kernel32.dll which was added in
            // API level 501 (Windows XP64), note that on 32-bit system, it will return zero value.

            StringBuilder sbuilder = new StringBuilder(256);
            GetSystemWow64Directory(sbuilder, 256);
            return sbuilder.ToString();
        }

        /// <summary>
        /// Default ANSI marshaling applies, and the LPStr buffer is copied back into the
        /// StringBuilder after the call returns.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "GetSystemWow64Directory")]
        private static extern int GetSystemWow64Directory(
                                    [In, Out, MarshalAs(UnmanagedType.LPStr)]
                                        StringBuilder lpBuffer,
                                    [MarshalAs(UnmanagedType.U4)]
                                        uint size);

        /// <summary>
        /// Installs ServiceCallbackEx in place of the base class's control callback, using
        /// reflection on the private Initialize method and the commandCallbackEx field. Initialize
        /// runs first so that the field holds the original delegate, which is saved in m_Forward
        /// before it is replaced.
        /// </summary>
        public void PowerEventSetup()
        {
            MethodInfo initializeMethod = this.GetType().BaseType.GetMethod("Initialize", BindingFlags.NonPublic | BindingFlags.Instance);

            // Initialization of service type
            initializeMethod.Invoke(this, new object[] { false });

            // Set up the handling wrapper
            FieldInfo commandCallbackExField = this.GetType().BaseType.GetField("commandCallbackEx", BindingFlags.NonPublic | BindingFlags.Instance);

            m_Forward = (Delegate)commandCallbackExField.GetValue(this);

            // The new delegate is built with the original's own type, so it has the signature the
            // base class invokes, and it is bound to this instance's private ServiceCallbackEx.
            Delegate d = Delegate.CreateDelegate(m_Forward.GetType(), this, "ServiceCallbackEx");
            commandCallbackExField.SetValue(this, d);

            // Creates a new event log component, replacing the one created by the constructor, and
            // gives it the same source and log.
            InitializeComponent();
            AgilentIOLibrariesEventLog.Source = eventLogSource;
            AgilentIOLibrariesEventLog.Log = eventLogName;
        }//end PowerEventSetup()

        // Intercept SERVICE_CONTROL_POWEREVENT (13) and route it to OnPowerEvent;
        // all other control codes go to the original handler.
        private int ServiceCallbackEx(int command, int eventType, IntPtr eventData, IntPtr eventContext)
        {
            // Every control code is logged before it is dispatched.
            EventViewerWriteEntry(string.Format("ServiceCallbackEx: command={0}, eventType={1}",
                command, eventType));

            // Every other code goes back to the framework's own handler unchanged.
            if (13 != command)
            {
                // DynamicInvoke calls the saved delegate through reflection with boxed arguments;
                // its boxed result is unboxed to int.
                return (int)m_Forward.DynamicInvoke(command, eventType, eventData, eventContext);
            }

            // The power status arrives as eventType and is cast to PowerBroadcastStatus. A false
            // answer, which only QuerySuspend gives while the remote IO server runs, becomes the
            // deny code.
            if (OnPowerEvent((PowerBroadcastStatus)eventType))
            {
                return 0;
            }
            else
            {
                return 1112363332/*BROADCAST_QUERY_DENY*/;
            }
        }//end ServiceCallbackEx()

        /// <summary>
        /// Creates the named shared-memory block that carries expiration data to other processes,
        /// maps a writable view of it, and then fills it. The fill is attempted even if creation
        /// threw, with the pointer still 0.
        /// </summary>
        public void InitializeServiceSharedMemory()
        {
            try
            {
                // Get Security Descriptor so that restricted users can access the events.
                IntPtr securityAttributes = FullAccessSecurityDescriptor.SecAttr;

                // Should free this on service shutdown.
                serviceSharedMemoryStructFileHandle = GlobalObjectsNative.CreateFileMapping(IoNativeMethods.INVALID_HANDLE_VALUE,
                                securityAttributes,
                                4, // PAGE_READWRITE
                                0,
                                IOServiceControllerInterface.ServiceSharedMemoryStructSize,
                                IOServiceControllerInterface.ServiceSharedMemoryInfoName);

                // A failed CreateFileMapping returns 0, so no view is mapped and the pointer stays
                // 0.
                if(serviceSharedMemoryStructFileHandle != 0)
                {
                    // FILE_MAP_WRITE (0x2) is available on all OS levels.
                    serviceSharedMemoryStructPointer = GlobalObjectsNative.MapViewOfFile(serviceSharedMemoryStructFileHandle,
                                2,
                                0,
                                0,
                                0);
                }

            }
            catch(Exception ex)
            {
                EventViewerWriteEntry(
                    string.Format("InitializeServiceSharedMemory exception:\n{0}",ex.ToString()),
                    EventLogEntryType.Error);
            }

            MarshalServiceSharedMemory();
        }//end InitializeServiceSharedMemory()

        /// <summary>
        /// Builds the block's struct from TimeBomb and copies it into the mapped view. size is the
        /// struct size from the shared interface, and displayMessage is true when the software has
        /// expired or is in its warning period.
        /// </summary>
        public void MarshalServiceSharedMemory()
        {
            try
            {
                string messagePrefix = "Agilent IO Libraries";

                IOServiceControllerInterface.ServiceSharedMemoryStruct serviceSharedMemoryStructData = new IOServiceControllerInterface.ServiceSharedMemoryStruct();

                serviceSharedMemoryStructData.size = IOServiceControllerInterface.ServiceSharedMemoryStructSize;
                serviceSharedMemoryStructData.expirationEnabled = TimeBomb.TimeBombEnabled;
                serviceSharedMemoryStructData.hasExpired = TimeBomb.HasExpired;
                serviceSharedMemoryStructData.displayMessage = TimeBomb.HasExpired || TimeBomb.InWarningPeriod;

                // Without expiration, the message is just the prefix and the about-box text stays
                // empty.
                serviceSharedMemoryStructData.message = messagePrefix;
                serviceSharedMemoryStructData.aboutBoxMessage = string.Empty;

                if (TimeBomb.TimeBombEnabled)
                {
                    bool hasExpired = TimeBomb.HasExpired;

                    bool inWarningPeriod = TimeBomb.InWarningPeriod;

                    serviceSharedMemoryStructData.aboutBoxMessage =
                            string.Format("This software expires on {0}.", TimeBomb.ExpirationDate.ToLongDateString());

                    serviceSharedMemoryStructData.message = GetExpirationMessage(messagePrefix);

                    EventLogEntryType eventType;

                    // The log level ranks the state: Error if expired, overriding Warning for the
                    // warning period, otherwise Information. So a state that is both expired and
                    // in the warning period is logged as Error.
                    if (inWarningPeriod)
                    {
                        eventType = EventLogEntryType.Warning;
                    }
                    else
                    {
                        eventType = EventLogEntryType.Information;
                    }

                    if (hasExpired)
                    {
                        eventType = EventLogEntryType.Error;
                    }

                    EventViewerWriteEntry(serviceSharedMemoryStructData.message, eventType);
                }

                IntPtr structPtr = new IntPtr (serviceSharedMemoryStructPointer);
                // false tells StructureToPtr not to free what the view held before; the struct is
                // then copied into the shared view in place.
                Marshal.StructureToPtr (serviceSharedMemoryStructData,
                                        structPtr,
                                        false);
            }
            catch(Exception ex)
            {
                EventViewerWriteEntry(
                    string.Format("MarshalServiceSharedMemory error.\n{0}",ex.ToString()),
                    EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Builds the text shown to users. It is empty when expiration is off, an expires-on notice
        /// before the date, and a no-longer-functional notice after it, each starting with the
        /// prefix and a blank line.
        /// </summary>
        public static string GetExpirationMessage(string messagePrefix)
        {
            string result = string.Empty;

            if (TimeBomb.TimeBombEnabled == true)
            {
                // Not expired.
                if (TimeBomb.HasExpired == false)
                {
                    string expirationDateString = TimeBomb.SoftwareExpiresString;

                    const string messageFormat = "{0}:\n\n" +
                                                 "This software (version {1}) will expire {2}, on {3}.\n\n" +
                                                 "{4}\n\n" +
                                                 "{5}";

                    result = string.Format(
                        messageFormat,
                        messagePrefix, // {0}
                        IoRegistry.IOLSVersionString, // {1}
                        TimeBomb.SoftwareExpiresString, // {2}
                        TimeBomb.ExpirationDate.ToLongDateString(), // {3}
                        "At that time this beta software will no longer be functional.", // {4}
                        "Contact Agilent for the current released version."); // {5}
                }
                else
                {
                    // Expired
                    const string messageFormat = "{0}:\n\n" +
                                                 "This software (version {1}) expired on {2} and it is no longer functional.\n\n" +
                                                 "{3}\n\n" +
                                                 "{4}";

                    result = string.Format(
                        messageFormat,
                        messagePrefix, // {0}
                        IoRegistry.IOLSVersionString, // {1}
                        TimeBomb.ExpirationDate.ToLongDateString(), // {2}
                        "Please uninstall this beta version.", // {3}
                        "Contact Agilent for the current released version."); // {4}
                }
            }

            return result;
        }

        /// <summary>
        /// Unmaps the view first and then closes the mapping handle, each only if it was created.
        /// The named block goes away once no other process keeps it open.
        /// </summary>
        public void UninitializeServiceSharedMemory()
        {
            try
            {
                if(serviceSharedMemoryStructPointer != 0)
                {
                    GlobalObjectsNative.UnmapViewOfFile(this.serviceSharedMemoryStructPointer);
                }

                if(serviceSharedMemoryStructFileHandle != 0)
                {
                    GlobalObjectsNative.CloseHandle(serviceSharedMemoryStructFileHandle);
                }
            }
            catch(Exception ex)
            {
                EventViewerWriteEntry(string.Format("UninitializeServiceSharedMemory error.\n{0}",ex.ToString()),
                    EventLogEntryType.Error);
            }
        }//end UninitializeServiceSharedMemory()

        /// <summary>
        /// Registers each native event source listed below under the service's custom log. Each one
        /// gets an EventMessageFile pointing at bin\sicllog.dll in the install directory, so the
        /// event viewer can format messages logged under those names.
        /// </summary>
        private void CreateUnmanagedEventLogRegistryKeys()
        {
            const string eventSourcesRoot = @"SYSTEM\CurrentControlSet\Services\Eventlog\AgilentIOLibraries";
            // Name of the registry value for event message file
            const string eventMessageFile = "EventMessageFile";

            // Path to the unmanaged event log resource dll.
            string eventMessageFilePath = Path.Combine(IoRegistry.IolsInstallDir,@"bin\sicllog.dll");

            // Event log sources for the ssicl Dlls, executable, the IMC core library,
            // all IMC based instruments, and the NKO client
            string[] eventSourcesArray = new string[]
            {
                "Agilent NKO Client", // Sic32Dll (Events from SerfCall())
                "IOReady", // Sic32Dll (Events from inside SICL)
                "AgModInst", // SicClientDll
                "AgPxi", // SicClientDll
                "Agt488", // SicClientDll
                "Agt82350", // SicClientDll
                "Agt82357", // SicClientDll
                "Agt8491", // SicClientDll
                "AgtGpib32", // SicClientDll
                "AgtLan", // SicClientDll
                "Cfutil32", // SicClientDll
                "IOControl", // SicClientDll (Events from outside SICL)
                "IOMonitor", // SicClientDll
                "LanServer", // SicClientDll
                "Ni488", // SicClientDll
                "Pxi", // SicClientDll
                "Sicl", // SicClientDll
                "Siclrpc", // SicClientDll
                "USBTMC", // SicClientDll
                "USB488Plug", // SicClientDll
                "Visa", // SicClientDll
                "VisaSicl", // SicClientDll
                "Debug", // Diagnostic build events
                "GpibVxi", // For NI 488 Emulation
            };

            try
            {
                // OpenSubKey returns null when the log key is missing; the CreateSubKey call on it
                // then throws, and the catch reports it through IoLog.
                using (RegistryKey eventSourcesKey = Registry.LocalMachine.OpenSubKey(
                                                            eventSourcesRoot,
                                                            RegistryKeyPermissionCheck.ReadWriteSubTree,
                                                            RegistryRights.SetValue |
                                                            RegistryRights.CreateSubKey |
                                                            RegistryRights.QueryValues |
                                                            RegistryRights.EnumerateSubKeys |
                                                            RegistryRights.ReadPermissions |
                                                            RegistryRights.Notify))
                {
                    // walk through list of event sources
                    foreach (string eventSourceString in eventSourcesArray)
                    {
                        // Create a new subkey under ...\Eventlog\AgilentIOLibraries, if not already there
                        using (RegistryKey eventSourceKey = eventSourcesKey.CreateSubKey(eventSourceString))
                        {
                            // CreateSubKey opens an existing key instead of failing, so running
                            // this at every start only rewrites the same value.
                            if (eventSourceKey != null)
                            {
                                // value name, value kind, value data
                                eventSourceKey.SetValue(eventMessageFile, eventMessageFilePath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                IoLog.Error(
                    string.Format("Exception thrown.\n{0}",
                    ex.ToString()), "CreateUnmanagedEventLogRegistryKeys");
            }
        }//end CreateUnmanagedEventLogRegistryKeys

        #endregion

        #region InitializeComponent

        /// <summary>
        /// Disposes components only on an explicit Dispose, when disposing is true, and only if it
        /// was assigned.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }//end Dispose()

        /// <summary>
        /// Creates a fresh EventLog component on each call. CanHandlePowerEvent lets power events
        /// reach OnPowerEvent, and CanShutdown lets OnShutdown run at system shutdown.
        /// </summary>
        private void InitializeComponent()
        {
            this.AgilentIOLibrariesEventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.AgilentIOLibrariesEventLog)).BeginInit();
            // 
            // ElviZa
            // 
            this.CanHandlePowerEvent = true;
            this.CanShutdown = true;
            this.ServiceName = "ElviZa";
            ((System.ComponentModel.ISupportInitialize)(this.AgilentIOLibrariesEventLog)).EndInit();

        }//end InitializeComponent()

        #endregion

    }//end class ElviZa
} //namespace

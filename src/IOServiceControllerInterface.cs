/*
 * Defines the shared contract for controlling a Windows service: numeric custom command codes, an
 * abstract method that subclasses implement to carry out one command, a fixed-layout struct for
 * shared memory with its marshaled size, and the names of global events, a mutex, a pipe and a
 * shared-memory section.
 */
using System.ServiceProcess;
using System.Runtime.InteropServices;

namespace Agilent.TMFramework.Connectivity
{
	public abstract class IOServiceControllerInterface
	{
		#region Command Enumeration
		
		/// <summary>
		/// Values run from 0x80 (128) to 0x89 (137), inside the 128–255 range that Windows accepts
		/// for custom service control codes, so new commands must stay within it.
		/// </summary>
		public enum Command
		{
			Failure                       = 0x80,
			Success                       = 0x81,
			StopRemoteIOServer            = 0x82,
			StartRemoteIOServer           = 0x83,
			DisableAgilent488             = 0x84,
			EnableAgilent488              = 0x85,
			UpdateSharedMemory            = 0x86,
			DisableAgilent488SysWow64     = 0x87,
			EnableAgilent488SysWow64      = 0x88,
			RestartAgilentPxiResourceManager = 0x89,
		}
		
		#endregion Command Enumeration
		
		#region Constructors
		
		protected IOServiceControllerInterface()
		{
		}
		
		#endregion Constructors


		#region IOServiceControllerInterface Methods


		public abstract bool ExecuteCustomCommand (IOServiceControllerInterface.Command command);

		#endregion IOServiceControllerInterface Methods

		#region IOServiceControllerInterface Properties
		
		public static int ServiceSharedMemoryStructSize
		{ 
			get {  return serviceSharedMemoryStructSize;  }
		}
		
		#endregion
		
		#region Data Members

		/// <summary>
		/// Computed once, at type initialization, from the marshaled layout rather than the managed
		/// one, so both strings count at their fixed SizeConst lengths; adding or reordering fields
		/// changes this size and the layout expected in shared memory.
		/// </summary>
		private static int serviceSharedMemoryStructSize = 
			System.Runtime.InteropServices.Marshal.SizeOf(typeof(ServiceSharedMemoryStruct)); 

		public struct ServiceSharedMemoryStruct
		{
			public int size;
			public bool expirationEnabled;
			public bool hasExpired;
			public bool displayMessage;
			
			/// <summary>
			/// ByValTStr embeds a fixed inline buffer of 2048 characters; a longer string is cut
			/// off when marshaled.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=2048)]
			public string message;
			
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)]
			public string aboutBoxMessage;

		}
		
		public const string ServiceName                   = "ElviZa";
		/// <summary>
		/// The Global\ prefix puts these named kernel objects in the machine-wide namespace, so
		/// processes in other sessions open the same objects.
		/// </summary>
		public const string ServiceStoppingEventName      = @"Global\__ElviZaIsStopping";
		public const string ServiceRunningEventName       = @"Global\__ElviZaIsRunning";
		public const string ReadyForIOEventName           = @"Global\__AgilentIOLibrariesReadyForIO";
	    public const string LanServerKillEventName        = @"Global\__Agilent_IOLibs_LanServer_20070223_kill";
	    public const string CommandSuccessfulEventName    = @"Global\__AgilentIOServiceCommandSuccessful";
	    public const string CommandCompletedEventName     = @"Global\__AgilentIOServiceCommandCompleted";
	    public const string CommandMutexName              = @"Global\__AgilentIOServiceCommandMutex";
		
		// For NKO...
	    public const string NkoServerRunningEventName     = @"Global\__AgilentNkoServerRunningEvent";
 	    public const string NkoPipeName                   =  @"AgilentIOLibrariesNkoPipe_20070208";
		
		public const string ServiceSharedMemoryInfoName   = @"Global\__AgilentServiceSharedMemoryInfoName";
		
		#endregion

	}
}

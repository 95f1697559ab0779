/*
 * Imports each Win32 serial port function twice, from coredll for Windows CE and from kernel32 for
 * desktop Windows. One wrapper per function picks the import by the Platform property and turns
 * the native nonzero-on-success result into a bool. Platform is probed once, on first use, and
 * cached for every later call. Alongside sit the Win32 constants, the DCB, COMMTIMEOUTS and
 * OVERLAPPED layouts passed by pointer, and an event mask that holds 0 until SetEV_ALL builds it.
 */
using System;
using System.Runtime.InteropServices;

namespace SerialNET
{
    internal class Win32 {
        /// <summary>
        /// unchecked is needed because 0x80000000 does not fit a signed int. The cast keeps the bit
        /// pattern, so the value is negative as an int but reaches the native call unchanged;
        /// MAXDWORD likewise becomes -1.
        /// </summary>
        internal const int GENERIC_READ = unchecked((int)0x80000000);
        internal const int MAXDWORD	= unchecked((int)0xFFFFFFFF);
        internal const int GENERIC_WRITE = (0x40000000);
        /// <summary>
        /// CreateFile returns this handle value, -1, on failure rather than zero.
        /// </summary>
        internal readonly static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        internal const int OPEN_EXISTING = 3;
        internal const int FILE_ATTRIBUTE_NORMAL = 0x80;
        internal const int FILE_FLAG_OVERLAPPED = 0x40000000;

        // From ERROR.H
        internal const int ERROR_SUCCESS		= 0;
        internal const int ERROR_BROKEN_PIPE		= 109;
        internal const int ERROR_NO_DATA		= 232;
        internal const int ERROR_HANDLE_EOF		= 38;
        /// <summary>
        /// GetLastError reports this code when an overlapped ReadFile, WriteFile or WaitCommEvent
        /// has started but not yet finished.
        /// </summary>
        internal const int ERROR_IO_PENDING		= 997;
        internal const int ERROR_FILE_NOT_FOUND		= 2;
        internal const int ERROR_PATH_NOT_FOUND		= 3;
        internal const int ERROR_ACCESS_DENIED		= 5;
        internal const int ERROR_INVALID_HANDLE		= 6;
        internal const int ERROR_SHARING_VIOLATION	= 32;
        internal const int ERROR_FILE_EXISTS		= 80;
        internal const int ERROR_INVALID_PARAMETER	= 87;
        internal const int ERROR_FILENAME_EXCED_RANGE	= 206;
        internal const int ERROR_DEV_NOT_EXIST		= 55;
        internal const int ERROR_NO_MORE_ITEMS		= 259;

        /*
         * Event Constants
         */
        internal const int EV_RXCHAR		= 0x0001; 
        /// <summary>
        /// Each event is a single bit, so masks for SetCommMask are built with |, and WaitCommEvent
        /// reports the events that fired in the same bit form.
        /// </summary>
        internal const int EV_RXFLAG		= 0x0002; 
        internal const int EV_TXEMPTY		= 0x0004; 
        internal const int EV_CTS		= 0x0008; 
        internal const int EV_DSR		= 0x0010; 
        internal const int EV_RLSD		= 0x0020; 
        internal const int EV_BREAK		= 0x0040; 
        internal const int EV_ERR		= 0x0080; 
        internal const int EV_RING		= 0x0100; 
        internal const int EV_PERR		= 0x0200; 
        internal const int EV_RX80FULL		= 0x0400; 
        internal const int EV_EVENT1		= 0x0800; 
        internal const int EV_EVENT2		= 0x1000; 
        internal const int EV_POWER		= 0x2000; 

        /*
         * Modem Status Flags
         */
        internal const int MS_CTS_ON	= 0x0010;
        /// <summary>
        /// These MS_* bits come in the status word filled by GetCommModemStatus; test one with
        /// &amp;, e.g. status &amp; MS_CTS_ON is nonzero while CTS is high.
        /// </summary>
        internal const int MS_DSR_ON	= 0x0020;
        internal const int MS_RING_ON	= 0x0040;
        internal const int MS_RLSD_ON	= 0x0080;

        /// <summary>
        /// DTR and RTS control modes are small numbers, not flags; the DCBFlags bits below hold
        /// them shifted into the DCB Flags word.
        /// </summary>
        internal const int DTR_CONTROL_DISABLE   = 0x00;
        internal const int DTR_CONTROL_ENABLE    = 0x01;
        internal const int DTR_CONTROL_HANDSHAKE = 0x02;

        internal const int RTS_CONTROL_DISABLE	 = 0x00;
        internal const int RTS_CONTROL_ENABLE	 = 0x01; 
        internal const int RTS_CONTROL_HANDSHAKE = 0x02;
        internal const int RTS_CONTROL_TOGGLE	 = 0x03;

        /// <summary>
        /// Commands for EscapeCommFunction, which acts on one line or state per call.
        /// </summary>
        internal const int SETXOFF		= 1;		// Simulate XOFF received
        internal const int SETXON		= 2;		// Simulate XON received
        internal const int SETRTS		= 3;		// Set RTS high
        internal const int CLRRTS		= 4;		// Set RTS low
        internal const int SETDTR		= 5;		// Set DTR high
        internal const int CLRDTR		= 6;		// Set DTR low
        internal const int RESETDEV		= 7;		// Reset device if possible
        internal const int SETBREAK		= 8;		// Set the device break line.
        internal const int CLRBREAK		= 9;		// Clear the device break line.
        internal const int SETIR		= 10;		// Set infrared mode (COM9 only)
        internal const int CLRIR		= 11;		// Set to normal mode (COM9 only)

        internal const int PURGE_TXCLEAR = 0x0004;	// Kill the transmit queue if there.
        internal const int PURGE_RXCLEAR = 0x0008;	// Kill the typeahead buffer if there.

        /// <summary>
        /// Each native function is imported under two C# names with the same EntryPoint, one per
        /// DLL; the wrappers below call only the one matching Platform.
        /// </summary>
        [DllImport("coredll", EntryPoint="CreateFile", CharSet=CharSet.Unicode, SetLastError=true)]
        private unsafe static extern IntPtr CreateFileCE (
            string lpFileName, int dwDesiredAccess, int dwShareMode,
            IntPtr securityAttrs, int dwCreationDisposition,
            int dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// CharSet.Auto selects the Unicode CreateFile on NT-based Windows, while the CE import
        /// asks for Unicode directly.
        /// </summary>
        [DllImport("kernel32", EntryPoint="CreateFile", CharSet=CharSet.Auto, SetLastError=true)]
        private unsafe static extern IntPtr CreateFileXP (
            string lpFileName, int dwDesiredAccess, int dwShareMode,
            IntPtr securityAttrs, int dwCreationDisposition,
            int dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("coredll", EntryPoint="CloseHandle", SetLastError=true)]
        private extern static Int32 CloseHandleCE(
            IntPtr handle);

        [DllImport("kernel32", EntryPoint="CloseHandle", SetLastError=true)]
        private extern static Int32 CloseHandleXP(
            IntPtr handle);

        [DllImport("coredll", EntryPoint="GetCommState", SetLastError=true)]
        private static extern unsafe Int32 GetCommStateCE(
            IntPtr handle, DCB* dcb);

        [DllImport("kernel32", EntryPoint="GetCommState", SetLastError=true)]
        private static extern unsafe Int32 GetCommStateXP(
            IntPtr handle, DCB* dcb);

        [DllImport("coredll", EntryPoint="SetCommState", SetLastError=true)]
        private static extern unsafe Int32 SetCommStateCE(
            IntPtr handle, DCB* dcb);

        [DllImport("kernel32", EntryPoint="SetCommState", SetLastError=true)]
        private static extern unsafe Int32 SetCommStateXP(
            IntPtr handle, DCB* dcb);

        [DllImport("coredll", EntryPoint="GetCommTimeouts", SetLastError=true)]
        private static extern unsafe Int32 GetCommTimeoutsCE(
            IntPtr handle, COMMTIMEOUTS* commTimeouts);

        [DllImport("kernel32", EntryPoint="GetCommTimeouts", SetLastError=true)]
        private static extern unsafe Int32 GetCommTimeoutsXP(
            IntPtr handle, COMMTIMEOUTS* commTimeouts);

        [DllImport("coredll", EntryPoint="SetCommTimeouts", SetLastError=true)]
        private static extern unsafe Int32 SetCommTimeoutsCE(
            IntPtr handle, COMMTIMEOUTS* commTimeouts);

        [DllImport("kernel32", EntryPoint="SetCommTimeouts", SetLastError=true)]
        private static extern unsafe Int32 SetCommTimeoutsXP(
            IntPtr handle, COMMTIMEOUTS* commTimeouts);

        [DllImport("coredll", EntryPoint="GetCommModemStatus", SetLastError=true)]
        private static extern Int32 GetCommModemStatusCE(
            IntPtr handle, ref Int32 status);

        [DllImport("kernel32", EntryPoint="GetCommModemStatus", SetLastError=true)]
        private static extern Int32 GetCommModemStatusXP(
            IntPtr handle, ref Int32 status);

        [DllImport("coredll", EntryPoint="EscapeCommFunction", SetLastError=true)]
        private static extern Int32 EscapeCommFunctionCE(
            IntPtr handle, int status);

        [DllImport("kernel32", EntryPoint="EscapeCommFunction", SetLastError=true)]
        private static extern Int32 EscapeCommFunctionXP(
            IntPtr handle, int status);

        /// <summary>
        /// The ReadFile and WriteFile imports take raw pointers, so the buffer must stay pinned for
        /// as long as the native call uses it.
        /// </summary>
        [DllImport("coredll", EntryPoint="ReadFile", SetLastError=true)]
        private static extern unsafe Int32 ReadFileCE(
            IntPtr handle, byte* bytes, Int32 numBytesToRead, 
            ref Int32 numBytesRead, OVERLAPPED* overlapped);

        [DllImport("kernel32", EntryPoint="ReadFile", SetLastError=true)]
        private static extern unsafe Int32 ReadFileXP(
            IntPtr handle, byte* bytes, Int32 numBytesToRead, 
            ref Int32 numBytesRead, OVERLAPPED* overlapped);

        [DllImport("coredll", EntryPoint="WriteFile", SetLastError=true)]
        private static extern unsafe Int32 WriteFileCE(
            IntPtr handle, byte* bytes, Int32 numBytesToWrite, 
            ref Int32 numBytesWritten, OVERLAPPED* overlapped);

        [DllImport("kernel32", EntryPoint="WriteFile", SetLastError=true)]
        private static extern unsafe Int32 WriteFileXP(
            IntPtr handle, byte* bytes, Int32 numBytesToWrite, 
            ref Int32 numBytesWritten, OVERLAPPED* overlapped);

        [DllImport("coredll", EntryPoint="PurgeComm", SetLastError=true)]
        private static extern Int32 PurgeCommCE(
            IntPtr handle, Int32 flags);

        [DllImport("kernel32", EntryPoint="PurgeComm", SetLastError=true)]
        private static extern Int32 PurgeCommXP(
            IntPtr handle, Int32 flags);

        [DllImport("coredll", EntryPoint="SetCommMask", SetLastError=true)]
        private static extern Int32 SetCommMaskCE(
            IntPtr handle, Int32 dwEvtMask);

        [DllImport("kernel32", EntryPoint="SetCommMask", SetLastError=true)]
        private static extern Int32 SetCommMaskXP(
            IntPtr handle, Int32 dwEvtMask);

        [DllImport("coredll", EntryPoint="WaitCommEvent", SetLastError=true)]
        private static extern unsafe Int32 WaitCommEventCE(
            IntPtr handle, ref Int32 lpEvtMask, OVERLAPPED* lpOverlapped);

        [DllImport("kernel32", EntryPoint="WaitCommEvent", SetLastError=true)]
        private static extern unsafe Int32 WaitCommEventXP(
            IntPtr handle, ref Int32 lpEvtMask, OVERLAPPED* lpOverlapped);

        /// <summary>
        /// Only a kernel32 import exists for GetOverlappedResult, and the wrapper below never calls
        /// it on CE.
        /// </summary>
        [DllImport("kernel32", EntryPoint="GetOverlappedResult", SetLastError=true)]
        private static extern unsafe Int32 GetOverlappedResultXP(
            IntPtr handle, OVERLAPPED* overlapped, 
			ref Int32 bytesTransfered, Int32 Wait);

        /// <summary>
        /// Imported only as a probe for Platform: the call throws where coredll is missing.
        /// </summary>
        [DllImport("coredll", EntryPoint="GetTickCount")]
        private extern static Int32 GetTickCountCE();
        
        
        /// <summary>
        /// Frees a BSTR allocated by OLE Automation; unlike the other imports, it has no CE
        /// counterpart and no platform switch.
        /// </summary>
        [DllImport("oleaut32.dll", EntryPoint="SysFreeString")]
		internal extern static Int32 SysFreeString(
			IntPtr bstr);

		/// <summary>
		/// Stays 0 until SetEV_ALL runs, so the mask is empty if read before that call.
		/// </summary>
		internal static int EV_ALL = 0;
		internal static void SetEV_ALL()
		{
			// EV_POWER joins the mask only on CE; both variants watch received characters and the
			// CTS, DSR, RLSD and ring lines.
			if (Platform == Platform.WinCE)
			{
				EV_ALL = 
					Win32.EV_RXCHAR | 
					Win32.EV_CTS | 
					Win32.EV_DSR | 
					Win32.EV_RLSD | 
					Win32.EV_RING | 
					Win32.EV_POWER;
			}
			else
			{
				EV_ALL = 		
					Win32.EV_RXCHAR | 
					Win32.EV_CTS | 
					Win32.EV_DSR | 
					Win32.EV_RLSD | 
					Win32.EV_RING;
			}
		}

        // Non-Interop Functions
        private static Platform m_platform = Platform.None;
        internal static Platform Platform
        {
            get
            {
                // None marks the probe as not yet run; after the first read, the cached value is
                // returned without calling native code.
                if (m_platform == Platform.None) // Initial
                {
                    // Any exception from the probe, such as DllNotFoundException when coredll is
                    // absent, selects WinXP; a successful call selects WinCE.
                    try
                    {
                        // Try to call a CE only function
                        GetTickCountCE();
                    }
                    catch(System.Exception )
                    {
                        m_platform = Platform.WinXP;
                        return m_platform;
                    }

                    m_platform = Platform.WinCE;
                    return m_platform;
                }
                else
                    return m_platform;
            }
        }
        /// <summary>
        /// Forwards every argument unchanged. On failure the result is INVALID_HANDLE_VALUE, and
        /// the cause is available from GetLastError because both imports set SetLastError.
        /// </summary>
        internal static IntPtr CreateFile(
            string lpFileName, int dwDesiredAccess, int dwShareMode,
            IntPtr securityAttrs, int dwCreationDisposition,
            int dwFlagsAndAttributes, IntPtr hTemplateFile) 
        {
            if (Platform == Platform.WinCE)
                return CreateFileCE(
                    lpFileName, dwDesiredAccess, dwShareMode, 
                    securityAttrs, dwCreationDisposition, 
                    dwFlagsAndAttributes, hTemplateFile);
            else
                return CreateFileXP(
                    lpFileName, dwDesiredAccess, dwShareMode, 
                    securityAttrs, dwCreationDisposition, 
                    dwFlagsAndAttributes, hTemplateFile);
        }
		
        /// <summary>
        /// The native call returns nonzero on success, so false means the handle was not closed;
        /// the same conversion applies in every wrapper below.
        /// </summary>
        internal static bool CloseHandle (
            IntPtr handle) 
        {
            if (Platform == Platform.WinCE)
                return (CloseHandleCE(handle) != 0);
            else
                return (CloseHandleXP(handle) != 0);
        }

        /// <summary>
        /// The bit positions follow the native DCB bit fields packed into DCB.Flags.
        /// </summary>
        [Flags]
        internal enum DCBFlags
        {
            fBinary = 0x00000001,	
			fParity = 0x00000002,
            fOutxCtsFlow = 0x00000004,
            fOutxDsrFlow = 0x00000008,
            /// <summary>
            /// The two-bit DTR control field sits at bits 4-5: DTR_CONTROL_HANDSHAKE, 2, shifted
            /// left by 4 gives 0x20.
            /// </summary>
            fDtrControlEnable		= 0x00000010, // mask= Win32.DTR_CONTROL_ENABLE(0x01:1=<<4)
            fDtrControlHandshake	= 0x00000020, // mask= Win32.DTR_CONTROL_HANDSHAKE(0x02:1=<<5)
            fDsrSensitivity = 0x00000040,
            fTXContinueOnXoff = 0x00000080,
            fOutX = 0x00000100, //Xon
            fInX = 0x00000200, //Xoff
            fErrorChar	= 0x00000400, 
            fNull	= 0x00000800, 
            fRtsControlEnable = 0x00001000, // mask= Win32.RTS_CONTROL_ENABLE(0x01:1=<<12)
            fRtsControlHandshake = 0x00002000, // mask= Win32.RTS_CONTROL_HANDSHAKE(0x02:1=<<13)
            /// <summary>
            /// Toggle is RTS control value 3 shifted left by 12, so it equals the Enable and
            /// Handshake bits together; a test of Flags &amp; fRtsControlHandshake alone is
            /// therefore also true in toggle mode.
            /// </summary>
            fRtsControlToggle = 0x00003000, // Win32.RTS_CONTROL_*=3 mask
			fAbortOnError	= 0x00004000,
        }

        /// <summary>
        /// Field order and sizes follow the native DCB, so a pointer to this struct goes straight
        /// to GetCommState and SetCommState; C# structs use sequential layout by default.
        /// </summary>
        internal unsafe struct DCB 
        {
            public uint DCBlength;      // sizeof(DCB)
            public uint BaudRate;       // Baudrate at which running
            /// <summary>
            /// Packed bit fields described by DCBFlags; to change one setting, clear its bits and
            /// OR in new ones, keeping the rest as read by GetCommState.
            /// </summary>
            public uint Flags;
            public ushort wReserved;    // Not currently used
            public ushort XonLim;       // Transmit XON threshold
            public ushort XoffLim;      // Transmit XOFF threshold
            public Byte  ByteSize;      // Number of bits/byte, 4-8 
            public Byte  Parity;        // 0-4=no,odd,even,mark,space 
            public Byte  StopBits;      // 0,1,2 = 1, 1.5, 2 
            public Byte  XonChar;       // Tx and Rx XON character 
            public Byte  XoffChar;      // Tx and Rx XOFF character
            public Byte  ErrorChar;     // Error replacement char 
            public Byte  EofChar;       // End of Input character
            public Byte  EvtChar;       // Received Event character
            public ushort wReserved1;   // Reserved; Do Not Use
        };

        /// <summary>
        /// Times are in milliseconds, matched field for field with the native COMMTIMEOUTS.
        /// MAXDWORD in ReadIntervalTimeout with zero totals makes reads return at once with
        /// whatever is buffered.
        /// </summary>
        internal struct COMMTIMEOUTS 
        {
            public Int32 ReadIntervalTimeout;
            public Int32 ReadTotalTimeoutMultiplier;
            public Int32 ReadTotalTimeoutConstant;
            public Int32 WriteTotalTimeoutMultiplier;
            public Int32 WriteTotalTimeoutConstant;
        };
        
        /// <summary>
        /// Layout of the native OVERLAPPED; hEvent carries the event that is signalled when an
        /// overlapped operation finishes.
        /// </summary>
        internal unsafe struct OVERLAPPED 
		{
            public IntPtr Internal;
            public IntPtr InternalHigh;
            public int Offset;
            public int OffsetHigh;
            public IntPtr hEvent;
        };

        /// <summary>
        /// Fills the caller's DCB from the driver; the pointer must refer to a DCB that stays fixed
        /// in memory during the call.
        /// </summary>
        internal static unsafe bool GetCommState (
            IntPtr handle, DCB* dcb) 
        {
            if (Platform == Platform.WinCE)
                return (GetCommStateCE(handle, dcb) != 0);
            else
                return (GetCommStateXP(handle, dcb) != 0);
        }
		
        /// <summary>
        /// Applies every DCB field in one call, including fields the caller did not set.
        /// </summary>
        internal static unsafe bool SetCommState (
            IntPtr handle, DCB* dcb) 
        {
            if (Platform == Platform.WinCE)
                return (SetCommStateCE(handle, dcb) != 0);
            else
                return (SetCommStateXP(handle, dcb) != 0);
        }
		
        internal static unsafe bool GetCommTimeouts (
            IntPtr handle, COMMTIMEOUTS* cto) 
        {
            if (Platform == Platform.WinCE)
                return (GetCommTimeoutsCE(handle, cto) != 0);
            else
                return (GetCommTimeoutsXP(handle, cto) != 0);
        }
		
        internal static unsafe bool SetCommTimeouts (
            IntPtr handle, COMMTIMEOUTS* cto) 
        {
            if (Platform == Platform.WinCE)
                return (SetCommTimeoutsCE(handle, cto) != 0);
            else
                return (SetCommTimeoutsXP(handle, cto) != 0);
        }

        /// <summary>
        /// On success, status holds MS_* bits.
        /// </summary>
        internal static bool GetCommModemStatus (
            IntPtr handle, ref Int32 status) 
        {
            if (Platform == Platform.WinCE)
                return (GetCommModemStatusCE(handle, ref status) != 0);
            else
                return (GetCommModemStatusXP(handle, ref status) != 0);
        }

        internal static bool EscapeCommFunction (
            IntPtr handle, int status) 
        {
            if (Platform == Platform.WinCE)
                return (EscapeCommFunctionCE(handle, status) != 0);
            else
                return (EscapeCommFunctionXP(handle, status) != 0);
        }
		
        /// <summary>
        /// bytes_ptr must stay pinned by the caller. numBytesRead receives the count actually read,
        /// which can be less than requested when a timeout ends the read.
        /// </summary>
        internal static unsafe bool ReadFile (
            IntPtr handle, byte *bytes_ptr, Int32 numBytesToRead, 
            ref Int32 numBytesRead, OVERLAPPED *overlapped)
        {
            if (Platform == Platform.WinCE)
            {
                return (ReadFileCE(handle, bytes_ptr, numBytesToRead, ref numBytesRead, overlapped) != 0);
            }
            else
                return (ReadFileXP(handle, bytes_ptr, numBytesToRead, ref numBytesRead, overlapped) != 0);
        }

        /// <summary>
        /// Unlike ReadFile, this takes a managed array and pins it with fixed for the call. A null
        /// or empty array yields a null pointer, and numBytesToWrite must not exceed bytes.Length.
        /// </summary>
        internal static unsafe bool WriteFile (
            IntPtr handle, byte[] bytes, Int32 numBytesToWrite, 
            ref Int32 numBytesWritten, OVERLAPPED *overlapped)
        {
            unsafe 
            {
                fixed(byte *bytes_ptr = bytes)
                {
                    if (Platform == Platform.WinCE)
                    {
                        return (WriteFileCE(handle, bytes_ptr, numBytesToWrite, ref numBytesWritten, overlapped) != 0);
                    }
                    else
                        return (WriteFileXP(handle, bytes_ptr, numBytesToWrite, ref numBytesWritten, overlapped) != 0);
                }
            }
        }
		
        /// <summary>
        /// Takes PURGE_* flags; ORing both clears the transmit and receive queues in one call.
        /// </summary>
        internal static bool PurgeComm (
            IntPtr handle, Int32 status) 
        {
            if (Platform == Platform.WinCE)
                return (PurgeCommCE(handle, status) != 0);
            else
                return (PurgeCommXP(handle, status) != 0);
        }
		
        /// <summary>
        /// Replaces the whole event mask; WaitCommEvent reports only events present in it, e.g.
        /// EV_ALL after SetEV_ALL.
        /// </summary>
        internal static bool SetCommMask (
            IntPtr handle, Int32 mask) 
        {
            if (Platform == Platform.WinCE)
                return (SetCommMaskCE(handle, mask) != 0);
            else
                return (SetCommMaskXP(handle, mask) != 0);
        }
		
        /// <summary>
        /// With a null overlapped pointer the call blocks until an event in the mask occurs; mask
        /// then holds the EV_* bits that fired.
        /// </summary>
        internal static unsafe bool WaitCommEvent (
            IntPtr handle, ref Int32 mask, OVERLAPPED *overlapped)
        {
            if (Platform == Platform.WinCE)
                return (WaitCommEventCE(handle, ref mask, overlapped) != 0);
            else
                return (WaitCommEventXP(handle, ref mask, overlapped) != 0);
        }

        internal static unsafe bool GetOverlappedResult (
            IntPtr handle, OVERLAPPED *overlapped, 
            ref Int32 bytesTransfered, bool Wait)
        {
            // CE has no import here, so the wrapper reports failure there without touching native
            // code; bool Wait becomes the native 1 or 0.
            if (Platform == Platform.WinCE)
                return (false);
            else
                return (GetOverlappedResultXP(handle, overlapped, ref bytesTransfered, Wait?1:0) != 0);
        }

		/// <summary>
		/// Returns the error saved after the last import marked SetLastError; call it right after
		/// the failing wrapper, before another native call overwrites it.
		/// </summary>
		internal static int GetLastError()
		{
			return (Marshal.GetLastWin32Error());
		}
    }
}

/*
 * Wraps a Win32 or WinCE serial port in a class that uses three background threads. A dispatch
 * thread starts in the constructor and lives until Dispose. Setting Enabled opens the port,
 * applies the DCB and timeouts, and starts a read thread, which in turn starts a write thread. The
 * read thread polls the modem lines, reads in 50-byte chunks into the SerialParser, and queues
 * CallbackWrapper items that the dispatch thread delivers, through Parent.Invoke or directly.
 * Write queues strings for the write thread. The parser, both queues and the countdown are shared
 * under m_lock, and disabling the port is finished by the read thread closing the handle.
 */
namespace SerialNET
{
	using System;
	using System.Threading;
	using System.Collections;
	using System.Windows.Forms;
	using System.Runtime.CompilerServices;

	public class Port : IDisposable
	{
		#region Private Definitions

		/// <summary>
		/// Used in milliseconds as ReadTotalTimeoutConstant, so an idle ReadFile returns after
		/// about this long. Also the step by which m_check_timeout decrements m_countdown; for
		/// example, Timeout 1000 allows five idle passes.
		/// </summary>
		private const int		SERIAL_TIMEOUT = 200;

		#endregion

		#region Private locals

		/// <summary>
		/// Serializes Write callers, so only one waits on m_written_ev at a time and
		/// m_bytes_written belongs to its own data.
		/// </summary>
		private	Object			m_write_lock = new Object();
		
		private bool			m_disposed = false;

	    /// <summary>
	    /// Handler fields behind the public events; an event is queued only when its field is
	    /// non-null at that moment.
	    /// </summary>
	    private OnRead			m_on_read = null;
		private OnWritten		m_on_written = null;
		private OnDSR			m_on_dsr = null;
		private OnCTS			m_on_cts = null;
		private OnRI			m_on_ri = null;
		private OnDCD			m_on_dcd = null;
		private OnForceClose	m_on_force_close = null;

		/// <summary>
		/// Purge sets m_purge_action and blocks on m_purged_ev; the read thread applies the purge
		/// between reads, clears the action and sets the event.
		/// </summary>
		private AutoResetEvent	m_purged_ev = new AutoResetEvent(false);
		private int				m_purge_action = 0;

		/// <summary>
		/// Used by the blocking Read: the read thread or the timer sets the event, and only the
		/// timer sets m_noevents_read_timeout.
		/// </summary>
		private AutoResetEvent	m_noevents_read_ev = new AutoResetEvent(false);
		private System.Threading.Timer	m_noevents_read_timer = null;
		private bool			m_noevents_read_timeout = false;

		private Object			m_read_lock = new Object();
		private Parity			m_parity;
		private StopBits		m_stop_bits;
		private int				m_baud_rate = 9600;
		private int				m_com_port = 1;
		private int				m_byte_size = 8;
		private int				m_timeout;
		private IntPtr			m_handle = IntPtr.Zero;
		private Handshake		m_handshake;
		private bool			m_rts = false;
		private bool			m_dtr = true;
		private SerialParser	m_parser = new SerialParser();
		private Control			m_parent = null;
		/// <summary>
		/// Starts true, so m_marshal_event and DoEvent drop events until the port is first enabled;
		/// the read thread polls it to know when to close.
		/// </summary>
		private bool			m_stop_read = true;
		private AutoResetEvent	m_read_started_ev = new AutoResetEvent(false);
		private AutoResetEvent	m_read_ended_ev = new AutoResetEvent(false);
		/// <summary>
		/// Last seen modem line states; the read thread compares against them to detect edges, and
		/// the getters return them while the port is closed.
		/// </summary>
		private bool			m_old_cts = false, m_old_dsr = false, m_old_ri = false, m_old_dcd = false;

		/// <summary>
		/// Guards m_parser, m_write_list, m_dispatch_list and m_countdown, which are shared by the
		/// caller, read, write and dispatch threads.
		/// </summary>
		private Object			m_lock = new Object();
		private AutoResetEvent	m_write_ev = new AutoResetEvent(false);
		private ArrayList		m_write_list = new ArrayList();
		private AutoResetEvent	m_written_ev = new AutoResetEvent(false);

		private AutoResetEvent	m_dispatch_ev = new AutoResetEvent(false);
		private ArrayList		m_dispatch_list = new ArrayList();

		private bool			m_infra_red = false;
		/// <summary>
		/// The Timeout value last written into COMMTIMEOUTS; the write thread reapplies the
		/// timeouts when Timeout no longer matches it.
		/// </summary>
		private int				m_last_timeout;

		private Thread			m_read_thread = null;
		private Thread			m_write_thread = null;
		private bool			m_stop_write = false;
		private int				m_bytes_written = 0;
		private Thread			m_dispatch_thread = null;
		private bool			m_stop_dispatch = false;

		/// <summary>
		/// Milliseconds left before OnRead gets null; reset on Enable, on each Timeout set and
		/// whenever bytes arrive.
		/// </summary>
		private int				m_countdown = 0;
        
		#endregion

		#region Construction / Destruction

		/// <summary>
		/// The dispatch thread starts here, before any port is opened, and exits only after
		/// Dispose. The timer is created disarmed, with Infinite due time and period.
		/// </summary>
		public Port()
		{
			m_dispatch_thread = new Thread(new ThreadStart(m_dispatch_func));
			m_dispatch_thread.Start();

			m_noevents_read_timer = new System.Threading.Timer(new TimerCallback(m_read_timeout), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
		}

		~Port()
		{
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disabling first closes the handle and stops the read and write threads; the dispatch
		/// thread is then woken with its stop flag set so it leaves its loop. Later calls only
		/// reassign m_disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!m_disposed)
			{
				Enabled = false;
				m_stop_dispatch = true;
				m_dispatch_ev.Set();
			}
			m_disposed = true;
		}

		/// <summary>
		/// Throws ObjectDisposedException once Dispose has run.
		/// </summary>
		private void m_check_disposed()
		{
			if (m_disposed)
				throw new System.ObjectDisposedException("Port");
		}     
		#endregion

		#region Public events

		/// <summary>
		/// The Synchronized attribute makes each add and remove lock the instance, so handler lists
		/// change atomically while the worker threads read the fields.
		/// </summary>
		public event OnRead OnRead
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_on_read += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_on_read -= value;
			}
		}

		public event OnWritten OnWritten
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_on_written += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_on_written -= value;
			}
		}

		public event OnDSR OnDSR
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_on_dsr += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_on_dsr -= value;
			}
		}

		public event OnCTS OnCTS
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_on_cts += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_on_cts -= value;
			}
		}

		public event OnRI OnRI
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_on_ri += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_on_ri -= value;
			}
		}

		public event OnDCD OnDCD
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_on_dcd += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_on_dcd -= value;
			}
		}

		public event OnForceClose OnForceClose
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_on_force_close += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_on_force_close -= value;
			}
		}
		#endregion

		#region Public Static

		/// <summary>
		/// Returns port numbers read from the registry, sorted ascending, using a different
		/// registry layout per platform.
		/// </summary>
		public static byte[] List
		{
			get
			{
				if (Win32.Platform == Platform.WinCE)
					return m_port_list_ce();
				else
					return m_port_list_xp();
			}
		}

		#endregion

		#region Public Properties/Functions

		/// <summary>
		/// Has an effect only on WinCE. The value is kept so Enabled reapplies it on open; if the
		/// port is already open, it is applied at once.
		/// </summary>
		public bool InfraRed
		{
			set
			{
				if (Win32.Platform == Platform.WinCE)
				{
					m_infra_red = value;
					if (m_check_port_enabled(false))
					{
						bool b = Win32.EscapeCommFunction(m_handle, value ? Win32.SETIR : Win32.CLRIR);
						if (!b)
							m_throw(Win32.GetLastError().ToString() + ": Error enabling IR");
					}
				}
			}
		}

		/// <summary>
		/// Throws if the port is closed; the break state goes straight to the driver and is not
		/// remembered.
		/// </summary>
		public bool Break
		{
			set
			{
				m_check_port_enabled(true);
				bool b = Win32.EscapeCommFunction(m_handle, value ? Win32.SETBREAK : Win32.CLRBREAK);
				if (!b)
					m_throw(Win32.GetLastError().ToString() + ": Error setting break");
			}
		}

		/// <summary>
		/// The dispatch thread reads this field for every event, so it cannot change while the port
		/// is open.
		/// </summary>
		public Control Parent
		{
			set
			{
				if (Enabled)
					m_throw("Cannot set Parent when port is enabled");
				m_parent = value;
			}

			get
			{
				return m_parent;
			}
		}

		/// <summary>
		/// While closed this returns the cached state instead of throwing; the same pattern repeats
		/// for CTS, RI and DCD.
		/// </summary>
		public bool DSR
		{
			get
			{
				if (!m_check_port_enabled(false))
					return m_old_dsr;
				int d = 0;
				bool b = Win32.GetCommModemStatus(m_handle, ref d);
				if (!b)
					m_throw(Win32.GetLastError().ToString() + ": Error reading DSR");
				return (d & Win32.MS_DSR_ON) != 0;
			}
		}

		public bool CTS
		{
			get
			{
				if (!m_check_port_enabled(false))
					return m_old_cts;
				int d = 0;
				bool b = Win32.GetCommModemStatus(m_handle, ref d);
				if (!b)
					m_throw(Win32.GetLastError().ToString() + ": Error reading CTS");
				return (d & Win32.MS_CTS_ON) != 0;
			}
		}

		public bool RI
		{
			get
			{
				if (!m_check_port_enabled(false))
					return m_old_ri;
				int d = 0;
				bool b = Win32.GetCommModemStatus(m_handle, ref d);
				if (!b)
					m_throw(Win32.GetLastError().ToString() + ": Error reading RI");
				return (d & Win32.MS_RING_ON) != 0;
			}
		}

		public bool DCD
		{
			get
			{
				if (!m_check_port_enabled(false))
					return m_old_dcd;
				int d = 0;
				bool b = Win32.GetCommModemStatus(m_handle, ref d);
				if (!b)
					m_throw(Win32.GetLastError().ToString() + ": Error reading DCD");
				return (d & Win32.MS_RLSD_ON) != 0;
			}
		}

		/// <summary>
		/// Refused while RTS handshake is on, because the driver then drives the line. The stored
		/// value also sets fRtsControlEnable in m_write_dcb on the next open.
		/// </summary>
		public bool RTS
		{
			set
			{
				if ((m_handshake & Handshake.RTS) == Handshake.RTS)
					m_throw("Cannot set RTS when RTS handshake enabled");
				m_rts = value;
				if (Enabled)
				{
					bool b = Win32.EscapeCommFunction(m_handle, value ? Win32.SETRTS : Win32.CLRRTS);
					if (!b)
						m_throw(Win32.GetLastError().ToString() + ": Error setting RTS");
				}
			}
		}

		/// <summary>
		/// Same rule as RTS; Enabled reasserts a true value after opening unless DTR handshake is
		/// on.
		/// </summary>
		public bool DTR
		{
			set
			{
				if ((m_handshake & Handshake.DTR) == Handshake.DTR)
					m_throw("Cannot set DTR when DTR handshake enabled");
				m_dtr = value;
				if (Enabled)
				{
					bool b = Win32.EscapeCommFunction(m_handle, value ? Win32.SETDTR : Win32.CLRDTR);
					if (!b)
						m_throw(Win32.GetLastError().ToString() + ": Error setting DTR");
				}
			}
		}

		/// <summary>
		/// There is no getter; a change is pushed to the driver at once through m_write_dcb if the
		/// port is open.
		/// </summary>
		public Handshake Handshake
		{
			set
			{
				m_handshake = value;
				if (Enabled)
					m_write_dcb();
			}
		}

		public int BaudRate
		{
			get
			{
				return m_baud_rate;
			}
			set
			{
				m_baud_rate = value;
				if (Enabled)
					m_write_dcb();
			}
		}

		/// <summary>
		/// The port name is built from this number only when Enabled opens the handle, so it is
		/// locked while open.
		/// </summary>
		public int ComPort
		{
			get
			{
				return m_com_port;
			}
			set
			{
				if (Enabled)
					m_throw("Com port is enabled!");
				m_com_port = value;
			}
		}

		public Parity Parity
		{
			get
			{
				return m_parity;
			}
			set
			{
				m_parity = value;
				if (Enabled)
					m_write_dcb();
			}
		}

		public StopBits StopBits
		{
			get
			{
				return m_stop_bits;
			}
			set
			{
				m_stop_bits = value;
				if (Enabled)
					m_write_dcb();
			}
		}

		public int ByteSize
		{
			get
			{
				return m_byte_size;
			}
			set
			{
				m_byte_size = value;
				if (Enabled)
					m_write_dcb();
			}
		}

		/// <summary>
		/// The port counts as open exactly when m_handle is non-zero; the read thread zeroes it on
		/// close or failure.
		/// </summary>
		public bool Enabled
		{
			get
			{
				return m_handle != IntPtr.Zero;
			}
			set
			{
				if (value)
					License.IsStandard();
				if (	(value) &&
						(m_handle == IntPtr.Zero)	)
				{
					// The device-namespace form is used on XP because plain names work only up to
					// COM9; for example, port 12 becomes \\.\COM12 on XP and COM12: on CE.
					string n;
					if (Win32.Platform == Platform.WinXP)
						n = "\\\\.\\COM" + m_com_port.ToString();
					else
						n = "COM" + m_com_port.ToString() + ":";

					int f = Win32.FILE_ATTRIBUTE_NORMAL;
					// Overlapped I/O only on XP; the read and write threads make the same platform
					// test to choose overlapped or blocking calls.
					if (Win32.Platform == Platform.WinXP)
						f |= Win32.FILE_FLAG_OVERLAPPED;
					// Share mode 0 asks for exclusive access, which is why ERROR_ACCESS_DENIED is
					// reported as "Port in use".
					m_handle = Win32.CreateFile(n, Win32.GENERIC_READ | Win32.GENERIC_WRITE, 0, IntPtr.Zero, Win32.OPEN_EXISTING, f, IntPtr.Zero);
					if (m_handle == Win32.INVALID_HANDLE_VALUE)
					{
						m_handle = IntPtr.Zero;
						int ec = Win32.GetLastError();

						switch (ec)
						{
							case Win32.ERROR_FILE_NOT_FOUND:
								m_throw ("Port does not exist");
								break;
							case Win32.ERROR_DEV_NOT_EXIST:
								m_throw ("Port does not exist");
								break;
							case Win32.ERROR_ACCESS_DENIED:
								m_throw ("Port in use");
								break;
							default:
								m_throw ("Could not open port");
								break;
						}
					}
					// If configuring fails, the handle is closed and zeroed so Enabled stays false
					// before the exception is rethrown.
					try
					{
						m_write_dcb();
						m_write_commtimeouts();
						if (m_infra_red)
							this.InfraRed = true;
						// Runs after m_handle is set, so the DTR setter sees Enabled true and
						// raises the line.
						if (m_dtr && ((m_handshake & Handshake.DTR) != Handshake.DTR))
							DTR = m_dtr;
					}
					catch (Exception e)
					{
						Win32.CloseHandle(m_handle);
						m_handle = IntPtr.Zero;
						throw e;
					}

					// Seeds the cached states from the live lines so the read thread's first poll
					// does not report them as changes.
					if (Win32.Platform == Platform.WinXP)
					{
						m_old_cts = CTS;
						m_old_dsr = DSR;
						m_old_ri = RI;
						m_old_dcd = DCD;
					}

					// State is reset before the read thread starts, so stale queued writes, events
					// and partial parser data from a previous session are dropped.
					m_countdown = m_timeout;
					m_parser.Reset();
					m_stop_read = false;
					Monitor.Enter(m_lock);
						m_dispatch_list.Clear();
						m_write_list.Clear();
					Monitor.Exit(m_lock);
					m_read_started_ev.Reset();
					m_read_ended_ev.Reset();
					m_read_thread = new Thread(new ThreadStart(m_read_func));
					m_read_thread.Priority = ThreadPriority.AboveNormal;
					m_read_thread.Start();
					// Waits until the read thread has reset m_write_ev and started the write
					// thread, so a Write right after enabling is not lost.
					m_read_started_ev.WaitOne();
				}
				else if (	(!value) &&
							(m_handle != IntPtr.Zero)		)
				{
					// The read thread sees the flag between reads, at most about SERIAL_TIMEOUT
					// later for an idle port, closes the handle and signals m_read_ended_ev.
					m_stop_read = true;
					m_read_ended_ev.WaitOne();
					m_read_ended_ev.Reset();				
				}
			}
		}

		/// <summary>
		/// Written under m_lock because the read thread parses concurrently; the getter reads
		/// without the lock.
		/// </summary>
		public string StartTrigger
		{
			set
			{
				Monitor.Enter(m_lock);
					m_parser.StartTrigger = value;
				Monitor.Exit(m_lock);
			}

			get
			{
				return m_parser.StartTrigger;
			}
		}

		public string EndTrigger
		{
			set
			{
				Monitor.Enter(m_lock);
					m_parser.EndTrigger = value;
				Monitor.Exit(m_lock);
			}
			get
			{
				return m_parser.EndTrigger;
			}
		}

		public int BufferSize
		{
			get
			{
				Monitor.Enter(m_lock);
				int ret = m_parser.BufferSize;
				Monitor.Exit(m_lock);
				return ret;
			}
			set
			{
				Monitor.Enter(m_lock);
					m_parser.BufferSize = value;
				Monitor.Exit(m_lock);
			}
		}

		/// <summary>
		/// Milliseconds; it also restarts the OnRead countdown and becomes the write timeout at the
		/// next write.
		/// </summary>
		public int Timeout
		{
			get
			{
				return m_timeout;
			}
			set
			{
				m_timeout = value;
				m_countdown = m_timeout;
			}
		}

		/// <summary>
		/// Null or empty data returns 0 without queuing. Without an OnWritten handler the call
		/// blocks until the write thread, a TX purge or closing the port reports the count; with a
		/// handler it returns 0 at once and the count arrives through the event.
		/// </summary>
		public int Write(string Data)
		{
			Monitor.Enter(m_write_lock);
			int ret = 0;
			try
			{
				m_check_port_enabled(true);
				if (	(Data != null)
						&&
						(Data.Length > 0)	)
				{
					Monitor.Enter(m_lock);
					m_write_list.Add(Data);
					Monitor.Exit(m_lock);
					m_write_ev.Set();
					if (m_on_written == null)
					{
						m_written_ev.WaitOne();
						ret = m_bytes_written;
					}
				}
			}
			finally
			{
				Monitor.Exit(m_write_lock);
			}
			return ret;
		}

		public void Purge()
		{
			Purge(true, true);
		}

		/// <summary>
		/// For example, InBuf and OutBuf both true give PURGE_RXCLEAR | PURGE_TXCLEAR. The call
		/// blocks until the read thread performs the purge between reads; both false returns at
		/// once.
		/// </summary>
		public void Purge(bool InBuf, bool OutBuf)
		{
			m_check_port_enabled(true);
			m_purge_action = 0;
			if (InBuf)
				m_purge_action = Win32.PURGE_RXCLEAR;
			if (OutBuf)
				m_purge_action |= Win32.PURGE_TXCLEAR;
			if (m_purge_action != 0)
				m_purged_ev.WaitOne();
		}

		/// <summary>
		/// Refused while OnRead is attached, because the read thread would consume the parsed
		/// messages. BufferSize 0 puts the parser in trigger mode before the triggers are set.
		/// </summary>
		public string Read(string StartTrigger, string EndTrigger, int Timeout)
		{
			m_check_port_enabled(true);
			if (m_on_read != null)
				m_throw("OnRead and Read cannot be used at the same time!");
			Monitor.Enter(m_read_lock);
			this.BufferSize = 0;
			this.StartTrigger = StartTrigger;
			this.EndTrigger = EndTrigger;
			this.Timeout = Timeout;
			string s = m_read();
			Monitor.Exit(m_read_lock);
			return s;
		}

		/// <summary>
		/// Accepts 0 to 1024; the triggers are cleared so the parser works by size.
		/// </summary>
		public string Read(int BufferSize, int Timeout)
		{
			m_check_port_enabled(true);
			if ( (BufferSize < 0) || (BufferSize > 1024))
				m_throw("BufferSize must be a value between 0 and 1024");
			if (m_on_read != null)
				m_throw("OnRead and Read cannot be used at the same time!");
			Monitor.Enter(m_read_lock);
			this.BufferSize = BufferSize;
			this.Timeout = Timeout;
			this.StartTrigger = null;
			this.EndTrigger = null;
			string s = m_read();
			Monitor.Exit(m_read_lock);
			return s;
		}

		/// <summary>
		/// Parses, then waits for new data or the timer. When the timer fires the loop ends and
		/// returns null without a final parse. A Timeout of 0 or less leaves the timer disarmed, so
		/// the call waits until a message completes.
		/// </summary>
		private string m_read()
		{
			string s = null;
			m_noevents_read_ev.Reset();
			m_noevents_read_timeout = false;
			m_noevents_read_timer.Change(Timeout > 0 ? Timeout : System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
			do
			{
				Monitor.Enter(m_lock);
				s = m_parser.Parse();
				Monitor.Exit(m_lock);

				if (s != null)
					break;
				else
					m_noevents_read_ev.WaitOne();
			}
			while (!m_noevents_read_timeout);
			m_noevents_read_timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

			return s;
		}

		/// <summary>
		/// Timer callback; the flag is set before the event so the woken loop sees it and exits.
		/// </summary>
		private void m_read_timeout(object dummy)
		{
			m_noevents_read_timeout = true;
			m_noevents_read_ev.Set();
		}

		/// <summary>
		/// Converts the whole array; a null array throws when Length is read.
		/// </summary>
		public static string ByteArrayToString(byte[] Data)
		{
			return SerialParser.ByteArrayToString(Data, Data.Length);
		}

		public static byte[] StringToByteArray(string Data)
		{
			return SerialParser.StringToByteArray(Data);
		}

		#endregion

		#region Private Functions

		/// <summary>
		/// Returns true when open; when closed it either throws or returns false, depending on
		/// throw_error.
		/// </summary>
		private bool m_check_port_enabled(bool throw_error)
		{
			if (!Enabled)
			{
				if (throw_error)
					m_throw("Com port not enabled!");
				else
					return false;
			}
			return true;
		}

		/// <summary>
		/// Starts from the driver's current DCB but replaces Flags entirely with the bits computed
		/// here. Parity, ByteSize and StopBits are cast to raw bytes.
		/// </summary>
		unsafe private void m_write_dcb()
		{
			if (!Enabled)
				m_throw("Com port not enabled!");

			Win32.DCB dcb = new Win32.DCB();
			bool b = Win32.GetCommState(m_handle, &dcb);
			if (!b)
				m_throw(Win32.GetLastError().ToString() + ": Error configuring port!");

			dcb.BaudRate = (uint)BaudRate;

			uint fBits = 0;

			//binary mode
			fBits |= (uint)Win32.DCBFlags.fBinary;

			//parity


			if (m_parity != Parity.No)
				fBits |= (uint)Win32.DCBFlags.fParity;
			dcb.Parity = (byte)m_parity;

			//Flow-Control

			if ((m_handshake & Handshake.RTS) == Handshake.RTS)
			{
				// RTS handshake pairs CTS output flow control with driver-controlled RTS.
				fBits |= (uint)(Win32.DCBFlags.fOutxCtsFlow | Win32.DCBFlags.fRtsControlHandshake);			
			}
			else
			{
				if (m_rts)
					fBits |= (uint)Win32.DCBFlags.fRtsControlEnable;
			}
		
			// DTR handshake pairs DSR sensitivity with driver-controlled DTR.
			if ((m_handshake & Handshake.DTR) == Handshake.DTR)
			{
				fBits |= (uint)Win32.DCBFlags.fDsrSensitivity;
				fBits |= (uint)Win32.DCBFlags.fDtrControlHandshake;
			}
			else
			{
				if (m_dtr)
					fBits |= (uint)Win32.DCBFlags.fDtrControlEnable;
			}

			// XonXoff enables software flow control in both directions.
			if ((m_handshake & Handshake.XonXoff) == Handshake.XonXoff)
			{
				fBits |= (uint)(Win32.DCBFlags.fInX | Win32.DCBFlags.fOutX);
			}
			//set flags
			dcb.Flags = fBits;

			dcb.ByteSize = (byte)ByteSize;
			dcb.StopBits = (byte)StopBits;

			b = Win32.SetCommState(m_handle, &dcb);
			if (!b) 
				m_throw(Win32.GetLastError().ToString() + ": Bad port configuration");
		}
		
		/// <summary>
		/// Read interval and multiplier set to MAXDWORD with a constant make ReadFile return
		/// buffered bytes at once or wait up to SERIAL_TIMEOUT for the first one. The write limit
		/// is Timeout milliseconds per call, whatever the length. The GetCommTimeouts result is not
		/// checked.
		/// </summary>
		unsafe private void m_write_commtimeouts()
		{
			if (!Enabled)
				m_throw("Port not enabled!");

			Win32.COMMTIMEOUTS ct = new Win32.COMMTIMEOUTS();
			Win32.GetCommTimeouts(m_handle, &ct);
			ct.ReadIntervalTimeout = -1;
			ct.ReadTotalTimeoutMultiplier = -1;
			ct.ReadTotalTimeoutConstant = SERIAL_TIMEOUT;
			ct.WriteTotalTimeoutConstant = Timeout;
			ct.WriteTotalTimeoutMultiplier = 0;

			m_last_timeout = Timeout;

			bool b = Win32.SetCommTimeouts(m_handle, &ct);
			if (!b)
				m_throw("Unexpected com port error");
		}

		/// <summary>
		/// Body of the read thread; it starts the write thread, signals Enabled, then alternates a
		/// modem-line poll, a read loop and a timeout tick until stopped or a read fails.
		/// </summary>
		unsafe private void m_read_func()
		{
			int br = 0;
			// Reads are requested 50 bytes at a time.
			byte[] data = new byte[50];
			string s = null;
			int modem_status = 0;
			int state_changes = 0;
			CallbackWrapper cb = null;
			int err = 0;

			// Manual-reset event for the overlapped read; it is reset after each completion so the
			// next wait blocks again.
			ManualResetEvent me = new ManualResetEvent(false);
			Win32.OVERLAPPED ov;
			ov.hEvent = me.SafeWaitHandle.DangerousGetHandle();
			ov.Offset = ov.OffsetHigh = 0;
			ov.Internal = ov.InternalHigh = IntPtr.Zero;

			// Reset before the write thread starts, so a signal left over from a previous session
			// cannot trigger a spurious pass.
			m_write_ev.Reset();
			m_written_ev.Reset();
			m_stop_write = false;
			m_write_thread = new Thread(new ThreadStart(m_write_func));
			m_write_thread.Start();
			m_read_started_ev.Set();

			while (true)
			{
				if (m_stop_read)
				{
					m_close_port();
					return;
				}
				state_changes = 0;
				modem_status = 0;

				Win32.GetCommModemStatus(m_handle, ref modem_status);

				// The cached state is updated even without a handler, so the getters and later
				// edges stay accurate.
				bool new_state = (modem_status & Win32.MS_CTS_ON) != 0;
				if (new_state != m_old_cts)
				{
					state_changes |= Win32.EV_CTS;
					m_old_cts = new_state;
				}
				new_state = (modem_status & Win32.MS_DSR_ON) != 0;
				if (new_state != m_old_dsr)
				{
					state_changes |= Win32.EV_DSR;
					m_old_dsr = new_state;
				}
				new_state = (modem_status & Win32.MS_RLSD_ON) != 0;
				if (new_state != m_old_dcd)
				{
					state_changes |= Win32.EV_RLSD;
					m_old_dcd = new_state;
				}
				new_state = (modem_status & Win32.MS_RING_ON) != 0;
				if (new_state != m_old_ri)
				{
					state_changes |= Win32.EV_RING;
					m_old_ri = new_state;
				}

				// Each changed line queues its own wrapper carrying the new state.
				if (	((state_changes & Win32.EV_CTS) != 0)
						&&
						(m_on_cts != null)	)
				{
					cb = new CallbackWrapper(this);
					cb.DoOnCTS = true;
					cb.BoolData = m_old_cts;
					m_marshal_event(cb);
				}
				if (	((state_changes & Win32.EV_DSR) != 0)
						&&
						(m_on_dsr != null)												)
				{
					cb = new CallbackWrapper(this);
					cb.DoOnDSR = true;
					cb.BoolData = m_old_dsr;
					m_marshal_event(cb);
				}
				if (	((state_changes & Win32.EV_RING) != 0)
						&&
						(m_on_ri != null)	)
				{
					cb = new CallbackWrapper(this);
					cb.DoOnRI = true;
					cb.BoolData = m_old_ri;
					m_marshal_event(cb);
				}
				if (	((state_changes & Win32.EV_RLSD) != 0)
						&&
						(m_on_dcd != null)	)
				{
					cb = new CallbackWrapper(this);
					cb.DoOnDCD = true;
					cb.BoolData = m_old_dcd;
					m_marshal_event(cb);
				}

				// Repeats while reads return bytes, so buffered input is drained before the next
				// modem poll and countdown tick.
				do
				{
					if (m_stop_read)
					{
						m_close_port();
						return;
					}
					bool b = false;
					fixed(byte* pb = data)
					{
						if (Win32.Platform == Platform.WinCE)
						{
							b = Win32.ReadFile(m_handle, pb, 50, ref br, null);
							if (!b)
								err = Win32.GetLastError();
						}
						else
						{
							b = Win32.ReadFile(m_handle, pb, 50, ref br, &ov);
							if (!b)
							{
								if (Win32.GetLastError() == Win32.ERROR_IO_PENDING)
								{
									// Waits without a timeout; the read timeouts bound how long
									// the overlapped read stays pending.
									me.WaitOne();
									b = Win32.GetOverlappedResult(m_handle, &ov, ref br, false);
									if (!b)
										err = Win32.GetLastError();
									me.Reset();
								}
								else
								{
									err = Win32.GetLastError();
								}
							}
						}
					}

					// A count larger than the buffer is treated as a failed read with a fixed
					// error code.
					if (	(b) &&
							(br > data.Length)	)
					{
						b = false;
						err = 14;
					}

					// On failure the port closes itself, Enabled becomes false, the error code
					// goes to OnForceClose if attached, and the thread ends.
					if (!b)
					{
						m_close_port();
						if (m_on_force_close!=null)
						{
							cb = new CallbackWrapper(this);
							cb.DoOnForceClose = true;
							cb.IntData = err;
							m_marshal_event(cb);
						}
						return;
					}

					// RX purge discards this read's bytes and the parser buffer. TX purge drops
					// queued writes and releases a blocked Write with 0.
					if (m_purge_action != 0)
					{
						if ((m_purge_action & Win32.PURGE_RXCLEAR) == Win32.PURGE_RXCLEAR)
						{
							Monitor.Enter(m_lock);
							br = 0;												
							m_parser.Reset();
							Monitor.Exit(m_lock);
						}
						if ((m_purge_action & Win32.PURGE_TXCLEAR) == Win32.PURGE_TXCLEAR)
						{
							Monitor.Enter(m_lock);
							if ((m_write_list.Count != 0) && (m_on_written == null))
							{ // a Write waits for data that is dropped
								m_bytes_written = 0;
								m_written_ev.Set();
							}
							m_write_list.Clear();
							Monitor.Exit(m_lock);
						}
						Win32.PurgeComm(m_handle, m_purge_action);
						m_purge_action = 0;
						m_purged_ev.Set();
					}
					
					// Arriving bytes restart the OnRead countdown.
					if (br != 0)
					{
						Monitor.Enter(m_lock);
						m_countdown = m_timeout;
						m_parser.Write(SerialParser.ByteArrayToString(data, br));
						Monitor.Exit(m_lock);

						// With a handler, every complete message is queued. Without one, a
						// blocking Read is woken to parse.
						if (m_on_read != null)
						{
							do
							{
								if (m_stop_read)
								{
									m_close_port();
									return;
								}
								Monitor.Enter(m_lock);
								s = m_parser.Parse();
								Monitor.Exit(m_lock);
								if (s != null)
								{
									cb = new CallbackWrapper(this);
									cb.DoOnRead = true;
									cb.StringData = s;
									m_marshal_event(cb);
								}
							}
							while (s != null);
						}
						else
						{
							m_noevents_read_ev.Set();
						}
					}
				} while (br > 0);
				
				// Reached after a read returned no bytes, that is, after about SERIAL_TIMEOUT of
				// idle time.
				m_check_timeout();
			}
		}

		/// <summary>
		/// Runs on the read thread. It wakes the write thread to exit, zeroes the handle so Enabled
		/// reads false, and releases a blocked Write and the waiting Enabled setter.
		/// </summary>
		private void m_close_port()
		{
			m_stop_write = true;
			m_write_ev.Set();
			Win32.CloseHandle(m_handle);
			m_handle = IntPtr.Zero;
			m_bytes_written = 0; // a waiting Write returns: nothing more is written
			m_written_ev.Set();
			m_read_ended_ev.Set();
		}

		/// <summary>
		/// Body of the write thread; it wakes on m_write_ev and drains the queue, releasing m_lock
		/// during each WriteFile so callers can keep queuing.
		/// </summary>
		unsafe private void m_write_func()
		{
			int data_length = 0;
			string data = null;
			CallbackWrapper cb = null;

			ManualResetEvent me = new ManualResetEvent(false);
			Win32.OVERLAPPED ov;
			ov.hEvent = me.SafeWaitHandle.DangerousGetHandle();
			ov.Offset = ov.OffsetHigh = 0;
			ov.Internal = ov.InternalHigh = IntPtr.Zero;

			bool loop = true;
			while (loop)
			{
				m_write_ev.WaitOne();
				if (m_stop_write)
				{
					loop = false;
					continue;
				}
				Monitor.Enter(m_lock);
					data_length = m_write_list.Count;
					while (data_length != 0)
					{
						data = (string)m_write_list[0];
						// Removes the first equal entry, which is the one just read at index 0.
						m_write_list.Remove(data);
						Monitor.Exit(m_lock);

						byte[] s = SerialParser.StringToByteArray(data);
						int bw = 0;

						//if necessary, adjust the timeout
						try
						{
							// Applies a changed Timeout as the write timeout; errors here are
							// ignored and the write still runs.
							if (m_last_timeout != Timeout)
								m_write_commtimeouts();
						}
						catch
						{}
						
						bool b = false;
						if (Win32.Platform == Platform.WinCE)
						{
							b = Win32.WriteFile(m_handle, s, s.Length, ref bw, null);
						}
						else
						{
							b = Win32.WriteFile(m_handle, s, s.Length, ref bw, &ov);
							if (	(!b) &&
									(Win32.GetLastError() == Win32.ERROR_IO_PENDING)	)
							{
								me.WaitOne();
								b = Win32.GetOverlappedResult(m_handle, &ov, ref bw, false);
								me.Reset();
							}
						}
						// A failed write is reported as 0 bytes.
						if (!b)
							bw = 0;

						if (m_on_written != null)
						{
							cb = new CallbackWrapper(this);
							cb.DoOnWritten = true;
							cb.IntData = bw;
							m_marshal_event(cb);
						}
						else
						{
							m_bytes_written = bw;
							m_written_ev.Set();
						}
						Monitor.Enter(m_lock);
						data_length = m_write_list.Count;
					}
				Monitor.Exit(m_lock);
			}
		}

		/// <summary>
		/// Body of the dispatch thread; it drains the queue one wrapper at a time. With a Parent,
		/// Control.Invoke blocks until the wrapper's ChangeToMainThread has run on the UI thread;
		/// otherwise DoEvent runs here.
		/// </summary>
		private void m_dispatch_func()
		{
			CallbackWrapper wrapper = null;
			int i = 0;
			bool loop = true;

			while (loop)
			{
				m_dispatch_ev.WaitOne();
				if (m_stop_dispatch)
				{
					loop = false;
					continue;
				}
				Monitor.Enter(m_lock);
					i = m_dispatch_list.Count;
					while (i != 0)
					{
						wrapper = (CallbackWrapper)m_dispatch_list[0];
						m_dispatch_list.Remove(wrapper);
						Monitor.Exit(m_lock);

						if (m_parent != null)
						{
							m_parent.Invoke(new EventHandler(wrapper.ChangeToMainThread));
							Thread.Sleep(0);
						}
						else
							DoEvent(wrapper);

						Monitor.Enter(m_lock);
						i = m_dispatch_list.Count;
					}
				Monitor.Exit(m_lock);
			}
		}

		/// <summary>
		/// Dropped once m_stop_read is set, so nothing new is queued for a closing port.
		/// </summary>
		private void m_marshal_event(CallbackWrapper wrapper)
		{
			if (m_stop_read)
				return;
			Monitor.Enter(m_lock);
				m_dispatch_list.Add(wrapper);
			Monitor.Exit(m_lock);
			m_dispatch_ev.Set();
		}

		/// <summary>
		/// Handles only the first flag that is set, in the order shown, and drops the event if the
		/// port has stopped.
		/// </summary>
		internal void DoEvent(CallbackWrapper callback)
		{
			if (m_stop_read)
				return;
			if (callback.DoOnRead)
			{
				m_on_read(callback.StringData);
			}
			else if (callback.DoOnWritten)
			{
				m_on_written(callback.IntData);
			}
			else if (callback.DoOnCTS)
			{
				m_on_cts(callback.BoolData);
			}
			else if (callback.DoOnDCD)
			{
				m_on_dcd(callback.BoolData);
			}
			else if (callback.DoOnDSR)
			{
				m_on_dsr(callback.BoolData);
			}
			else if (callback.DoOnRI)
			{
				m_on_ri(callback.BoolData);
			}
			else if (callback.DoOnForceClose)
			{
				m_on_force_close(callback.IntData);
			}
		}

		/// <summary>
		/// Acts only with an OnRead handler. A countdown at 0 or below is idle until data or a
		/// Timeout set refills it. For example, Timeout 500 goes 300, 100, -100, so the third idle
		/// pass sends OnRead(null) once; Timeout 0 never fires.
		/// </summary>
		private void m_check_timeout()
		{
			if (m_on_read == null)
				return;
			Monitor.Enter(m_lock);
			if (m_countdown <= 0)
			{
				Monitor.Exit(m_lock);
				return;
			}

			m_countdown -= SERIAL_TIMEOUT;
			int cd = m_countdown;
			Monitor.Exit(m_lock);
			if (cd <= 0)
			{
				CallbackWrapper cb = new CallbackWrapper(this);
				cb.DoOnRead = true;
				cb.StringData = null;
				m_marshal_event(cb);
			}
		}

		/// <summary>
		/// Each SerialComm value is a name whose first three characters are skipped before the
		/// leading digits are parsed; "COM12" gives 12. Values that give 0 or throw are skipped.
		/// </summary>
		private static byte[] m_port_list_xp()
		{
			RegKey k = new RegKey((uint)RootKeys.LocalMachine);
			RegKey ks = k.OpenSubKey("Hardware\\DeviceMap\\SerialComm", true);
			if (ks == null)
			{
				k.Dispose();
				return (new byte[0]);
			}
			string[] vn = ks.GetValueNames();
			int len = vn.Length;
			ArrayList al = new ArrayList();
			string s = null;
			object obj = null;
			byte b = 0;

			for (int i = 0; i < len; i++)
			{
				obj = ks.GetValue(vn[i]);
				if (obj != null)
				{
					try
					{
						s = obj.ToString();
						// Names shorter than three characters throw here and are skipped by the
						// empty catch.
						s = s.Substring(3);
						b = (byte)m_string_to_int(s);
						if (b != 0)
							al.Add(b);
					}
					catch
					{}
				}
			}
			al.Sort();
			byte[] ret = (byte[])al.ToArray(typeof(byte));
			k.Dispose();
			ks.Dispose();
			return ret;
		}
	
		/// <summary>
		/// Scans the Name value of each Drivers\Active subkey and keeps those starting with COM in
		/// any case. Only the single character after COM is parsed, so "COM1:" gives 1; unlike the
		/// XP branch, a 0 result is kept.
		/// </summary>
		private static byte[] m_port_list_ce()
		{
			RegKey rkey = new RegKey((uint)RootKeys.LocalMachine);
			RegKey key = rkey.OpenSubKey(@"Drivers\Active", true);
			if (key == null)
			{
				rkey.Dispose();
				return (new byte[0]);
			}

			string[] sks = key.GetSubKeyNames();
			ArrayList ports = new ArrayList();
			RegKey o = null;
			string val = null;
			object obj = null;
			byte b = 0;
			for (int i = 0; i < sks.Length; i++)
			{
				o = key.OpenSubKey(sks[i], true);
				obj = o != null ? o.GetValue("Name") : null;
				val = obj != null ? obj.ToString() : null;
				if (val != null)
				{
					try
					{
						if (val.Substring(0,3).ToUpper() == "COM")
						{
							val = val.Substring(3,1);
							b = (byte)m_string_to_int(val);
							ports.Add(b);
						}
					}
					catch
					{}
				}
				if (o != null)
					o.Dispose();
			}
			ports.Sort();
			byte[] b0 = (byte[])ports.ToArray(typeof(byte));
			rkey.Dispose();
			key.Dispose();
			return b0;
		}

		/// <summary>
		/// Parses leading decimal digits and stops at the first non-digit; "12:" gives 12, and
		/// null, empty or a non-digit start gives 0. No sign is handled.
		/// </summary>
		private static int m_string_to_int(string s)
		{
			if (s == null)
				return 0;
			int ret = 0;
			int len = s.Length;
			if (len > 0)
			{
				char[] c = s.ToCharArray();
				char cc;
				for (int i = 0; i < len; i++)
				{
					cc = c[i];
					if (	(cc < '0') ||
							(cc > '9') )
						break;
					ret *= 10;
					ret += cc - '0';
				}
			}
			return ret;
		}

		/// <summary>
		/// Every error is a plain Exception carrying only the message.
		/// </summary>
		private void m_throw(string msg)
		{
			throw new Exception(msg);
		}
		#endregion
	}

}

/*
 * Wraps a native virtual serial port held as an integer handle. Each property and method forwards
 * to a desktop or Windows CE export chosen through Win32.Platform, and native errors become
 * exceptions through the Error built in the constructor. Data is either polled with DataFromPort
 * and PortStatus or pushed through three events. The events are raised by a reader thread that the
 * Created setter starts, and are marshalled onto the Parent control's thread when one is set. The
 * handle is freed by Dispose or by the last reader thread, coordinated through m_readers under
 * lock(this). License keeps static flags that creating a port checks.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SerialNET
{

  /// <summary>
  /// Represents a virtual communications port.
  /// </summary>
  public class VPort
  {
    [DllImport("SerialXP", EntryPoint="VPort_New")]
    private static extern int VPort_New_XP();

    [DllImport("SerialCE", EntryPoint="VPort_New")]
    private static extern int VPort_New_CE();

    [DllImport("SerialXP", EntryPoint="VPort_Delete")]
    private static extern void VPort_Delete_XP(int handle);
 
    [DllImport("SerialCE", EntryPoint="VPort_Delete")]
    private static extern void VPort_Delete_CE(int handle);

    [DllImport("SerialXP", EntryPoint="VPort_GetErrHandle")]
    private static extern int VPort_GetErrHandle_XP(int handle);

    [DllImport("SerialCE", EntryPoint="VPort_GetErrHandle")]
    private static extern int VPort_GetErrHandle_CE(int handle);

    [DllImport("SerialXP", EntryPoint="VPort_DataToPort", CharSet=CharSet.Unicode)]
    private static extern int VPort_DataToPort_XP(int handle, String Data);

    [DllImport("SerialCE", EntryPoint="VPort_DataToPort", CharSet=CharSet.Unicode)]
    private static extern int VPort_DataToPort_CE(int handle, String Data);

    [DllImport("SerialXP", EntryPoint="VPort_DataFromPort", CharSet=CharSet.Unicode)]
    private static extern void VPort_DataFromPort_XP(int handle,
      int BufferSize, int Timeout, ref IntPtr Data);

    [DllImport("SerialCE", EntryPoint="VPort_DataFromPort", CharSet=CharSet.Unicode)]
    private static extern void VPort_DataFromPort_CE(int handle,
      int BufferSize, int Timeout, ref IntPtr Data);

    [DllImport("SerialXP", EntryPoint="VPort_DataFromPort2", CharSet=CharSet.Unicode)]
    private static extern void VPort_DataFromPort2_XP(int handle,
      String StartTrigger, String EndTrigger, int Timeout, ref IntPtr Data);

    [DllImport("SerialCE", EntryPoint="VPort_DataFromPort2", CharSet=CharSet.Unicode)]
    private static extern void VPort_DataFromPort2_CE(int handle,
      String StartTrigger, String EndTrigger, int Timeout, ref IntPtr Data);

    [DllImport("SerialXP", EntryPoint="VPort_DataFromPort3", CharSet=CharSet.Unicode)]
    private static extern void VPort_DataFromPort3_XP(int handle,
     ref IntPtr Data);

    [DllImport("SerialCE", EntryPoint="VPort_DataFromPort3", CharSet=CharSet.Unicode)]
    private static extern void VPort_DataFromPort3_CE(int handle,
     ref IntPtr Data);

    [DllImport("SerialXP", EntryPoint="VPort_GetStartTrigger", CharSet=CharSet.Unicode)]
    private static extern void VPort_GetStartTrigger_XP(int handle, ref IntPtr Trigger);

    [DllImport("SerialCE", EntryPoint="VPort_GetStartTrigger", CharSet=CharSet.Unicode)]
    private static extern void VPort_GetStartTrigger_CE(int handle, ref IntPtr Trigger);

    [DllImport("SerialXP", EntryPoint="VPort_SetStartTrigger", CharSet=CharSet.Unicode)]
    private static extern void VPort_SetStartTrigger_XP(int handle, String Trigger);

    [DllImport("SerialCE", EntryPoint="VPort_SetStartTrigger", CharSet=CharSet.Unicode)]
    private static extern void VPort_SetStartTrigger_CE(int handle, String Trigger);

    [DllImport("SerialXP", EntryPoint="VPort_GetEndTrigger", CharSet=CharSet.Unicode)]
    private static extern void VPort_GetEndTrigger_XP(int handle, ref IntPtr Trigger);

    [DllImport("SerialCE", EntryPoint = "VPort_GetEndTrigger", CharSet = CharSet.Unicode)]
    private static extern void VPort_GetEndTrigger_CE(int handle, ref IntPtr Trigger);

    [DllImport("SerialXP", EntryPoint="VPort_SetEndTrigger", CharSet=CharSet.Unicode)]
    private static extern void VPort_SetEndTrigger_XP(int handle, String Trigger);

    [DllImport("SerialCE", EntryPoint = "VPort_SetEndTrigger", CharSet = CharSet.Unicode)]
    private static extern void VPort_SetEndTrigger_CE(int handle, String Trigger);

    [DllImport("SerialXP", EntryPoint="VPort_GetBufferSize")]
    private static extern int VPort_GetBufferSize_XP(int handle);

    [DllImport("SerialCE", EntryPoint="VPort_GetBufferSize")]
    private static extern int VPort_GetBufferSize_CE(int handle);

    [DllImport("SerialXP", EntryPoint="VPort_SetBufferSize")]
    private static extern void VPort_SetBufferSize_XP(int handle, int BufferSize);

    [DllImport("SerialCE", EntryPoint="VPort_SetBufferSize")]
    private static extern void VPort_SetBufferSize_CE(int handle, int BufferSize);

    [DllImport("SerialXP", EntryPoint="VPort_GetTimeout")]
    private static extern int VPort_GetTimeout_XP(int handle);

    [DllImport("SerialCE", EntryPoint="VPort_GetTimeout")]
    private static extern int VPort_GetTimeout_CE(int handle);

    [DllImport("SerialXP", EntryPoint="VPort_SetTimeout")]
    private static extern void VPort_SetTimeout_XP(int handle, int Timeout);

    [DllImport("SerialCE", EntryPoint="VPort_SetTimeout")]
    private static extern void VPort_SetTimeout_CE(int handle, int Timeout);

    [DllImport("SerialXP", EntryPoint="VPort_GetComPort")]
    private static extern int VPort_GetComPort_XP(int handle);

    [DllImport("SerialCE", EntryPoint="VPort_GetComPort")]
    private static extern int VPort_GetComPort_CE(int handle);

    [DllImport("SerialXP", EntryPoint="VPort_SetComPort")]
    private static extern void VPort_SetComPort_XP(int handle, int ComPort);

    [DllImport("SerialCE", EntryPoint="VPort_SetComPort")]
    private static extern void VPort_SetComPort_CE(int handle, int ComPort);

    [DllImport("SerialXP", EntryPoint="VPort_GetCreated")]
    private static extern int VPort_GetCreated_XP(int handle);

    [DllImport("SerialCE", EntryPoint="VPort_GetCreated")]
    private static extern int VPort_GetCreated_CE(int handle);

    [DllImport("SerialXP", EntryPoint="VPort_SetCreated")]
    private static extern void VPort_SetCreated_XP(int handle, int Created);

    [DllImport("SerialCE", EntryPoint="VPort_SetCreated")]
    private static extern void VPort_SetCreated_CE(int handle, int Created);

    [DllImport("SerialXP", EntryPoint="VPort_EscapeZeros")]
    private static extern void VPort_EscapeZeros_XP(int handle);

    [DllImport("SerialCE", EntryPoint="VPort_EscapeZeros")]
    private static extern void VPort_EscapeZeros_CE(int handle);

    [DllImport("SerialXP", EntryPoint = "VPort_PortStatus")]
    private static extern int VPort_PortStatus_XP(int handle, int Status, int Timeout);

    [DllImport("SerialCE", EntryPoint = "VPort_PortStatus")]
    private static extern int VPort_PortStatus_CE(int handle, int Status, int Timeout);

    /// <summary>
    /// Initiates a new Virtual Port.
    /// </summary>
    public VPort()
    {
      // VPort_New is the first native call, so a library that cannot be loaded surfaces here.
      // Marking the instance disposed makes the finalizer's Dispose a no-op instead of deleting a
      // handle that was never assigned.
      try
      {
        VPort_New();
      }
      catch(Exception)
      {
        m_disposed = true;
        throw new Exception("SerialTools is not properly installed. Visit serialtools.example for instructions on how to install it.");
      }
      // Zero escaping is switched on for every new port before any other setting. The error handle
      // is fetched once and reused by every later check.
      VPort_EscapeZeros();
      m_error = new Error(VPort_GetErrHandle());
    }

    /// <summary>
    /// VPort Destructor
    /// </summary>
    ~VPort()
    {
      // Runs only when Dispose was not called, because Dispose suppresses finalization.
      Dispose(false);
    }

    /// <summary>
    /// Releases the virtual port.
    /// </summary>
    public void Dispose()
    {
      // Suppressing finalization after the native cleanup keeps the finalizer from running the
      // same path a second time.
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Created is set to false first, which makes the reader thread's VPort_GetCreated checks fail
    /// so it leaves its loops. Under the lock, the handle is deleted only when no reader thread is
    /// counted; otherwise m_read_thread_func deletes it when the count reaches zero. The disposing
    /// flag is not consulted, so the finalizer does the same native work.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!m_disposed)
      {
        Created = false;
        lock (this)
        {
          m_disposed = true;
          if (m_readers == 0) //Else the last reader thread deletes it
            VPort_Delete();
        }
      }
      m_disposed = true;
    }

    private void m_check_disposed()
    {
      if(m_disposed)
        throw new ObjectDisposedException("VPort"); 
    }

    /// <summary>
    /// Represents the method that will handle the OnDataFromPort event.
    /// This event will fire when data is received on the virtual COM port.
    /// This event cannot be combined with the DataFromPort method
    /// </summary>
    public event OnDataFromPort OnDataFromPort;

    /// <summary>
    /// Represents the method that will handle the OnOpen event.
    /// This events will fire when another application opens this virtual COM port.
    /// This event cannot be combined with the PortStatus method.
    /// </summary>
    public event OnOpened OnOpened;

    /// <summary>
    /// Represents the method that will handle the OnClosed event.
    /// This event will fire when another application closes this virtual COM port.
    /// This event cannot be combined with the PortStatus method.
    /// </summary>
    public event OnClosed OnClosed;

    /// <summary>
    /// True when any of the three events has a handler. The polling methods refuse to run in that
    /// case, and the Created setter starts the reader thread only then.
    /// </summary>
    private bool m_events_used()
    {
      return ( (OnDataFromPort != null) || (OnOpened != null) || (OnClosed != null) );
    }

    private Error m_error;
    private bool m_disposed;

    /// <summary>
    /// Control whose thread receives events. When null, handlers run directly on the reader thread.
    /// </summary>
    private System.Windows.Forms.Control m_parent;
    private Thread m_read_thread;
    /// <summary>
    /// Number of running reader threads, changed only under lock(this). Dispose and the finishing
    /// thread both read it to decide which of them deletes the native handle.
    /// </summary>
    private int m_readers;

    /// <summary>
    /// Native port handle returned by VPort_New and passed to every native call.
    /// </summary>
    private int m_handle;

    /// <summary>
    /// Starts or creates the Virtual Port.
    /// </summary>
    public bool Created
    {
      get
      {
        m_check_disposed();
        bool val = VPort_GetCreated();
        m_error.m_check_err();
        return val;
      }
      set
      {
        m_check_disposed();
        // Only switching the port on requires the pro flag, and License.IsPro throws without it.
        // Switching it off needs no license.
        if (value)
          License.IsPro();
        VPort_SetCreated(value ? 1 : 0);
        m_error.m_check_err();

        // Handlers must be attached before Created is set to true, because the reader thread is
        // started only here and only if a handler exists at that moment. Each true assignment made
        // while handlers exist starts one more thread.
        if  (value && this.m_events_used())
        { //Create thread
          // The count is raised before Start. A Dispose running in between then sees a reader and
          // leaves deletion to the thread.
          lock (this)
            m_readers++;
          m_read_thread = new Thread(new ThreadStart(m_read_thread_func)); 
          m_read_thread.Start();
        }
      }
    }

    /// <summary>
    /// Gets or sets the communication port number of this Virtual Port. 
    /// </summary>
    public int ComPort
    {
      get
      {
        m_check_disposed();
        int val = VPort_GetComPort();
        m_error.m_check_err();
        return val;
      }
      set
      {
        m_check_disposed();
        VPort_SetComPort(value);
        m_error.m_check_err();
      }
    }

    /// <summary>
    /// Gets or sets the default start trigger. This property will no affect the
    /// OnDataFromPort event.
    /// </summary>
    public String StartTrigger
    {
      get
      {
        m_check_disposed();
        // The native call hands back a BSTR that this side copies into a managed string and then
        // frees with SysFreeString. A null pointer yields null, not an empty string.
        IntPtr BSTR = new IntPtr(0);
        VPort_GetStartTrigger(ref BSTR);
        m_error.m_check_err();
        String retval = (BSTR != IntPtr.Zero) ? Marshal.PtrToStringUni(BSTR) : null;
        if (BSTR != IntPtr.Zero)
          Win32.SysFreeString(BSTR);
        return retval;
      }
      set
      {
        m_check_disposed();
        VPort_SetStartTrigger(value);
        m_error.m_check_err();
      }
    }

    /// <summary>
    /// Gets or sets the default end trigger. This property will no affect the
    /// OnDataFromPort event.
    /// </summary>
    public String EndTrigger
    {
      get
      {
        m_check_disposed();
        // Same copy-and-free pattern as StartTrigger: a null pointer gives null, and otherwise the
        // BSTR is freed after copying.
        IntPtr BSTR = new IntPtr(0);
        VPort_GetEndTrigger(ref BSTR);
        m_error.m_check_err();
        String retval = (BSTR != IntPtr.Zero) ? Marshal.PtrToStringUni(BSTR) : null;
        if (BSTR != IntPtr.Zero)
          Win32.SysFreeString(BSTR);
        return retval;
      }
      set
      {
        m_check_disposed();
        VPort_SetEndTrigger(value);
        m_error.m_check_err();
      }
    }

    /// <summary>
    /// Gets or sets the default buffer size. The buffer size states how many chars the DataFromPort
    /// function at most will return.
    /// </summary>
    public int BufferSize
    {
      get
      {
        m_check_disposed();
        int val = VPort_GetBufferSize();
        m_error.m_check_err();
        return val;
      }
      set
      {
        m_check_disposed();
        VPort_SetBufferSize(value);
        m_error.m_check_err();
      }
    }

    /// <summary>
    /// Gets or sets the time (in milliseconds) that the DataFromPort function
    /// will wait after the start trigger of not receiving any char before returning
    /// only the data received.
    /// </summary>
    public int Timeout
    {
      get
      {
        m_check_disposed();
        int val = VPort_GetTimeout();
        m_error.m_check_err();
        return val;
      }
      set
      {
        m_check_disposed();
        VPort_SetTimeout(value);
        m_error.m_check_err();
      }
    }

    /// <summary>
    /// Gets or sets the parent of this VPort. The control set to the property will recieve events
    /// from Windows when OnDataFromPort events, OnOpenedevents or OnClientClose events are to be
    /// fired.
    /// This property must be set before the Virtual Port is created.
    /// </summary>
    public System.Windows.Forms.Control Parent
    {
      get
      {
        m_check_disposed();
        return m_parent;
      }
      set
      {
        m_check_disposed();
        // Compared against the native created state because the reader thread reads m_parent on
        // every dispatch once the port is created.
        if (VPort_GetCreated())
          throw new Exception("Parent cannot be set when virtual port is created!");
        m_parent = value;
      }
    }

    /// <summary>
    /// Reads data from the port once and then returns.
    /// </summary>
    public String DataFromPort(int BufferSize, int Timeout)
    {
      m_check_disposed();
      // Polling is refused whenever an event handler is attached, which matches the rule stated on
      // the events.
      if (this.m_events_used())
        throw new Exception("Events and DataFromPort() cannot be used at the same time");
      IntPtr BSTR = new IntPtr(0);
      // The arguments are passed for this call only. The result BSTR is copied and then freed, and
      // a null pointer is returned as null.
      VPort_DataFromPort(BufferSize, Timeout, ref BSTR);
      m_error.m_check_err();       
      String retval = (BSTR != IntPtr.Zero) ? Marshal.PtrToStringUni(BSTR) : null;
      if (BSTR != IntPtr.Zero)
        Win32.SysFreeString(BSTR);
      return retval;
    }

    /// <summary>
    /// Reads data from the port. 
    /// Triggers can be set, this means that the DataFromPort function will only
    /// return data that recieved between the start and end trigger.
    /// </summary>
    public String DataFromPort(String StartTrigger, String EndTrigger, int Timeout)
    {
      m_check_disposed();
      if (this.m_events_used())
        throw new Exception("Events and DataFromPort() cannot be used at the same time");
      IntPtr BSTR = new IntPtr(0);
      // Sends its own trigger arguments rather than reading the StartTrigger and EndTrigger
      // properties. The result is copied and freed the same way as in the other overload.
      VPort_DataFromPort2(StartTrigger, EndTrigger, Timeout, ref BSTR);
      m_error.m_check_err();
      String retval = (BSTR != IntPtr.Zero) ? Marshal.PtrToStringUni(BSTR) : null;
      if (BSTR != IntPtr.Zero)
        Win32.SysFreeString(BSTR);
      return retval;
    }

    /// <summary>
    /// Writes a string to the virtual port.
    /// </summary>
    public int DataToPort(String Data)
    {
      m_check_disposed();
      // Returns the native call's integer result unchanged once the error check passes.
      int outval = VPort_DataToPort(Data);
      m_error.m_check_err();
      return outval;
    }
     
    /// <summary>
    /// Returns true if another application has this port open. The method will wait for <c>Timeout</c> milliseconds 
    /// for a status change before returning. If <c>Timeout</c> is 0, the method will return immediately with the
    /// current value.
    /// </summary>
    public bool PortStatus(bool Status, int Timeout)
    {
      m_check_disposed();
      if (this.m_events_used())
        throw new Exception("Events and PortStatus() cannot be used at the same time");
      // Status is sent as 1 or 0. The result is true only when the native call returns exactly 1,
      // so any other value reads as false.
      bool retval = VPort_PortStatus(Status, Timeout);
      m_error.m_check_err();
      return retval;
    }

    /// <summary>
    /// Body of the reader thread. It alternates between waiting for another application to open the
    /// port and reading while the port stays open, raising OnOpened, OnDataFromPort and OnClosed
    /// through m_dispatch. It returns once the port is no longer created, which is checked after
    /// each wait and after each read. The native error object is not consulted here.
    /// </summary>
    private void m_read_func()
    {
      bool loop = false;
      IntPtr BSTR = new IntPtr(0);
      String txt = null;
      VCallbackWrapper wrapper = null;
      bool PortOpen = false;

      while (true)
      {
        // Each PortStatus call waits up to one second for an open. A created but unopened port is
        // therefore re-checked for shutdown about once per second.
        while (!VPort_PortStatus(true, 1000)) //Wait for port to be opened
          if (!VPort_GetCreated())
            return;

        // The status loop can also end because the port opened. Created is checked again so that
        // OnOpened is not raised for a port that was just switched off.
        if (!VPort_GetCreated())
          return;

        if (OnOpened != null)
        { //Report open
          wrapper = new VCallbackWrapper(this);
          wrapper.DoOnOpened = true;
          m_dispatch(wrapper);
        }

        loop = true;

        while (loop)
        { //Port open, try read

          BSTR = new IntPtr(0);
          // Uses the port's default settings. The result is copied into txt and the BSTR freed
          // before any further native call.
          VPort_DataFromPort3(ref BSTR);
          txt = (BSTR != IntPtr.Zero) ? Marshal.PtrToStringUni(BSTR) : null;
          if (BSTR != IntPtr.Zero)
            Win32.SysFreeString(BSTR);

          // If the port was switched off during the read, the thread ends without raising an event
          // for txt.
          if (VPort_GetCreated())
          { //Virtuall port still there, send data

            // A 1 ms status check tells a close apart from ordinary data. On a close, txt from
            // this read is dropped and the outer loop goes back to waiting for the next open.
            PortOpen = VPort_PortStatus(true, 1); //See if port is still open

            if (!PortOpen)
            {
              loop = false;

              if (OnClosed != null)
              { //Report closed
                wrapper = new VCallbackWrapper(this);
                wrapper.DoOnClosed = true;
                m_dispatch(wrapper);
              }
            }
            else if (OnDataFromPort != null)
            {
              // txt is null when the native read returned no string, and the handler receives it
              // as it is.
              wrapper = new VCallbackWrapper(this);
              wrapper.StringData = txt;
              wrapper.DoOnDataFromPort = true;
              m_dispatch(wrapper);
            }
          }
          else
          {
            return;
          }
        }
      }
    }

    /// <summary>
    /// Decrements the reader count under the same lock that Dispose takes. If Dispose ran while
    /// this thread was reading, it skipped VPort_Delete, so the last thread to finish deletes the
    /// handle here.
    /// </summary>
    private void m_read_thread_func()
    {
      m_read_func();
      lock (this)
        if ((--m_readers == 0) && m_disposed) //Disposed while reading
          VPort_Delete();
    }

    /// <summary>
    /// With a Parent, Control.Invoke runs wrapper.ChangeToMainThread on the control's thread and
    /// blocks the reader until it returns. Sleep(0) then yields the rest of the time slice. Without
    /// a Parent, the handler runs on the reader thread.
    /// </summary>
    private void m_dispatch(VCallbackWrapper wrapper)
    { //Dispatches event information to the user     
      if (m_parent != null)
      {
        m_parent.Invoke(new EventHandler(wrapper.ChangeToMainThread));
        Thread.Sleep(0);
      }
      else
        this.DoEvent(wrapper);
    }
    
    /// <summary>
    /// Re-checks the created state because a marshalled call can run after the port was switched
    /// off. It then raises exactly one event, preferring opened over closed over data if several
    /// flags are set.
    /// </summary>
    internal void DoEvent(VCallbackWrapper callback)
    { //Dispatches event information to the user   
      if (!VPort_GetCreated())
        return;
      if (callback.DoOnOpened)
        OnOpened();
      else if (callback.DoOnClosed)
        OnClosed();
      else if (callback.DoOnDataFromPort)
        OnDataFromPort(callback.StringData);
    }

    /// <summary>
    /// Stores the handle for all later calls. A failure to load the native library propagates to
    /// the constructor, which reports it.
    /// </summary>
    private void VPort_New()
    {
      if (Win32.Platform == Platform.WinCE)
        m_handle = VPort_New_CE();
      else
        m_handle = VPort_New_XP();
    }

    private void VPort_Delete()
    {
      if (Win32.Platform == Platform.WinCE)
        VPort_Delete_CE(m_handle);
      else
        VPort_Delete_XP(m_handle);
    }

    private int VPort_GetErrHandle()
    {
      if (Win32.Platform == Platform.WinCE)
        return VPort_GetErrHandle_CE(m_handle);
      else
        return VPort_GetErrHandle_XP(m_handle);
    }

    private int VPort_DataToPort(String Data)
    {
      if (Win32.Platform == Platform.WinCE)
        return VPort_DataToPort_CE(m_handle, Data);
      else
        return VPort_DataToPort_XP(m_handle, Data);
    }

    private void VPort_DataFromPort(int BufferSize, int Timeout, ref IntPtr Data)
    {
      if (Win32.Platform == Platform.WinCE)
        VPort_DataFromPort_CE(m_handle, BufferSize, Timeout, ref Data);
      else
        VPort_DataFromPort_XP(m_handle, BufferSize, Timeout, ref Data);
    }

    private void VPort_DataFromPort2(String StartTrigger, String EndTrigger, int Timeout, ref IntPtr Data)
    {
      if (Win32.Platform == Platform.WinCE)
        VPort_DataFromPort2_CE(m_handle, StartTrigger, EndTrigger, Timeout, ref Data);
      else
        VPort_DataFromPort2_XP(m_handle, StartTrigger, EndTrigger, Timeout, ref Data);
    }

    private void VPort_DataFromPort3(ref IntPtr Data)
    {
      if (Win32.Platform == Platform.WinCE)
        VPort_DataFromPort3_CE(m_handle, ref Data);
      else
        VPort_DataFromPort3_XP(m_handle, ref Data);
    }

    private void VPort_GetStartTrigger(ref IntPtr Trigger)
    {
      if (Win32.Platform == Platform.WinCE)
        VPort_GetStartTrigger_CE(m_handle, ref Trigger);
      else
        VPort_GetStartTrigger_XP(m_handle, ref Trigger);
    }

    private void VPort_SetStartTrigger(String Trigger)
    {
      if (Win32.Platform == Platform.WinCE)
        VPort_SetStartTrigger_CE(m_handle, Trigger);
      else
        VPort_SetStartTrigger_XP(m_handle, Trigger);
    }

    private void VPort_GetEndTrigger(ref IntPtr Trigger)
    {
      if (Win32.Platform == Platform.WinCE)
        VPort_GetEndTrigger_CE(m_handle, ref Trigger);
      else
        VPort_GetEndTrigger_XP(m_handle, ref Trigger);
    }

    private void VPort_SetEndTrigger(String Trigger)
    {
      if (Win32.Platform == Platform.WinCE)
        VPort_SetEndTrigger_CE(m_handle, Trigger);
      else
        VPort_SetEndTrigger_XP(m_handle, Trigger);
    }

    private int VPort_GetBufferSize()
    {
      if (Win32.Platform == Platform.WinCE)
        return VPort_GetBufferSize_CE(m_handle);
      else
        return VPort_GetBufferSize_XP(m_handle);
    }

    private void VPort_SetBufferSize(int BufferSize)
    {
      if (Win32.Platform == Platform.WinCE)
        VPort_SetBufferSize_CE(m_handle, BufferSize);
      else
        VPort_SetBufferSize_XP(m_handle, BufferSize);
    }

    private int VPort_GetTimeout()
    {
      if (Win32.Platform == Platform.WinCE)
        return VPort_GetTimeout_CE(m_handle);
      else
        return VPort_GetTimeout_XP(m_handle);
    }

    private void VPort_SetTimeout(int Timeout)
    {
      if (Win32.Platform == Platform.WinCE)
        VPort_SetTimeout_CE(m_handle, Timeout);
      else
        VPort_SetTimeout_XP(m_handle, Timeout);
    }

    private int VPort_GetComPort()
    {
      if (Win32.Platform == Platform.WinCE)
        return VPort_GetComPort_CE(m_handle);
      else
        return VPort_GetComPort_XP(m_handle);
    }

    private void VPort_SetComPort(int ComPort)
    {
      if (Win32.Platform == Platform.WinCE)
        VPort_SetComPort_CE(m_handle, ComPort);
      else
        VPort_SetComPort_XP(m_handle, ComPort);
    }

    /// <summary>
    /// The native export returns an int, and any nonzero value counts as created.
    /// </summary>
    private bool VPort_GetCreated()
    {
      if (Win32.Platform == Platform.WinCE)
        return VPort_GetCreated_CE(m_handle) != 0;
      else
        return VPort_GetCreated_XP(m_handle) != 0;
    }

    private void VPort_SetCreated(int Created)
    {
      if (Win32.Platform == Platform.WinCE)
        VPort_SetCreated_CE(m_handle, Created);
      else
        VPort_SetCreated_XP(m_handle, Created);
    }
    
    private void VPort_EscapeZeros()
    {
      if (Win32.Platform == Platform.WinCE)
        VPort_EscapeZeros_CE(m_handle);
      else
        VPort_EscapeZeros_XP(m_handle);
    }

    /// <summary>
    /// Status crosses as 1 or 0, and only a native result of exactly 1 maps to true.
    /// </summary>
    private bool VPort_PortStatus(bool Status, int Timeout)
    {
      if (Win32.Platform == Platform.WinCE)
        return (VPort_PortStatus_CE(m_handle, Status ? 1 : 0, Timeout) == 1);
      else
        return (VPort_PortStatus_XP(m_handle, Status ? 1 : 0, Timeout) == 1);
    }

  }

  ///<summary>
  ///Holds license information for use with SerialTools.
  ///</summary>
  public class License
  {
    ///<summary>
    ///Holds license information for use with SerialTools.
    ///</summary>
    public License()
    {
    }

    /// <summary>
    /// Level codes passed to m_test_key. They select which key table is used and which payload
    /// checks apply.
    /// </summary>
    private const int TRIAL_KEY = 0;
    private const int STANDARD_KEY = 1;
    private const int PRO_KEY = 2;

    /// <summary>
    /// Process-wide flags shared by every License and VPort instance. SetPro sets both flags, while
    /// SetStandard sets standard and clears pro.
    /// </summary>
    private static bool m_pro;
    private static bool m_standard;

    ///<summary>
    ///Set this property to tell SerialTools of any available license keys. 
    ///</summary>
    public String LicenseKey
    {
      // Tries the levels from pro down to trial and stops at the first that passes. Only when all
      // three fail is the last exception, from the trial check, rethrown. A passing trial key
      // grants the pro flag.
      set
      { //Validate key      
        bool error = true;
        Exception err = null;

        if (error)
        {
          try { m_test_key(value, PRO_KEY); SetPro(); error = false; }
          catch(Exception e) {err = e;}
        }

        if (error)
        {
          try { m_test_key(value, STANDARD_KEY); SetStandard(); error = false; }
          catch(Exception e) {err = e;}
        }

        if (error)
        {
          try { m_test_key(value, TRIAL_KEY); SetPro(); error = false; }
          catch(Exception e) {err = e;}
        }

        if (error)
          throw err;     
      }
    }

    internal static void IsPro()
    {
      if (!m_pro)
        throw new Exception("Not a SerialTools Pro license");
    }

    internal static void SetPro()
    {
      m_pro = true;
      m_standard = true;
    }

    internal static void IsStandard()
    {
      if (!m_standard)
        throw new Exception("You need at least a SerialTools Standard License");
    }

    private void SetStandard()
    {
      m_standard = true;
      m_pro = false;
    }

    /// <summary>
    /// Once any key has passed, later calls return at once. After the first success every level
    /// test succeeds, so the first, pro, check wins in LicenseKey.
    /// </summary>
    private void m_test_key(String key, int level)
    { //Test license key
      if (m_license_key_valid)
        return;

      bool error = false;

      byte[] SP_KEY_STANDARD = new byte[32];

      byte[] SP_KEY_PRO = new byte[32];

      byte[] SP_KEY_CE_STANDARD = new byte[32];

      byte[] SP_KEY_960_S = new byte[32];

      byte[] SP_KEY;

      // The table is chosen by platform and by whether the level is PRO_KEY. Standard and trial
      // checks on the same platform share one table.
      if (Win32.Platform == Platform.WinCE)
      {
        if (level == PRO_KEY)
          SP_KEY = SP_KEY_CE_STANDARD;
        else
          SP_KEY = SP_KEY_STANDARD;
      }
      else
      {
        if (level == PRO_KEY)
          SP_KEY = SP_KEY_960_S;
        else
          SP_KEY = SP_KEY_PRO;
      }

      DateTime dt = DateTime.Now;
      // Dates are flattened to an approximate day count with 365-day years and 30-day months, e.g.
      // year 10, month 2, day 3 gives 3650 + 60 + 3 = 3713. Only comparisons between such counts
      // are used.
      int newdate = dt.Year * 365 + dt.Month * 30 + dt.Day;
      // A key has 36 characters. The first 32 decode to the payload and the last 4 decode to a
      // decimal checksum.
      if (key.Length != 36)
        error = true; 
      else
      {
        byte[] encoded = new byte[key.Length];
        short i;
        byte b;
        int sum = 0;
        char[] cc = key.ToCharArray();
          
        for (i = 0; i < key.Length; i++)
        {
          // Each character is shifted by the table byte at the same position. Positions 32 to 35
          // wrap around to table bytes 0 to 3 through the modulo.
          b = m_de_byte((byte)cc[i], SP_KEY[i % SP_KEY.Length]);
          encoded[i] = b;
          // Only the 32 payload bytes contribute, each counted as its value minus 33. The sum must
          // equal the four decoded digits at positions 32 to 35 read as a decimal number.
          if (i < 32)
            sum += (b - 33);
        }

        if (sum == m_array_to_short(encoded, 32, 4))
        { //Checksum valid
          // A payload starting with '1' (49) passes for pro or standard checks. Anything else
          // passes only as a trial check on a payload that starts with '0' (48) and whose date is
          // not earlier than today.
          if ( (encoded[0] != 49) || (!( (level == PRO_KEY) || (level == STANDARD_KEY) )) )
          {
            if ( (encoded[0] == 48) && (level == TRIAL_KEY) )
            {
              // Payload digits 1-4, 5-6 and 7-8 hold year, month and day. They are flattened the
              // same way as today's date, and the key is rejected once that count is smaller.
              short license_date_year = m_array_to_short(encoded, 1, 4);
              short license_date_month = m_array_to_short(encoded, 5, 2);
              short license_date_day = m_array_to_short(encoded, 7, 2);
              int license_date = license_date_year * 365 + license_date_month * 30 + license_date_day;         
              if (license_date < newdate)
                error = true;
            }
            else
              error = true;
          }
        }
        else
          error = true;
      }

      if (error)
        throw new Exception("License key is invalid. Please visit http://serialtools.example");

      m_license_key_valid = true;
      // Keeps a static reference to the instance that passed, so it stays reachable after the
      // caller drops it.
      m_unload_stopper = this;
    }

    private static bool m_license_key_valid;
    private static License m_unload_stopper;

    /// <summary>
    /// Maps the character to an index from 0 to 61 (digits 0-9, upper case 10-35, lower case 36-61,
    /// anything else 0), adds the key byte modulo 62 and maps back to a character. E.g. 'A' (index
    /// 10) with key 5 gives index 15, which is 'F' (70).
    /// </summary>
    private byte m_de_byte(byte encrypted, byte key)
    {
      int result = 0;
      int tmp = encrypted;
      if ((tmp >= 48) && (tmp <= 57)) 
        tmp -= 48;
      else if ((tmp >= 65) && (tmp <= 90))
        tmp = tmp - 65 + 10;
      else if ((tmp >= 97) && (tmp <= 122))
        tmp = tmp - 97 + 10 + 26;
      else 
        tmp = 0;

      tmp = (tmp + key) % 62;

      if ((tmp >= 0) && (tmp <= 9))
        result = tmp + 48;
      else if ((tmp >= 10) && (tmp <= 35))
        result = tmp + 65 - 10;
      else if ((tmp >= 36) && (tmp <= 61))
        result = tmp + 97 - 36;
      return (byte)result;
    }

    /// <summary>
    /// Reads len ASCII digit bytes from start as a decimal number, e.g. '4','7','0','1' gives 4000
    /// + 700 + 0 + 1 = 4701. Only lengths 4 and 2 are handled, and any other length gives 0.
    /// Non-digit bytes are not rejected; they add their offset from 48 at their place value.
    /// </summary>
    private short m_array_to_short(byte[] arr, short start, short len)
    {
      int final = 0;

      if (len == 4)
      {
        final += (arr[start] - 48) * 1000;
        final += (arr[start + 1] - 48) * 100;
        final += (arr[start + 2] - 48) * 10;
        final += (arr[start + 3] - 48);
      }

      if (len == 2)
      {
        final += (arr[start] - 48) * 10;
        final += (arr[start + 1] - 48);
      }

      return ((short)final);
    }
  
  }

}

/*
 * Turns the error state that the native serial library keeps behind an integer handle into managed
 * exceptions. The static helpers choose the Windows CE or desktop export at each call through
 * Win32.Platform. m_check_err reads the error number and, when it is nonzero, fetches the
 * description and throws.
 */
using System;
using System.Runtime.InteropServices;

namespace SerialNET
{

  class Error
  {
    [DllImport("SerialXP.dll", EntryPoint="Error_ErrNum")]
    private static extern short Error_ErrNum_XP(int handle);

    [DllImport("SerialCE.dll", EntryPoint="Error_ErrNum")]
    private static extern short Error_ErrNum_CE(int handle);

    [DllImport("SerialXP.dll", EntryPoint="Error_ErrDesc")]
    private static extern void Error_ErrDesc_XP(int handle, ref IntPtr msg);

    [DllImport("SerialCE.dll", EntryPoint="Error_ErrDesc")]
    private static extern void Error_ErrDesc_CE(int handle, ref IntPtr msg);

    /// <summary>
    /// Handle of the native error object, supplied by the owning port; this class only passes it
    /// back to the native calls.
    /// </summary>
    private int m_error_handle;

    internal Error(int handle)
    {
      m_error_handle = handle;
    }
    
    internal void m_check_err()
    {
      // Zero means no error is pending. Any other value becomes the bracketed prefix of the
      // message, e.g. 5 gives "[5] " followed by the native description.
      short ErrNum = Error_ErrNum(m_error_handle);
      if (ErrNum != 0)
      {
        IntPtr BSTR = new IntPtr(0);
        Error_ErrDesc(m_error_handle, ref BSTR);
        string desc = Marshal.PtrToStringUni(BSTR);   
        throw new Exception("[" + ErrNum.ToString() + "] " + desc);
      }
    }

    private static short Error_ErrNum(int handle)
    {
      if (Win32.Platform == Platform.WinCE)
        return Error_ErrNum_CE(handle);
      else
        return Error_ErrNum_XP(handle);
    }

    private static void Error_ErrDesc(int handle, ref IntPtr msg)
    {
      if (Win32.Platform == Platform.WinCE)
        Error_ErrDesc_CE(handle, ref msg);
      else
        Error_ErrDesc_XP(handle, ref msg);
    }

  }

}

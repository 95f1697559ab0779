/*
 * Declares the public callback signatures for received data, modem line changes, writes, open,
 * close and forced close. It also holds the public line-setting enumerations and internal
 * enumerations for the host platform and the registry root keys.
 */
using System;
using System.Windows.Forms;

namespace SerialNET {
    public delegate void OnRead(string Data);
    public delegate void OnCTS(bool State);
    public delegate void OnDSR(bool State);
    public delegate void OnRI(bool State);
    public delegate void OnDCD(bool State);
    public delegate void OnWritten(int BytesWritten);
    public delegate void OnOpened();
    public delegate void OnClosed();
    public delegate void OnForceClose(int ErrorCode);
    public delegate void OnDataFromPort(string Data);

    /// <summary>
    /// The ordinals run in the same order as the DCB Parity and StopBits byte codes, 0-4 and 0-2.
    /// </summary>
    public enum Parity {No,Odd,Even,Mark,Space};
    public enum StopBits {One,OneAndOneHalf,Two};
    [Flags]
    public enum Handshake {None=0,RTS=1,DTR=2,XonXoff=4};

    internal enum Platform
    {
        None = 0,	// nothing specified
        WinXP = 1,	// XP or above
        WinCE = 2,	// Windows CE
    }

    internal enum RootKeys : uint
    {
        ClassesRoot = 0x80000000,
        CurrentUser = 0x80000001,
        LocalMachine = 0x80000002,
        Users = 0x80000003
    }
}

// Stand-in for the VISA I/O library's C# binding (visa32): the VISA library is not on these
// machines. It holds only the members that VisaInstrument calls and does the real I/O over TCP
// for resources of the form TCPIP[board]::host::port::SOCKET.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Imitates the VISA calls over TCP sockets. Handles index a static session table, viOpen needs a
/// handle from viOpenDefaultRM, and each socket session queues received bytes for the read calls.
/// </summary>
static class visa32
{
    /// <summary>
    /// These status and attribute numbers are this stub's own; the real library gives them other
    /// values, so only the names carry over.
    /// </summary>
    public const int VI_SUCCESS = 0;
    public const int VI_ERROR_INV_OBJECT = -1;
    public const int VI_ERROR_RSRC_NFOUND = -2;
    public const int VI_ERROR_TMO = -3;
    public const int VI_ERROR_CONN_LOST = -4;
    public const int VI_ERROR_NSUP_ATTR = -5;
    public const int VI_ERROR_INV_FMT = -6;

    public const int VI_NULL = 0;
    public const int VI_FALSE = 0;
    public const int VI_TRUE = 1;
    public const int VI_FLUSH_ON_ACCESS = 1;
    public const short VI_READ_BUF = 1;
    public const short VI_WRITE_BUF = 2;

    public const short VI_INTF_GPIB = 1;
    public const short VI_INTF_TCPIP = 2;
    public const short VI_INTF_USB = 3;

    public const int VI_ATTR_INTF_TYPE = 1;
    public const int VI_ATTR_TMO_VALUE = 2;
    public const int VI_ATTR_TERMCHAR = 3;
    public const int VI_ATTR_TERMCHAR_EN = 4;
    public const int VI_ATTR_TCPIP_NODELAY = 5;
    public const int VI_ATTR_WR_BUF_OPER_MODE = 6;
    public const int VI_ATTR_RD_BUF_OPER_MODE = 7;

    // One open handle: the socket (none for the resource manager), its attributes and the bytes
    // received but not yet read.
    private class Session
    {
        public Socket m_socket;
        public Dictionary<int, int> m_attributes = new Dictionary<int, int>();
        public Queue<byte> m_input = new Queue<byte>();
    }

    private static Dictionary<int, Session> m_sessions = new Dictionary<int, Session>();
    private static int m_nLastHandle;

    // The open socket session behind a handle, or null for the resource manager or an unknown
    // handle.
    private static Session SocketSession(int vi)
    {
        return m_sessions.TryGetValue(vi, out Session session) && session.m_socket != null ? session : null;
    }

    public static int viOpenDefaultRM(out int vi)
    {
        vi = ++m_nLastHandle;
        m_sessions[vi] = new Session();
        return VI_SUCCESS;
    }

    public static int viOpen(int sesn, string strResource, int nMode, int nTimeout, out int vi)
    {
        vi = 0;
        // Only TCPIP SOCKET resources open here, and nMode and nTimeout are ignored; the real
        // library also opens INSTR, GPIB and USB resources.
        Match match = Regex.Match(strResource, @"^TCPIP\d*::([^:]+)::(\d+)::SOCKET$", RegexOptions.IgnoreCase);
        if (!m_sessions.ContainsKey(sesn) || !match.Success)
            return VI_ERROR_RSRC_NFOUND;

        Session session = new Session();
        session.m_socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            session.m_socket.Connect(match.Groups[1].Value, int.Parse(match.Groups[2].Value));
        }
        catch (SocketException)
        {
            session.m_socket.Dispose();
            return VI_ERROR_RSRC_NFOUND;
        }
        session.m_attributes[VI_ATTR_TMO_VALUE] = 2000;
        session.m_attributes[VI_ATTR_TERMCHAR] = '\n';
        vi = ++m_nLastHandle;
        m_sessions[vi] = session;
        return VI_SUCCESS;
    }

    public static int viPrintf(int vi, string strWriteFmt)
    {
        // The text is sent byte for byte; the real viPrintf expands % conversions, so a literal
        // '%' in the text would go out differently.
        byte[] byData = Encoding.ASCII.GetBytes(strWriteFmt);
        return viWrite(vi, byData, byData.Length, out int nRetCount);
    }

    public static int viWrite(int vi, byte[] byBuffer, int nCount, out int nRetCount)
    {
        nRetCount = 0;
        Session session = SocketSession(vi);
        if (session == null)
            return VI_ERROR_INV_OBJECT;
        try
        {
            nRetCount = session.m_socket.Send(byBuffer, 0, nCount, SocketFlags.None);
        }
        catch (SocketException)
        {
            return VI_ERROR_CONN_LOST;
        }
        return VI_SUCCESS;
    }

    public static int viRead(int vi, byte[] byBuffer, int nCount, out int nRetCount)
    {
        int nStatus = ReadReply(vi, nCount, out byte[] byReply);
        byReply.CopyTo(byBuffer, 0);
        nRetCount = byReply.Length;
        return nStatus;
    }

    public static int viScanf(int vi, string strReadFmt, StringBuilder sbResult)
    {
        // The format is "%<max>t": up to max characters, ending with the termination character.
        int nStatus = ReadReply(vi, int.Parse(strReadFmt.Trim('%', 't')), out byte[] byReply);
        sbResult.Clear().Append(Encoding.ASCII.GetString(byReply));
        return nStatus;
    }

    public static int viScanf(int vi, string strReadFmt, out double dResult)
    {
        int nStatus = ReadReply(vi, int.MaxValue, out byte[] byReply);
        if (!double.TryParse(Encoding.ASCII.GetString(byReply), NumberStyles.Float, CultureInfo.InvariantCulture, out dResult) && nStatus >= 0)
            return VI_ERROR_INV_FMT;
        return nStatus;
    }

    public static int viScanf(int vi, string strReadFmt, out int nResult)
    {
        int nStatus = ReadReply(vi, int.MaxValue, out byte[] byReply);
        if (!int.TryParse(Encoding.ASCII.GetString(byReply), NumberStyles.Integer, CultureInfo.InvariantCulture, out nResult) && nStatus >= 0)
            return VI_ERROR_INV_FMT;
        return nStatus;
    }

    // Takes up to nMax bytes, stopping after the termination character; waits at most the
    // session's timeout for each piece that the socket delivers.
    private static int ReadReply(int vi, int nMax, out byte[] byReply)
    {
        byReply = new byte[0];
        Session session = SocketSession(vi);
        if (session == null)
            return VI_ERROR_INV_OBJECT;
        List<byte> reply = new List<byte>();
        int nStatus = VI_SUCCESS;
        // Reads here always stop at the termination character, whatever VI_ATTR_TERMCHAR_EN holds;
        // the real library stops there only when that attribute is set.
        while (reply.Count < nMax && (reply.Count == 0 || reply[reply.Count - 1] != session.m_attributes[VI_ATTR_TERMCHAR]))
        {
            if (session.m_input.Count == 0)
            {
                if (!session.m_socket.Poll(TimeSpan.FromMilliseconds(session.m_attributes[VI_ATTR_TMO_VALUE]), SelectMode.SelectRead))
                {
                    nStatus = VI_ERROR_TMO;
                    break;
                }
                byte[] byReceived = new byte[4096];
                int nReceived = session.m_socket.Receive(byReceived);
                if (nReceived == 0)
                {
                    nStatus = VI_ERROR_CONN_LOST;
                    break;
                }
                for (int i = 0; i < nReceived; i++)
                    session.m_input.Enqueue(byReceived[i]);
            }
            reply.Add(session.m_input.Dequeue());
        }
        byReply = reply.ToArray();
        return nStatus;
    }

    public static int viReadSTB(int vi, ref short nStatus)
    {
        Session session = SocketSession(vi);
        if (session == null)
            return VI_ERROR_INV_OBJECT;
        // Bit 16, message available, is set while reply bytes wait unread.
        nStatus = (short)(session.m_input.Count > 0 || session.m_socket.Available > 0 ? 16 : 0);
        return VI_SUCCESS;
    }

    public static int viGetAttribute(int vi, int nAttribute, out short nValue)
    {
        nValue = 0;
        if (!m_sessions.ContainsKey(vi))
            return VI_ERROR_INV_OBJECT;
        if (nAttribute != VI_ATTR_INTF_TYPE)
            return VI_ERROR_NSUP_ATTR;
        nValue = VI_INTF_TCPIP;
        return VI_SUCCESS;
    }

    public static int viSetAttribute(int vi, int nAttribute, int nValue)
    {
        Session session = SocketSession(vi);
        if (session == null)
            return VI_ERROR_INV_OBJECT;
        session.m_attributes[nAttribute] = nValue;
        if (nAttribute == VI_ATTR_TCPIP_NODELAY)
            session.m_socket.NoDelay = nValue != VI_FALSE;
        return VI_SUCCESS;
    }

    public static int viSetBuf(int vi, short nMask, int nSize)
    {
        return m_sessions.ContainsKey(vi) ? VI_SUCCESS : VI_ERROR_INV_OBJECT;
    }

    public static int viClear(int vi)
    {
        Session session = SocketSession(vi);
        if (session == null)
            return VI_ERROR_INV_OBJECT;
        session.m_input.Clear();
        byte[] byDiscard = new byte[4096];
        while (session.m_socket.Available > 0)
            session.m_socket.Receive(byDiscard);
        return VI_SUCCESS;
    }

    public static int viClose(int vi)
    {
        if (!m_sessions.Remove(vi, out Session session))
            return VI_ERROR_INV_OBJECT;
        if (session.m_socket != null)
            session.m_socket.Close();
        return VI_SUCCESS;
    }

    public static int viStatusDesc(int vi, int nStatus, StringBuilder sbDescription)
    {
        string strDescription;
        switch (nStatus)
        {
            case VI_SUCCESS: strDescription = "Operation completed successfully."; break;
            case VI_ERROR_INV_OBJECT: strDescription = "The given session reference is invalid."; break;
            case VI_ERROR_RSRC_NFOUND: strDescription = "Insufficient location information or the resource is not present."; break;
            case VI_ERROR_TMO: strDescription = "Timeout expired before operation completed."; break;
            case VI_ERROR_CONN_LOST: strDescription = "The connection for the given session has been lost."; break;
            case VI_ERROR_NSUP_ATTR: strDescription = "The attribute is not supported by this session."; break;
            case VI_ERROR_INV_FMT: strDescription = "The reply does not match the format."; break;
            default: strDescription = string.Format("Unknown status {0}.", nStatus); break;
        }
        sbDescription.Clear().Append(strDescription);
        return VI_SUCCESS;
    }
}

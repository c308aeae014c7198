using System;
using System.Text;

/// <summary>
/// Wraps one VISA resource manager and one session to a single instrument. Every public call throws
/// ApplicationException on a negative VISA status, and Close must run afterwards.
/// </summary>
internal class VisaInstrument
{
    private int m_nResourceManager;
    private int m_nSession;
    private string m_strVisaAddress;

    private int chunk_Size_LAN;
    private int chunk_Size_GPIB;


    public VisaInstrument(string strVisaAddress)
    {
        m_strVisaAddress = strVisaAddress;


        // Largest piece passed to a single viWrite during binary block transfers. GPIB uses the
        // smaller value.
        chunk_Size_LAN = 256000;
        chunk_Size_GPIB = 30000;


        // The resource manager must be opened first because the session is opened through it.
        OpenResourceManager();
        // A failed open or setup closes what is open before the exception reaches the caller,
        // which has no object to Close.
        try
        {
            OpenSession();
        }
        catch
        {
            Close();
            throw;
        }
    }

    //DoCommand: Send the command and check for errors
    public void DoCommand(string strCommand)
    {
        VisaSendCommandOrQuery(strCommand);
        // The instrument is given time to finish the reset before its error queue is queried.
        if (strCommand == "*RST")
        {
            System.Threading.Thread.Sleep(2000);
        }
        // Every command is followed by a full read of the error queue, so each DoCommand costs at
        // least one extra round trip.
        CheckForInstrumentErrors(strCommand);
    }

    public int DoCommandIEEEBlock(string strCommand, byte[] DataArray)
    {
        int count;
        int vcount = 0;
        string strWriteBuffer;
        string strNumBytes = "";

        count = DataArray.Length;

        // The block header is '#', then the digit count of the byte count, then the byte count,
        // then the raw bytes. For 409600 bytes it is "#6409600".
        strNumBytes = strNumBytes + count;
        int nDigitCount = strNumBytes.Length;

        strWriteBuffer = string.Format("{0}{1}{2}", strCommand, nDigitCount, strNumBytes);
        // No newline is added, so the header and the following raw bytes form a single message.
        int viStatus = visa32.viPrintf(m_nSession, strWriteBuffer);
        CheckVisaStatus(viStatus);


        int chunkSize;
        int start = 0;
        short interface_type;
        viStatus = visa32.viGetAttribute(m_nSession, visa32.VI_ATTR_INTF_TYPE, out interface_type);
        CheckVisaStatus(viStatus);

        if (interface_type == visa32.VI_INTF_GPIB)
        {
            chunkSize = chunk_Size_GPIB;
        }
        else
        {
            chunkSize = chunk_Size_LAN;
        }

        int sendSize = 0;
        while (start < count)
        {
            // The last chunk is shortened to what remains. For 409600 bytes with 256000-byte
            // chunks, the writes are 256000 and then 153600.
            sendSize = Math.Min(chunkSize, count - start);

            byte[] chunk = new byte[sendSize];

            System.Buffer.BlockCopy(DataArray, start, chunk, 0, sendSize);

            viStatus = visa32.viWrite(m_nSession, chunk, sendSize, out vcount);
            CheckVisaStatus(viStatus);

            start += chunkSize;
        }
        // Returns the byte count of the last chunk written, not the total.
        return vcount;
    }

    //DoQueryString: Calls the Send Command and Query String functions return a string
    public StringBuilder DoQueryString(string strQuery)
    {
        VisaSendCommandOrQuery(strQuery);
        StringBuilder strResult = VisaGetResultString();
        CheckForInstrumentErrors(strQuery);
        return strResult;
    }

    //DoQueryValueDouble: Calls the Send Command and Query Double Value functions return a double
    public double DoQueryValueDouble(string strQuery)
    {
        VisaSendCommandOrQuery(strQuery);
        double dblValue = VisaGetResultValueDouble();
        CheckForInstrumentErrors(strQuery);
        return dblValue;
    }

    //DoQueryValueInt: Calls the Send Command and Query Int Value functions return an int
    public int DoQueryValueInt(string strQuery)
    {
        VisaSendCommandOrQuery(strQuery);
        int nValue = VisaGetResultValueInt();
        CheckForInstrumentErrors(strQuery);
        return nValue;
    }

    public void VisaSendQueryWithSTB(string strCommand)
    {
        int retCount, numSend;
        string strWriteBuffer = string.Format("{0}\n", strCommand);
        int viStatus, readCount;
        int numOfTries = 0;
        byte[] byteData;
        short stb = 0;
        System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();

        byteData = enc.GetBytes(strWriteBuffer); //string as ascii bytes
        numSend = System.Buffer.ByteLength(byteData);

        viStatus = visa32.viWrite(m_nSession, byteData, numSend, out retCount); //SEND DATA

        CheckVisaStatus(viStatus);

        // Polls the status byte until bit 4 (value 16, message available) is set, with up to about
        // 20000 tries, and then reads the reply.
        do
        {
            viStatus = visa32.viReadSTB(m_nSession, ref stb);
            if ((stb & 16) == 16) //MAV bit
                break;
        } while (numOfTries++ < 20000);

        // The reply is read back into the send buffer, so at most numSend bytes are taken.
        viStatus = visa32.viRead(m_nSession, byteData, numSend, out readCount); //RECEIVE DATA
        CheckVisaStatus(viStatus);

    }

    //CheckForInstrumentErrors: Read all errors from Instrument's error queue
    //                          and print them to the console.
    private void CheckForInstrumentErrors(string strCommand)
    {
        StringBuilder strErrors;
        bool first = true;

        // Keeps reading :SYST:ERR? until a "No error" entry comes back, which empties the queue.
        // The header line is printed only once, before the first real error.
        do
        {
            VisaSendCommandOrQuery(":SYST:ERR?");
            strErrors = VisaGetResultString();
            // Both spellings, with and without a space after the comma, count as an empty queue.
            if (strErrors.ToString() != "0,No error" && strErrors.ToString() != "0, No error")
            {
                if (first)
                {
                    Console.WriteLine("ERROR(s) for command '{0}': \n", strCommand);
                    first = false;
                }

                Console.Write(strErrors);
            }
        } while (strErrors.ToString() != "0,No error" && strErrors.ToString() != "0, No error");
    }

    //VisaSendCommandOrQuery: Send the string argument to the Instrument
    private void VisaSendCommandOrQuery(string strCommandOrQuery)
    {
        // A trailing newline ends each message. TCPIP sessions enable newline (10) as the read
        // termination character.
        string strWriteBuffer = string.Format("{0}\n", strCommandOrQuery);

        int viStatus = visa32.viPrintf(m_nSession, strWriteBuffer);

        CheckVisaStatus(viStatus);
    }

    //VisaGetResultString: Get the result string from the Instrument's output queue.
    //Returns:             The trimmed string from the Instrument's output queue.
    private StringBuilder VisaGetResultString()
    {
        StringBuilder result = new StringBuilder(256);

        // Reads at most 256 characters. "%256t" reads up to the terminator, and Trim then removes
        // the trailing CR or LF.
        int viStatus = visa32.viScanf(m_nSession, "%256t", result);
        CheckVisaStatus(viStatus);

        //Our viStatus returns an unsigned int that contains the number of chars in the 'result' StringBuilder.
        //BUT, using result.Length is 1 character too long (usually the last char will be a Line Feed  or Carriage Return).
        //The following line of code remedies the problem.
        result = new StringBuilder(result.ToString().Trim()); //get rid of LF char
        return result;
    }

    //VisaGetResultValueDouble: Get the result value from the Instrument's input queue. Get a double type.
    //Returns:                  The result value from the Instrument's input queue.
    private double VisaGetResultValueDouble()
    {
        double dblResult = 0;

        int viStatus = visa32.viScanf(m_nSession, "%lf", out dblResult);
        CheckVisaStatus(viStatus);

        return dblResult;
    }

    //VisaGetResultValueInt: Get the result value from the Instrument's input queue. Get an int type.
    //Returns:               The result value from the Instrument's input queue.
    private int VisaGetResultValueInt()
    {
        int nResult = 0;

        int viStatus = visa32.viScanf(m_nSession, "%d", out nResult);
        CheckVisaStatus(viStatus);

        return nResult;
    }

    //OpenResourceManager: Open VISA Resource Manager
    private void OpenResourceManager()
    {
        int viStatus = visa32.viOpenDefaultRM(out m_nResourceManager);
        if (viStatus < 0)
        {
            throw (new ApplicationException("Failed to open Resource Manager"));
        }
    }

    //OpenSession: Open the Session. Open the Instrument's address.
    private void OpenSession()
    {
        int viStatus = visa32.viOpen(m_nResourceManager, m_strVisaAddress,
        visa32.VI_NULL, visa32.VI_NULL, out m_nSession);

        // The session is set up only after a successful open, because SetupInterface uses
        // m_nSession.
        if (viStatus < 0)
        {
            throw (new ApplicationException("Failed to open Session"));
        }
        SetupInterface();
        CheckVisaStatus(viStatus);
    }

    public void SetTimeoutSeconds(int nSeconds) // set GPIB timeout
    {
        int viStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_TMO_VALUE, nSeconds * 1000);
        CheckVisaStatus(viStatus);
    }

    public void SetupInterface()
    {
        // VISA timeouts are in milliseconds, so 10000 is 10 s. SetTimeoutSeconds converts seconds
        // the same way.
        int viStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_TMO_VALUE, 10000); //GPIB timeout = 10 sec
        CheckVisaStatus(viStatus);

        viStatus = visa32.viSetBuf(m_nSession, visa32.VI_READ_BUF, 4000);
        CheckVisaStatus(viStatus);

        viStatus = visa32.viSetBuf(m_nSession, visa32.VI_WRITE_BUF, 32100);
        CheckVisaStatus(viStatus);

        short interface_type;

        viStatus = visa32.viGetAttribute(m_nSession, visa32.VI_ATTR_INTF_TYPE, out interface_type);
        CheckVisaStatus(viStatus);
        switch (interface_type)
        {

            // For TCPIP: buffers are flushed on every access, newline ends reads, and a device
            // clear discards any stale I/O from an earlier session.
            case (visa32.VI_INTF_TCPIP): // TCPIP INSTRUMENT
                viStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_WR_BUF_OPER_MODE, visa32.VI_FLUSH_ON_ACCESS);
                CheckVisaStatus(viStatus);

                viStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_RD_BUF_OPER_MODE, visa32.VI_FLUSH_ON_ACCESS);
                CheckVisaStatus(viStatus);

                viStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_TCPIP_NODELAY, visa32.VI_FALSE);
                CheckVisaStatus(viStatus);

                viStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_TERMCHAR_EN, visa32.VI_TRUE);
                CheckVisaStatus(viStatus);

                viStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_TERMCHAR, 10);
                CheckVisaStatus(viStatus);

                viStatus = visa32.viClear(m_nSession);
                break;

            // For USB, no device clear is sent and no termination character is set.
            case (visa32.VI_INTF_USB):
                viStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_WR_BUF_OPER_MODE, visa32.VI_FLUSH_ON_ACCESS);
                CheckVisaStatus(viStatus);

                viStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_RD_BUF_OPER_MODE, visa32.VI_FLUSH_ON_ACCESS);
                CheckVisaStatus(viStatus);
                break;

            default:

                viStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_WR_BUF_OPER_MODE, visa32.VI_FLUSH_ON_ACCESS);
                CheckVisaStatus(viStatus);

                viStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_RD_BUF_OPER_MODE, visa32.VI_FLUSH_ON_ACCESS);
                CheckVisaStatus(viStatus);
                viStatus = visa32.viClear(m_nSession);
                break;
        }
    }



    //CheckVisaStatus: Use the viStatusDesc() VISA function to check the
    //returned VISA Status.  If there is an error, throw an
    //ApplicationException with the error description.
    //Inputs: Visa status (the return value from any visa command).
    public void CheckVisaStatus(int nViStatus)
    {
        if (nViStatus < 0)
        {
            StringBuilder strStatusDescription = new StringBuilder(256);

            // The description is looked up through the resource manager session, so it still works
            // when the instrument session is not open.
            visa32.viStatusDesc(m_nResourceManager, nViStatus, strStatusDescription);

            throw (new ApplicationException(strStatusDescription.ToString()));
        }
    }

    //Get the Interface Type: Get the Communication protocoll. GPIB, TCPIP,...
    public short getInterfaceType()
    {
        int viStatus;

        short interface_type;

        viStatus = visa32.viGetAttribute(m_nSession, visa32.VI_ATTR_INTF_TYPE, out interface_type);
        CheckVisaStatus(viStatus);

        return interface_type;
    }

    //Close: Must be called in a 'finally' block after using the class VisaInstrument
    public void Close()
    {
        // A zero handle means that part was never opened. The session is closed before the
        // resource manager that owns it.
        if (m_nSession != 0)
        {
            visa32.viClose(m_nSession);
        }

        if (m_nResourceManager != 0)
        {
            visa32.viClose(m_nResourceManager);
        }
    }
}

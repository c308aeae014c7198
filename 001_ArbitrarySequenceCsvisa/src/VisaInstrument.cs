/*
 * Wraps one VISA session to an instrument: the constructor opens the default resource manager and
 * a session at the given address, then sets the timeout, buffer sizes and interface-specific
 * attributes. Text commands and queries are sent with a newline terminator, and after each one the
 * instrument's error queue is read until it reports no error, with any errors printed to the
 * console. Binary data goes out as an IEEE block header followed by raw chunks sized for the
 * interface. Every negative VISA status becomes an ApplicationException carrying the text from
 * viStatusDesc, and Close releases the session and then the resource manager.
 */
using System;
using System.Linq;
using System.Text;

class VisaInstrument
{
    /// <summary>
    /// Handle values where 0 means not opened, which Close relies on to skip viClose.
    /// </summary>
    Int32 m_nResourceManager;
    Int32 m_nSession;
    string m_strVisaAddress;
    /// <summary>
    /// Maximum bytes per viWrite for data blocks: 30000 on GPIB and 256000 on any other interface.
    /// </summary>
    int chunk_Size_LAN;
    int chunk_Size_GPIB;

    public VisaInstrument(string strVisaAddress)
    {       
        m_strVisaAddress = strVisaAddress;
        chunk_Size_LAN = 256000;
        chunk_Size_GPIB = 30000;
        // Called outside the try because, if the resource manager cannot be opened, there is
        // nothing to close and the exception goes straight to the caller.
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
    
    
    
    public void DoCommand(string strCommand)
    {
        VisaSendCommandOrQuery(strCommand);

        // The reset needs time, so the error query is delayed by 2 seconds.
        if (strCommand == "*RST")
            System.Threading.Thread.Sleep(2000);

        // Each DoCommand costs an extra :SYST:ERR? round trip, and instrument errors are printed
        // rather than thrown.
        CheckForInstrumentErrors(strCommand);          // if you are worried about performance, do comment out this line	

    }

    
    public int DoCommandIEEEBlock(string strCommand, byte[] DataArray)
    {
        Int32	nViStatus;
        Int32	nBytesWritten = 0;
        int chunk_Size;

        string strLength = "";

        int iLength = DataArray.Length;
        // Builds the definite-length block header. For 768 bytes, strLength is "768" and
        // nDigitCount is 3, so ":TRAC:DATA #" becomes ":TRAC:DATA #3768".
        strLength = strLength + iLength;
        int nDigitCount = strLength.Length;
        string strHeader = string.Format("{0}{1}{2}", strCommand, nDigitCount, strLength);
      
        // The header is written with no newline, so the raw bytes follow it directly.
        nViStatus = visa32.viPrintf(m_nSession, strHeader);
        CheckVisaStatus(nViStatus);
        int offset = 0;

        short interface_type;
        nViStatus = visa32.viGetAttribute(m_nSession, visa32.VI_ATTR_INTF_TYPE, out interface_type);
        CheckVisaStatus(nViStatus);
        if (interface_type == visa32.VI_INTF_GPIB)
        {
            chunk_Size = chunk_Size_GPIB;
        }
        else
        {
            chunk_Size = chunk_Size_LAN;
        }

        int send_Size = 0;
        while (offset < iLength)
        {
            // The last chunk is shorter: 409600 bytes over LAN go as 256000 then 153600. Offset
            // then passes iLength and the loop ends.
            send_Size = System.Math.Min(chunk_Size, iLength - offset);
            byte[] dataSubArray = new byte[send_Size];
            System.Buffer.BlockCopy(DataArray, offset, dataSubArray, 0, send_Size);
            nViStatus = visa32.viWrite(m_nSession, dataSubArray, send_Size, out nBytesWritten);
            CheckVisaStatus(nViStatus);
            offset += chunk_Size;

        }

        // The return value is the byte count of the last chunk, not the total.
        return nBytesWritten;
    }


    public  System.Text.StringBuilder DoQueryString(string strQuery)
    {
        VisaSendCommandOrQuery(strQuery);
        // The reply is read before the error check, because the :SYST:ERR? reply would otherwise
        // queue behind the unread reply.
        System.Text.StringBuilder strResult = VisaGetResultString();

        CheckForInstrumentErrors(strQuery);
        return strResult;
    }
    

   
    
    public double DoQueryValueDouble(string strQuery)
    {
        VisaSendCommandOrQuery(strQuery);
        double dValueResult = VisaGetResultValueDouble();

        CheckForInstrumentErrors(strQuery);
        return dValueResult;
    }

   
    public int DoQueryValueInt(string strQuery)
    {
        VisaSendCommandOrQuery(strQuery);
        int nValueResult = VisaGetResultValueInt();

        CheckForInstrumentErrors(strQuery);

        return nValueResult;
    }

    /// <summary>
    /// Used on GPIB before a data block. It writes the query, polls the status byte until bit value
    /// 16 (message available in IEEE 488.2) is set, then reads the reply.
    /// </summary>
    public void VisaSendQueryWithSTB(string strCommand)
    {
        int	VisaStatus;
        int bytesWritten;
        int byteCount;
        string  commandPlusNewLine = string.Format("{0}\n", strCommand);
        int numOfTries = 0;
        byte[] byteData;
        short statusByte = 0;

        System.Text.UTF8Encoding converter = new System.Text.UTF8Encoding(  );
        // byteData holds the UTF-8 command with its newline and is reused as the receive buffer,
        // so the reply read is limited to the command's length: 6 bytes for "*OPC?\n".
        byteData = converter.GetBytes(commandPlusNewLine);
 
        byteCount = System.Buffer.ByteLength(byteData);



        VisaStatus = visa32.viWrite(m_nSession, byteData, byteCount, out bytesWritten);
       
        CheckVisaStatus(VisaStatus);
        
        // Polls at most 20001 times without checking the viReadSTB status. If the bit never
        // appears, the loop ends and viRead waits up to the session timeout.
        do
        {
            VisaStatus = visa32.viReadSTB(m_nSession, ref statusByte);
            if ((statusByte & 16) == 16)
            {
                break;
            }
        }
        while (numOfTries++ < 20000);

        VisaStatus = visa32.viRead(m_nSession, byteData, byteCount, out bytesWritten);
       
        CheckVisaStatus(VisaStatus);
    }


    private void CheckForInstrumentErrors(string strCommand)
    {
        System.Text.StringBuilder strResult;
        bool FirstError = true;

        do
        {
            // Uses the private send and read helpers rather than DoQueryString, so checking errors
            // does not start another error check.
            VisaSendCommandOrQuery(":SYST:ERR?");
            strResult = VisaGetResultString();

            // Two spellings of the empty-queue reply are accepted. The loop drains one queued
            // error per pass and stops at the first no-error reply.
            if ((strResult.ToString() != "0,No error") && (strResult.ToString() != "0, No error"))
            {
                if (FirstError)
                {
                    Console.WriteLine("ERROR(s) for command '{0}': ", strCommand);
                    FirstError = false;
                }

                Console.Write(strResult);
            }
        }
        while ((strResult.ToString() != "0,No error") && (strResult.ToString() != "0, No error"));

    }



    private void VisaSendCommandOrQuery(string strCommandOrQuery)
    {

        string	
        strVisaCommand = string.Format("{0}\n", strCommandOrQuery);
        
		Int32	nViStatus = visa32.viPrintf(
					m_nSession, 
	   				strVisaCommand);
                    
		CheckVisaStatus(nViStatus);
	} 



    private System.Text.StringBuilder VisaGetResultString()
    { 
	    const Int32 nMaxResultStringLength = 256;
	    System.Text.StringBuilder sbResult = new System.Text.StringBuilder(nMaxResultStringLength);
		
		// "%256t" reads up to the termination character into a builder with a capacity of 256.
		int nViStatus = visa32.viScanf(
				m_nSession, 
				"%256t",
				sbResult);
                
		CheckVisaStatus(nViStatus);
        // Trimming drops the trailing newline, so replies compare equal to "0,No error".
        sbResult = new System.Text.StringBuilder(sbResult.ToString().Trim());


		return sbResult;
	}


    
	private double VisaGetResultValueDouble()
    { 
		double	dResult = 0;
		// "%lf" reads one floating-point value from the reply.
		int	nViStatus = visa32.viScanf(
					m_nSession, 
					"%lf",
					out dResult);
                    
		CheckVisaStatus(nViStatus);

		return dResult;
	}
    
    
    
	private int VisaGetResultValueInt()
    { 
		int	nResult = 0;
		int	nViStatus = visa32.viScanf(
					m_nSession, 
					"%d",
					out nResult);
                    
		CheckVisaStatus(nViStatus);

		return nResult;
	}


    private void OpenResourceManager()
    {
        Int32 nStatus = visa32.viOpenDefaultRM(out m_nResourceManager);

        if (nStatus < 0)
            throw new ApplicationException("Failed to open Resource Manager");
    }

    
    private void OpenSession()
    {
        // Opens with the default access mode and timeout; a negative status throws before any
        // attribute is set.
        Int32 nStatus = visa32.viOpen(m_nResourceManager, m_strVisaAddress, visa32.VI_NULL, visa32.VI_NULL, out m_nSession);

        if (nStatus < 0)
            throw new ApplicationException("Failed to open Session");

        SetupInterface();
        
        CheckVisaStatus(nStatus);

    }
    
    
	public void SetTimeoutSeconds(int nSeconds)          // used to specify how long VISA waits when trying to establish a connection 
    {							                                        // to a session, read or write data, or lock a resource. 
        Int32	nViStatus = visa32.viSetAttribute(
				    m_nSession, 
				    visa32.VI_ATTR_TMO_VALUE, 
			        nSeconds*1000);              // VISA takes it in msec; function takes it in seconds
	    CheckVisaStatus(nViStatus);
    } 

    
    public void SetupInterface()
    {
        // The 10-second I/O timeout, 4000-byte read buffer and 32100-byte write buffer apply to
        // every interface type.
        Int32	nViStatus = visa32.viSetAttribute(
				m_nSession,
				visa32.VI_ATTR_TMO_VALUE,
				10000);

	    CheckVisaStatus(nViStatus);
    
        nViStatus = visa32.viSetBuf(
				m_nSession,
				visa32.VI_READ_BUF,
				4000);


	    CheckVisaStatus(nViStatus);

    
        nViStatus = visa32.viSetBuf(
				m_nSession,
				visa32.VI_WRITE_BUF,
				32100);


        CheckVisaStatus(nViStatus);
    
     
        short	sInterfaceType;
        nViStatus = visa32.viGetAttribute(
						m_nSession,
						visa32.VI_ATTR_INTF_TYPE,
						out sInterfaceType);

        CheckVisaStatus(nViStatus);
    
        // TCPIP and the default branch flush buffers on each access and clear the device, and
        // TCPIP also enables newline as the read termination character. USB only sets the flush
        // modes. The viClear status is not checked.
        switch (sInterfaceType)
        {
            case visa32.VI_INTF_TCPIP:

                nViStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_WR_BUF_OPER_MODE, visa32.VI_FLUSH_ON_ACCESS);
                CheckVisaStatus(nViStatus);

                nViStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_RD_BUF_OPER_MODE, visa32.VI_FLUSH_ON_ACCESS);
                CheckVisaStatus(nViStatus);

                nViStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_TCPIP_NODELAY, visa32.VI_FALSE);
                CheckVisaStatus(nViStatus);

                nViStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_TERMCHAR_EN, visa32.VI_TRUE);
                CheckVisaStatus(nViStatus);
                
                nViStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_TERMCHAR, '\n');
                CheckVisaStatus(nViStatus);
                
                nViStatus = visa32.viClear(m_nSession);
            
                break;

            case visa32.VI_INTF_USB:

                nViStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_WR_BUF_OPER_MODE, visa32.VI_FLUSH_ON_ACCESS);
                CheckVisaStatus(nViStatus);

                nViStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_RD_BUF_OPER_MODE, visa32.VI_FLUSH_ON_ACCESS);
                CheckVisaStatus(nViStatus);

                break;
            
            default:
                nViStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_WR_BUF_OPER_MODE, visa32.VI_FLUSH_ON_ACCESS);
                CheckVisaStatus(nViStatus);

                nViStatus = visa32.viSetAttribute(m_nSession, visa32.VI_ATTR_RD_BUF_OPER_MODE, visa32.VI_FLUSH_ON_ACCESS);
                CheckVisaStatus(nViStatus);

                nViStatus = visa32.viClear(m_nSession);

                break;

        }   
        
    
    }


    public void CheckVisaStatus(int nViStatus)
    {
        // Only negative statuses are errors; positive warning codes pass.
        if (nViStatus < 0)
        {
            System.Text.StringBuilder error_message = new System.Text.StringBuilder(256);
            // The description is looked up through the resource manager handle into a buffer with
            // a capacity of 256.
            visa32.viStatusDesc(m_nResourceManager, nViStatus, error_message);
            throw new System.ApplicationException(error_message.ToString());
        }
        
    }

        
    /// <summary>
    /// Same attribute read as in SetupInterface, exposed so the caller can check for GPIB.
    /// </summary>
    public short getInterfaceType()
    {
        Int32	nViStatus;
        short	sInterfaceType;
        nViStatus = visa32.viGetAttribute(
						m_nSession,
						visa32.VI_ATTR_INTF_TYPE,
						out sInterfaceType);

        CheckVisaStatus(nViStatus);	
        return (sInterfaceType);

    
    }

    public void Close()
    {
        // The session is closed before the resource manager that opened it.
        if (m_nSession != 0)
            visa32.viClose(m_nSession);

        if (m_nResourceManager != 0)
            visa32.viClose(m_nResourceManager);
    }

}

/*
 * Drives a signal generator over VISA: it resets the instrument, takes the model string from the
 * second comma-separated field of the *IDN? reply, and for each programmed channel downloads eight
 * sinusoid segments, gives them an amplitude, builds three sequence tables from them and chains
 * those tables in an advanced sequence table before switching to ASEQ mode. Each segment is
 * computed into the shared static mBlock buffer by calculateSinusoidWaveform, turned into two-byte
 * DAC codes by ConvertWaveformDoubleToDAC, and sent as an IEEE binary block through
 * VisaInstrument. Because of that shared buffer, mBlock must be allocated before the first segment
 * is computed. Any exception is printed, and the session is closed in finally.
 */
using System;
using System.Text;

namespace ArbitrarySequenceCs_visa
{
    class ArbitrarySequence_visa
    {
        /// <summary>
        /// Length of mBlock in samples. Every segment length must stay at or below it, because
        /// calculateSinusoidWaveform writes samples 0 to lPoints-1 straight into mBlock; the
        /// largest segment here is 204800 points.
        /// </summary>
        private const int MAX_ARBITRARY_MEMORY_SIZE = 64000000;

        /// <summary>
        /// Static so the finally block can reach it. It stays null when the VisaInstrument
        /// constructor throws, and that constructor closes its own handles in that case.
        /// </summary>
        private static VisaInstrument instr;

        private static void Main(string[] args)

	{

      
    
            try
            {
                // One buffer of 64,000,000 doubles (about 512 MB) is allocated once and reused for
                // every segment.
                mBlock = new double[MAX_ARBITRARY_MEMORY_SIZE];
                
                string strVisa = "TCPIP::192.168.0.180::5025::SOCKET";
                // The first argument, when given, is the VISA address of the instrument.
                if (args.Length > 0) strVisa = args[0];
                // Opening the session also sets the timeout, buffers and interface attributes; a
                // failure throws into the catch below.
                instr = new VisaInstrument(strVisa);
                // *CLS clears status and the error queue, then *RST resets settings; DoCommand
                // waits 2 seconds after *RST before it checks the error queue.
                instr.DoCommand("*CLS");
                instr.DoCommand("*RST");

                string strCommand;
                string strModel, strTemp;
                // The *OPC? reply is discarded, since strResult is overwritten by the *IDN? reply
                // next.
                System.Text.StringBuilder strResult = instr.DoQueryString("*OPC?");  //Wait for previous operation
                strResult = instr.DoQueryString("*IDN?");
                Console.Write("Instrument is: {0}\n", strResult);
                // Model extraction: for a reply of the form "A,B,C,D", the text after the first
                // comma is "B,C,D" and the text before its next comma is "B". With fewer than two
                // commas the second IndexOf returns -1, Substring(0, -1) throws
                // ArgumentOutOfRangeException, and the catch block prints it.
                int index = strResult.ToString().IndexOf(',');
                strTemp = strResult.ToString().Substring(index + 1);
                index = strTemp.IndexOf(',');
                strModel = strTemp.Substring(0, index);

                // The per-row arrays hold up to 8 entries, and the sequence tables below use 3, 5
                // and 7 rows of them. nArrayAseq and nArraySeq hold the three sequence numbers.
                const int ARRAY_LENGTH = 8;
                int[] nArraySize = new int[ARRAY_LENGTH];
                int[] nArraySeg = new int[ARRAY_LENGTH];
                int nSize;
                int[] nArraySeqSeg = new int[ARRAY_LENGTH];
                int[] nArraySeqRep = new int[ARRAY_LENGTH];
                byte[] nArraySeqJmpTrg = new byte[ARRAY_LENGTH];
                int iSeg;
                int[] nArrayAseq = new int[3];
                int iSeq;
                int[] nArraySeq = new int[3];

                // Segment lengths in samples. Segment n+1 gets nArraySize[n] samples carrying n+1
                // sine cycles, and its byte block is twice that length.
                nArraySize[0] = 384;
                nArraySize[1] = 4096;
                nArraySize[2] = 81920;
                nArraySize[3] = 10240;
                nArraySize[4] = 384;
                nArraySize[5] = 4096;
                nArraySize[6] = 40960;
                nArraySize[7] = 204800;

                // Read once and used in the download loop to decide whether to wait on the status
                // byte before each data block.
                short sInterfaceType = instr.getInterfaceType();
                int nChannelNo; 
                double dSampleRate;
                
                // The four-channel model strings get 4 channels at 75e6 samples per second; every
                // other model gets 2 channels at 10e6.
                if ((strModel == "WX2184") || (strModel == "WX1284") || (strModel == "WX2184C") || (strModel == "WX1284C"))
                {
                    nChannelNo = 4;
                    dSampleRate = 75e6;        
                }
                else
                {
                    nChannelNo = 2;
                    dSampleRate = 10e6;       
                }
                // The two model strings listed here skip all segment and sequence setup and only
                // print a message.
                if ((strModel != "WS8351") && (strModel != "WS8352"))
                { 
                    
                    // nCh is advanced at the bottom of the loop body, not in the header. For the
                    // four-channel models it moves by 2, because DUPL trace mode mirrors each
                    // pair, so channels 1 and 3 are programmed; otherwise it moves by 1, so
                    // channels 1 and 2 are programmed.
                    for (int nCh = 0; nCh < nChannelNo; )
                    {

                        int i = nCh + 1;
                        // Channel numbers are 1-based on the instrument, and every command that
                        // follows applies to the selected channel.
                        strCommand = string.Format(":INST:SEL {0}", i);
                        instr.DoCommand(strCommand);
                        // USER mode is selected before segments are defined; the function mode
                        // changes to SEQ and then ASEQ further down.
                        instr.DoCommand(":FUNC:MODE USER");
                        strCommand = string.Format(":FREQ:RAST {0}", dSampleRate);
                        instr.DoCommand(strCommand);
                        instr.DoCommand(":OUTP ON");
                        instr.DoCommand(":OUTP:SYNC ON");
                        if ((strModel == "WX2184") || (strModel == "WX1284") || (strModel == "WX2184C") || (strModel == "WX1284C"))
                        {
                            instr.DoCommand(":TRAC:MODE DUPL");    //to have identical waveform at pair Ch#1+2 and Ch#3+4
                        }

                        //DOWNLOAD YOUR SEGMENTS 
                        //--------------------------------------------------
                        for (int n = 0; n < nArraySeg.Length; n++)
                        {
                            nSize = nArraySize[n];
                            // For n = 0 this computes 384 samples holding one cycle at 0 degrees
                            // and converts them to 768 bytes. The double array returned is mBlock
                            // itself, so it must be converted before the next
                            // calculateSinusoidWaveform call overwrites it.
                            byte[] block = ConvertWaveformDoubleToDAC(calculateSinusoidWaveform(nArraySize[n], (1 + n), 0), nArraySize[n], strModel);
                            // The segment is defined with its sample count and then selected, so
                            // that the following data block is written into segment n+1.
                            strCommand = string.Format(":TRAC:DEF {0},{1}", n + 1, nSize);
                            instr.DoCommand(strCommand);
                            strCommand = string.Format(":TRAC:SEL {0}", n + 1);
                            instr.DoCommand(strCommand);
                            //On GPIB, wait until all pending operations are completed (STB) before sending the data block
                            if (sInterfaceType == visa32.VI_INTF_GPIB)
                            {
                                strCommand = "*OPC?";
                                instr.VisaSendQueryWithSTB(strCommand);
                            }
                            // DoCommandIEEEBlock appends the digit count and byte count to this
                            // header, so a 768-byte block goes out as ":TRAC:DATA #3768" followed
                            // by the raw bytes.
                            instr.DoCommandIEEEBlock(":TRAC:DATA #", block);

                            // save segment number to use in sequence table
                            nArraySeg[n] = n + 1;
                            strCommand = string.Format("Download wave for channel {0}, segment {1}\n",i, nArraySeg[n]);Console.WriteLine(strCommand);
                            // Collecting after each segment lets the previous segment's byte block
                            // be reclaimed before the next one is built; that block is up to
                            // 409600 bytes for 204800 samples.
                            GC.Collect();
                            //calling garbage collection and wait to reclaim the memory
                            GC.WaitForPendingFinalizers();


                        }

                        //ASSIGN SEGMENT VOLTAGE
                        //---------------------------------
                        for (int nSeg1 = 0; nSeg1 < nArraySeg.Length; nSeg1++)
                        {
                            // Each of the eight segments is selected by its number and given
                            // amplitude 0.5 and offset 0. InvariantCulture keeps the amplitude
                            // formatted as "0.5" whatever the local decimal separator.
                            strCommand = string.Format(":TRAC:SEL {0}", nArraySeg[nSeg1]);
                            instr.DoCommand(strCommand);
                            strCommand = string.Format(System.Globalization.CultureInfo.InvariantCulture, ":VOLT:LEV:AMPL {0}", 0.5);
                            instr.DoCommand(strCommand);
                            strCommand = string.Format(":VOLT:LEV:OFFS {0}", 0);
                            instr.DoCommand(strCommand);
                        }
                        //SEQUENCE #1 tailored for sequence advance 
                        //----------------------------------------------------- 
                        //Seg Loop Count Mark JumpTrg
                        //4 	1      2  		0
                        //0   	1      4   		0
                        //7   	1      6   		0
                        nArraySeqSeg[0] = nArraySeg[4];
                        // nArraySeg holds n+1 at index n, so these rows refer to segments 5, 1 and
                        // 8.
                        nArraySeqSeg[1] = nArraySeg[0];
                        nArraySeqSeg[2] = nArraySeg[7];

	                    // Repeat counts per row, here 2, 4 and 6.
	                    nArraySeqRep[0] = 2;
                        nArraySeqRep[1] = 4;
                        nArraySeqRep[2] = 6;

                        // A jump value of 0 is sent for every row in all three tables.
                        nArraySeqJmpTrg[0] = 0;
                        nArraySeqJmpTrg[1] = 0;
                        nArraySeqJmpTrg[2] = 0;

                        //-------- CREATE SEQUENCE USING SEGMENTS DOWNLOADED -----
                        //Sequence 1
                        instr.DoCommand(":SEQ:SEL 1");
                        // Only the first nRows entries of the shared arrays are sent. Entries past
                        // that keep values from earlier tables or earlier channels and are
                        // ignored.
                        int nRows = 3;
                        for (iSeg = 0; iSeg < nRows; iSeg++)
                        {
                            // Each row is sent as step, segment, repeat count and jump value, so
                            // the first row here becomes ":SEQ:DEF 1,5,2,0".
                            strCommand = string.Format(":SEQ:DEF {0},{1},{2},{3}", iSeg + 1, nArraySeqSeg[iSeg], nArraySeqRep[iSeg], nArraySeqJmpTrg[iSeg]);
                            instr.DoCommand(strCommand);
                        }
                        strCommand = string.Format("Creating the first sequence table for Channel{0}\n\n", i);
                        Console.WriteLine(strCommand);
                        // The sequence number is stored so the voltage loop and the advanced table
                        // can refer to sequence 1.
                        nArraySeq[0] = 1;
    


                        // SEQUENCE #2 tailored to explore TrigClock 
                        //----------------------------------------------------
                        //Seg Loop Count Mark JumpTrg
                        //1  	1			3		0
                        //2  	1			4		0
                        //7  	1			1		0
                        //6   	1    		3   	0
                        //4  	1			5		0
                        nArraySeqSeg[0] = nArraySeg[1];
                        // Sequence 2 uses segments 2, 3, 8, 7 and 5 with repeat counts 3, 4, 1, 3
                        // and 5, so its first row is ":SEQ:DEF 1,2,3,0".
                        nArraySeqSeg[1] = nArraySeg[2];
                        nArraySeqSeg[2] = nArraySeg[7];
                        nArraySeqSeg[3] = nArraySeg[6];
                        nArraySeqSeg[4] = nArraySeg[4];
                        nArraySeqRep[0] = 3;
	                    nArraySeqRep[1] = 4;
	                    nArraySeqRep[2] = 1;
	                    nArraySeqRep[3] = 3;
	                    nArraySeqRep[4] = 5;

                        nArraySeqJmpTrg[0] = 0;
                        nArraySeqJmpTrg[1] = 0;
                        nArraySeqJmpTrg[2] = 0;
                        nArraySeqJmpTrg[3] = 0;
                        nArraySeqJmpTrg[4] = 0;

                        //Sequence 2
                        instr.DoCommand(":SEQ:SEL 2");
                        // All five rows were rewritten above, so nothing left over from sequence 1
                        // is sent.
                        nRows = 5;
                        for (iSeg = 0; iSeg < nRows; iSeg++)
                        {
                            strCommand = string.Format(":SEQ:DEF {0},{1},{2},{3}", iSeg + 1, nArraySeqSeg[iSeg], nArraySeqRep[iSeg], nArraySeqJmpTrg[iSeg]);
                            instr.DoCommand(strCommand);
                        }
                        strCommand = string.Format("Creating the second sequence table for Channel{0}\n\n", i);
                        Console.WriteLine(strCommand);
                        nArraySeq[1] = 2;

                        // SEQUENCE #3
	                    //----------------------------------------------------
                        //Seg Loop Count Mark JumpTrg
                        //2  	1			8		0
                        //3  	1			4		0
                        //1  	1			6		0
                        //0  	1			3		0
                        //4  	1			2		0
                        //6  	1			2		0
                        //5  	1			5		0
                        nArraySeqSeg[0] = nArraySeg[2];
                        // Sequence 3 uses segments 3, 4, 2, 1, 5, 7 and 6 with repeat counts 8, 4,
                        // 6, 3, 2, 2 and 5.
                        nArraySeqSeg[1] = nArraySeg[3];
                        nArraySeqSeg[2] = nArraySeg[1];
                        nArraySeqSeg[3] = nArraySeg[0];
                        nArraySeqSeg[4] = nArraySeg[4];
                        nArraySeqSeg[5] = nArraySeg[6];
                        nArraySeqSeg[6] = nArraySeg[5];
                        nArraySeqRep[0] = 8;
	                    nArraySeqRep[1] = 4;
	                    nArraySeqRep[2] = 6;
	                    nArraySeqRep[3] = 3;
	                    nArraySeqRep[4] = 2;
	                    nArraySeqRep[5] = 2;
	                    nArraySeqRep[6] = 5;

                        nArraySeqJmpTrg[0] = 0;
                        nArraySeqJmpTrg[1] = 0;
                        nArraySeqJmpTrg[2] = 0;
                        nArraySeqJmpTrg[3] = 0;
                        nArraySeqJmpTrg[4] = 0;
                        nArraySeqJmpTrg[5] = 0;
                        nArraySeqJmpTrg[6] = 0;

                        //Sequence 3
                        instr.DoCommand(":SEQ:SEL 3");
                        // Seven rows is the most any table here uses, still within ARRAY_LENGTH of
                        // 8.
                        nRows = 7;
                        for (iSeg = 0; iSeg < nRows; iSeg++)
                        {
                            strCommand = string.Format(":SEQ:DEF {0},{1},{2},{3}", iSeg + 1, nArraySeqSeg[iSeg], nArraySeqRep[iSeg], nArraySeqJmpTrg[iSeg]);
                            instr.DoCommand(strCommand);
                        }

                         strCommand = string.Format("Creating the third sequence table for Channel{0}\n\n", i);
                        Console.WriteLine(strCommand);
                        nArraySeq[2] = 3;



                        //ASSIGN SEQUENCE VOLTAGE
                        //---------------------------------
                        instr.DoCommand("FUNC:MODE SEQ");
                        // With the mode set to SEQ, each of the three sequences is selected and
                        // given amplitude 0.5 and offset 0, as was done for the segments.
                        for (int iSeq1 = 0; iSeq1 < nArraySeq.Length; iSeq1++)
                        {
                            strCommand = string.Format(":SEQ:SEL {0}", nArraySeq[iSeq1]);
                            instr.DoCommand(strCommand);
                            strCommand = string.Format(System.Globalization.CultureInfo.InvariantCulture, ":VOLT:LEV:AMPL {0}", 0.5);
                            instr.DoCommand(strCommand);
                            strCommand = string.Format(":VOLT:LEV:OFFS {0}", 0);
                            instr.DoCommand(strCommand);
                        }

                        //--------- ADVANCE SEQUENCE TABLE ---------
                        nArrayAseq[0] = nArraySeq[0];
	                    nArrayAseq[1] = nArraySeq[1];
	                    nArrayAseq[2] = nArraySeq[2];

                        // The advanced table plays sequence 1 twice, sequence 2 four times and
                        // sequence 3 three times. The repeat and jump arrays are reused with new
                        // values for rows 0 to 2.
                        nRows = 3;
                        nArraySeqRep[0] = 2;
	                    nArraySeqRep[1] = 4;
                        nArraySeqRep[2] = 3;

                        nArraySeqJmpTrg[0] = 0;
                        nArraySeqJmpTrg[1] = 0;
                        nArraySeqJmpTrg[2] = 0;

                        for (iSeq = 0; iSeq < nRows; iSeq++)
                        {
                            // The first row becomes ":ASEQ:DEF 1,1,2,0".
                            strCommand = string.Format(":ASEQ:DEF {0},{1},{2},{3}", iSeq + 1, nArrayAseq[iSeq], nArraySeqRep[iSeq], nArraySeqJmpTrg[iSeq]);
                            instr.DoCommand(strCommand);
                        }

                        // ASEQ mode is selected only after all three rows are defined.
                        instr.DoCommand(":FUNC:MODE ASEQ");
                        strCommand = string.Format("Creating the advance sequence table for Channel{0}\n\n", i);
                        Console.WriteLine(strCommand);
                        if ((strModel == "WX2184") || (strModel == "WX1284") || (strModel == "WX2184C") || (strModel == "WX1284C"))
                        {
                            // Skips the mirrored partner channel.
                            nCh = nCh + 2;
                        }
                        else
                        {
                            nCh = nCh + 1;
                        }
                    }
                    // Every DoCommand has already drained the error queue, so this reply is
                    // normally "0,No error".
                    strResult = instr.DoQueryString(":SYST:ERR?");

                    // Printed once, after the last channel.
                    Console.WriteLine(strResult);
                }
                else
                {
                    strCommand = string.Format("\nArbitrary Sequence not supported by this Model:{0}\n", strModel);
                    Console.WriteLine(strCommand);
                }               

            }



            catch (Exception ex)
            {
                // VISA failures arrive here as ApplicationException from CheckVisaStatus, and only
                // the message text is printed.
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // instr is null when the constructor failed, which leaves nothing to close here.
                if (instr != null)
                {
                    instr.Close();
                }
            }

  
            // Keeps the console window open until Enter is pressed, on success or failure.
            Console.WriteLine("Done - Press Enter to Exit");
            Console.ReadLine();
        }
        /// <summary>
        /// Shared sample buffer written by calculateSinusoidWaveform; it is null until Main
        /// allocates it.
        /// </summary>
        static double[] mBlock = null;
        //'Calculate a sinusoid that is dCycles cycles long and starts at
        //'dStartPhase degrees.
        private static double[] calculateSinusoidWaveform(long lPoints, double dCycles, double dStartPhase)
        {
            // Degrees are converted to radians; every caller here passes 0.
            double rStartPhase = dStartPhase * System.Math.PI / 180.0;//converting deg to rad
            // The phase step per sample is 2π·dCycles/lPoints. For 384 points and 1 cycle it is
            // about 0.01636 rad, so sample 96 reaches sin(π/2) = 1 and sample 384 would complete
            // the cycle.
            double rFreq = 1.0 / lPoints * System.Math.PI * 2.0 * dCycles;
            for (long i = 0; i < lPoints; i++)
            {
                // Writes into the shared buffer, so an lPoints beyond mBlock's length throws
                // IndexOutOfRangeException. Entries at index lPoints and above keep earlier
                // values.
                mBlock[i] = System.Math.Sin(rFreq * i + rStartPhase);
        }

        // The shared buffer is returned, not a copy, so the result is valid only until the next
        // call.
        return mBlock;
        }
         //This function converts values in the -1 to +1 range to DAC values.
        //It writes each two consecutive bytes one above the other.
        private static byte[] ConvertWaveformDoubleToDAC(double[] data, int size, string strModel)
        {
        double dv;
        long x;
        // Two bytes per sample.
        byte[] arr = new byte[size * 2];
         double wfmmax12Bit = 2047.0;
        long DACoffset12Bit = 2048L;
        long delta;      
        long wfmoffset;
        long i;
        double wfmmax = 8191.0;
        long DACoffset = 8192L;
        double wfmmaxModel = 2047.0;
        long DACoffsetModel = 2048L;
            
          // The listed model strings use a 14-bit scale (peak 8191 around midpoint 8192); any
          // other model string uses a 12-bit scale (peak 2047 around 2048).
          if ((strModel=="WX2181B" || strModel=="WX2182B" || strModel=="WX1281B" || strModel=="WX1282B" || strModel=="WS8351" || strModel=="WS8352" || strModel=="WX2181BD" || strModel=="WX2182BD" || strModel=="WX1281BD" || strModel=="WX1282BD" ) || (strModel=="WX2184" || strModel== "WX1284" || strModel=="WX2181C" || strModel=="WX2182C" || strModel=="WX1281C" || strModel=="WX1282C" || strModel=="WX2184C" || strModel== "WX1284C"))
            { 
                wfmmaxModel = wfmmax;
                DACoffsetModel =  DACoffset;            
            }
            else
            {
                wfmmaxModel = wfmmax12Bit;
                DACoffsetModel =  DACoffset12Bit;
            }

        // x is always 2*i, so both conditions end the loop together; data must hold at least size
        // values.
        for (i = 0, x = 0; i < size && x < size * 2; x = x + 2, i++)
        {
            dv = data[i];
            // The cast to long truncates toward zero. On the 14-bit scale, dv = 1 gives 8192 +
            // 8191 = 16383 (0x3FFF), dv = 0 gives 8192 (0x2000), dv = -1 gives 1, and dv = 0.5
            // gives 8192 + 4095 = 12287.
            delta = (long)(wfmmaxModel * dv);
        
            wfmoffset = DACoffsetModel + delta;
            
            // Low byte first, then high byte, so 16383 is written as 0xFF, 0x3F.
            arr[x] = (byte)(wfmoffset & 0xFF);
            arr[x + 1] = (byte)((wfmoffset & 0xFF00) >> 8);
        }    
        return arr;
        }
}
}

/*
 * Downloads sine segments to an arbitrary waveform generator over VISA. Main opens a
 * VisaInstrument, resets it and reads the model from the *IDN? reply, and that model sets the
 * channel count, sample rate and DAC scaling. For each channel it programs, eight segments are
 * built by calculateSinusoidWaveform into the shared mBlock buffer. Each one is turned at once
 * into 16-bit little-endian DAC words by ConvertWaveformDoubleToDAC, defined on the instrument and
 * sent as an IEEE definite-length block. Every segment then gets an amplitude and offset, one more
 * error-queue entry is printed, and the session is closed in finally.
 */
using System;
using System.Text;

namespace ArbitraryWaveformCs_visa
{
    internal class ArbitraryWaveform_visa
    {
        /// <summary>
        /// Capacity of mBlock in points; a segment longer than this would run past the end of the
        /// buffer in calculateSinusoidWaveform.
        /// </summary>
        private const int MAX_ARBITRARY_MEMORY_SIZE = 64000000;
        /// <summary>
        /// Scratch buffer shared by every segment: calculateSinusoidWaveform overwrites it on each
        /// call, so its result must be converted before the next call.
        /// </summary>
        private static double[] mBlock = null;
        private static VisaInstrument instr;


        private static void Main(string[] args)
        {
            try
            {
                mBlock = new double[MAX_ARBITRARY_MEMORY_SIZE];

                string strVisaAddress = "TCPIP::192.168.0.180::5025::SOCKET";
                // The first argument, when given, is the VISA address of the instrument.
                if (args.Length > 0) strVisaAddress = args[0];

                instr = new VisaInstrument(strVisaAddress);
                instr.DoCommand("*CLS");
                instr.DoCommand("*RST");

                string strCommand;
                string strModel;
                StringBuilder strResult;

                strResult = instr.DoQueryString("*OPC?");
                strResult = instr.DoQueryString("*IDN?");
                Console.Write("Instrument is: {0}\n", strResult);

                int ind;
                // The model is the second comma-separated field of the *IDN? reply, e.g.
                // "A,M1,S,F" gives "M1"; a reply with fewer than two commas makes Substring throw,
                // which the catch below reports.
                ind = strResult.ToString().IndexOf(',');
                strModel = strResult.ToString().Substring(ind + 1);
                ind = strModel.IndexOf(',');
                strModel = strModel.Substring(0, ind);
                int nChannelCount;
                double dSampleRate;

                // Eight segment lengths in points; segment n (1-based) gets n sine cycles, so
                // segment 1 is one cycle over 384 points and segment 8 is eight cycles over 204800
                // points.
                int[] nSegmentSize = new int[8];
                nSegmentSize[0] = 384;
                nSegmentSize[1] = 4096;
                nSegmentSize[2] = 81920;
                nSegmentSize[3] = 10240;
                nSegmentSize[4] = 384;
                nSegmentSize[5] = 4096;
                nSegmentSize[6] = 40960;
                nSegmentSize[7] = 204800;

                short interface_type = instr.getInterfaceType();

                if (strModel == "WX2184" || strModel == "WX1284" || strModel == "WX2184C" || strModel == "WX1284C") //4ch box
                {
                    nChannelCount = 4;
                    dSampleRate = 7.5e7;
                }
                else //2ch box
                {

                    nChannelCount = 2;
                    dSampleRate = 1e7;
                }

                long ch;
                long chNumber;
                long seg;
                long seglen;
                long[] SegId = new long[8];
                // Four-channel models step by 2, programming channels 1 and 3 with trace mode DUPL
                // set below; other models program channels 1 and 2.
                for (ch = 0; ch < nChannelCount; ch += (strModel == "WX2184" || strModel == "WX1284" || strModel == "WX2184C" || strModel == "WX1284C") ? 2 : 1) //4ch box
                {

                    chNumber = ch + 1;
                    strCommand = string.Format(":INST:SEL {0}", chNumber);
                    instr.DoCommand(strCommand);

                    instr.DoCommand(":FUNC:MODE USER");
                    strCommand = string.Format(":FREQ:RAST {0}", dSampleRate);
                    instr.DoCommand(strCommand);

                    instr.DoCommand(":OUTP ON");
                    instr.DoCommand(":OUTP:SYNC ON");

                    if (strModel == "WX2184" || strModel == "WX1284" || strModel == "WX2184C" || strModel == "WX1284C") //4ch box
                        instr.DoCommand(":TRAC:MODE DUPL");

                    for (seg = 0; seg < nSegmentSize.Length; seg++)
                    {
                        seglen = nSegmentSize[seg];

                        // Converted immediately because the returned array is the shared mBlock;
                        // the result holds two bytes per point.
                        byte[] data = ConvertWaveformDoubleToDAC(calculateSinusoidWaveform(nSegmentSize[seg], 1 + seg, 0), nSegmentSize[seg], strModel);
                        strCommand = string.Format(":TRAC:DEF {0},{1}", (seg + 1), seglen);
                        instr.DoCommand(strCommand);

                        strCommand = string.Format(":TRAC:SEL {0}", (seg + 1));
                        instr.DoCommand(strCommand);

                        // On GPIB an *OPC? is sent and the status byte is polled for a waiting
                        // message before the large block write starts.
                        if (interface_type == visa32.VI_INTF_GPIB)
                        {
                            strCommand = "*OPC?";
                            instr.VisaSendQueryWithSTB(strCommand);
                        }

                        // DoCommandIEEEBlock appends the digit count and the byte count, e.g. 384
                        // points give 768 bytes and the header ":TRAC:DATA #3768".
                        instr.DoCommandIEEEBlock(":TRAC:DATA #", data);
                        SegId[seg] = seg + 1;
                        strCommand = string.Format("Download wave for channel {0}, segment {1}\n", chNumber, SegId[seg]);
                        Console.WriteLine(strCommand);

                        // Forces collection of the per-segment byte array before the next one is
                        // built, up to 409600 bytes for segment 8.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                    }

                    // Runs over all eight SegId entries, which the loop above filled with 1 to 8.
                    for (seg = 0; seg < SegId.Length; seg++)
                    {
                        strCommand = string.Format(":TRAC:SEL {0}", SegId[seg]);
                        instr.DoCommand(strCommand);

                        // Invariant culture keeps "0.5" with a decimal point whatever the local
                        // settings.
                        strCommand = string.Format(System.Globalization.CultureInfo.InvariantCulture, ":VOLT:LEV:AMPL {0}", 0.5);
                        instr.DoCommand(strCommand);

                        strCommand = string.Format(":VOLT:LEV:OFFS {0}", 0.0);
                        instr.DoCommand(strCommand);
                    }

                }

                // Prints one final error-queue entry after all channels are programmed.
                strResult = instr.DoQueryString(":SYST:ERR?");
                Console.WriteLine(strResult);

            }

            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            finally
            {
                // instr stays null when the constructor throws; the constructor then closes its
                // own handles.
                if (instr != null)
                {
                    instr.Close();
                }
            }

            // Keeps the console open until Enter is pressed.
            Console.WriteLine("Done - Press Enter to Exit");
            Console.ReadLine();
        }

        private static double[] calculateSinusoidWaveform(long lPoints, double dCycles, double dStartPhase)
        {
            double dDeltaT;
            double dStartPhaseRad;

            // The start phase is given in degrees and converted to radians.
            dStartPhaseRad = dStartPhase * Math.PI / 180;

            // The phase step per point is 2π·dCycles/lPoints; for 384 points and 1 cycle it is
            // about 0.01636 rad, so point 96 lands on sin(π/2) = 1.
            dDeltaT = 1.0 / lPoints * Math.PI * 2.0 * dCycles;

            // Only the first lPoints entries are written; the rest of mBlock keeps values from
            // earlier calls.
            for (long i = 0; i < lPoints; i++)
            {
                mBlock[i] = Math.Sin(dDeltaT * i + dStartPhaseRad);
            }
            return mBlock;
        }

        private static byte[] ConvertWaveformDoubleToDAC(double[] data, int size, string strModel)
        {
            double DAC_AMP = 2047.0;
            long nPointIndex;
            long ii;
            double dValue;

            double DAC_AMP_MODEL;

            long DAC_OFFS_MODEL;
            long DAC_OFFS = 2048;

            double DAC_AMP_2182C = 8191.0;
            long DAC_OFFS_2182C = 8192;

            // Listed models use the 14-bit scale 8192 ± 8191, mapping -1..1 to 1..16383; all
            // others use the 12-bit scale 2048 ± 2047, giving 1..4095.
            if (strModel == "WX2181B" || strModel == "WX2182B" || strModel == "WX1281B" || strModel == "WX1282B" || strModel == "WS8351" || strModel == "WS8352" || strModel == "WX2181BD" || strModel == "WX2182BD" || strModel == "WX1281BD" || strModel == "WX1282BD" || strModel == "WX2184" || strModel == "WX1284" || strModel == "WX2182C" || strModel == "WX2181C" || strModel == "WX1281C" || strModel == "WX1282C" || strModel == "WX2184C" || strModel == "WX1284C")
            {
                DAC_AMP_MODEL = DAC_AMP_2182C;
                DAC_OFFS_MODEL = DAC_OFFS_2182C;
            }
            else
            {
                DAC_AMP_MODEL = DAC_AMP;
                DAC_OFFS_MODEL = DAC_OFFS;
            }

            byte[] output = new byte[size * 2];

            // Both conditions end together after size points; ii advances two bytes per point.
            for (nPointIndex = 0, ii = 0; (nPointIndex < size) && (ii < size * 2); ii += 2, nPointIndex++)
            {
                dValue = data[nPointIndex];

                // The cast truncates toward zero: 0.5 on the 14-bit scale gives 8192 + 4095 =
                // 12287, stored as bytes 0xFF then 0x2F.
                long iDACValue = DAC_OFFS_MODEL + (long)(DAC_AMP_MODEL * (dValue));

                //LSB - little endian
                output[ii] = (byte)(iDACValue & 0xFF);
                output[ii + 1] = (byte)((iDACValue & 0xFF00) >> 8);
            }
            return output;
        }
    }
}

/*
 * Runs the two built programs against the Instrument class over loopback TCP and checks their
 * console output and the messages Instrument received. The checks cover per-channel command order,
 * segment lengths, sequence definitions, amplitude formatting and the first waveform samples. A
 * last test points both programs at a closed port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// Segment lengths in samples, from segment 1 on; each must appear as ':TRAC:DEF n,length'
    /// followed by a block of twice that many bytes.
    /// </summary>
    private static readonly int[] nSegmentLengths = { 384, 4096, 81920, 10240, 384, 4096, 40960, 204800 };

    // Starts a built program as its users do, with standard input closed and a locale whose
    // decimal mark is a comma, and returns what it printed.
    private static string Run(string strProgram, string strAddress)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet");
        // Under this locale, a program formatting by current culture would send '0,5', which the
        // ':VOLT:LEV:AMPL 0.5' counts catch.
        start.Environment["LC_ALL"] = "de_DE.UTF-8";
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, strProgram + ".dll"));
        start.ArgumentList.Add(strAddress);
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        using (Process process = Process.Start(start))
        {
            // Closing input lets the program's final wait for Enter see end of input and exit;
            // otherwise the 120-second wait fails.
            process.StandardInput.Close();
            string strOutput = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(120000));
            return strOutput;
        }
    }

    // Runs the program against the instrument stand-in on a free port and returns what the
    // stand-in received, less the error queue polls.
    private static List<Instrument.Message> RunAgainst(string strProgram, string strModel, out string strOutput)
    {
        Instrument instrument = new Instrument(0, strModel, TextWriter.Null);
        instrument.Start();
        strOutput = Run(strProgram, string.Format("TCPIP::127.0.0.1::{0}::SOCKET", instrument.Port));
        // Dropping error-queue polls keeps the expected command runs contiguous for the range
        // checks.
        return instrument.Received.Where(m => m.Text != ":SYST:ERR?").ToList();
    }

    private static int Sample(byte[] byBlock, int nIndex)
    {
        // Sample n is the two bytes at offset 2n, in host byte order, low byte first on
        // little-endian machines.
        return BitConverter.ToUInt16(byBlock, 2 * nIndex);
    }

    [Fact]
    public void SequenceProgramBuildsSegmentsAndSequencesOnFourChannelModel()
    {
        List<Instrument.Message> received = RunAgainst("ArbitrarySequenceCs_visa", "WX2184C", out string strOutput);
        List<string> texts = received.Select(m => m.Text).ToList();

        Assert.Contains("Instrument is: StandIn,WX2184C,", strOutput);
        Assert.EndsWith("0,No error\nDone - Press Enter to Exit\n", strOutput);
        // Channel 2 is never selected: messages from ':INST:SEL 1' up to ':INST:SEL 3' count as
        // channel 1, the rest as channel 3.
        Assert.DoesNotContain(":INST:SEL 2", texts);
        int nChannel1 = texts.IndexOf(":INST:SEL 1");
        int nChannel3 = texts.IndexOf(":INST:SEL 3");
        Assert.True(nChannel1 >= 0 && nChannel3 > nChannel1);

        foreach (List<Instrument.Message> channel in new[] { received.GetRange(nChannel1, nChannel3 - nChannel1), received.GetRange(nChannel3, received.Count - nChannel3) })
        {
            List<string> channelTexts = channel.Select(m => m.Text).ToList();
            Assert.Contains(":TRAC:MODE DUPL", channelTexts);
            Assert.Contains(":FREQ:RAST 75000000", channelTexts);
            // Eight segments and three sequences each get their amplitude with a decimal point.
            Assert.Equal(11, channelTexts.Count(t => t == ":VOLT:LEV:AMPL 0.5"));
            for (int n = 0; n < nSegmentLengths.Length; n++)
            {
                int nDefine = channelTexts.IndexOf(string.Format(":TRAC:DEF {0},{1}", n + 1, nSegmentLengths[n]));
                Assert.True(nDefine >= 0);
                // The first block at or after the define is measured, so a missing block would
                // pick up a later segment's and fail.
                Assert.Equal(2 * nSegmentLengths[n], channel.Skip(nDefine).First(m => m.Block != null).Block.Length);
            }
            int nSequence1 = channelTexts.IndexOf(":SEQ:SEL 1");
            // The three sequence definitions must follow ':SEQ:SEL 1' directly; the advanced steps
            // must be followed at once by ':FUNC:MODE ASEQ'.
            Assert.Equal(new[] { ":SEQ:DEF 1,5,2,0", ":SEQ:DEF 2,1,4,0", ":SEQ:DEF 3,8,6,0" }, channelTexts.GetRange(nSequence1 + 1, 3));
            int nAdvanced = channelTexts.IndexOf(":ASEQ:DEF 1,1,2,0");
            Assert.Equal(new[] { ":ASEQ:DEF 1,1,2,0", ":ASEQ:DEF 2,2,4,0", ":ASEQ:DEF 3,3,3,0", ":FUNC:MODE ASEQ" }, channelTexts.GetRange(nAdvanced, 4));
        }

        byte[] bySegment1 = received.First(m => m.Block != null).Block;
        // Low byte first, 0x00 then 0x20 makes sample 0 = 0x2000 = 8192; sample 96 must reach
        // 16383.
        Assert.Equal(new byte[] { 0x00, 0x20 }, bySegment1.Take(2));
        Assert.Equal(16383, Sample(bySegment1, 96));
    }

    [Fact]
    public void SequenceProgramRefusesUnsupportedModel()
    {
        List<Instrument.Message> received = RunAgainst("ArbitrarySequenceCs_visa", "WS8351", out string strOutput);

        Assert.Contains("Arbitrary Sequence not supported by this Model:WS8351", strOutput);
        Assert.DoesNotContain(received, m => m.Text.StartsWith(":TRAC:DEF"));
    }

    [Fact]
    public void WaveformProgramLoadsTwoChannelModelWithTwelveBitScale()
    {
        List<Instrument.Message> received = RunAgainst("ArbitraryWaveformCs_visa", "WX1282", out string strOutput);
        List<string> texts = received.Select(m => m.Text).ToList();

        Assert.EndsWith("0,No error\nDone - Press Enter to Exit\n", strOutput);
        Assert.Equal(2, texts.Count(t => t == ":FREQ:RAST 10000000"));
        Assert.DoesNotContain(":TRAC:MODE DUPL", texts);
        // Each channel must hold, in order, a select plus amplitude and offset for segments 1 to
        // 8; splitting at ':INST:SEL 2' gives exactly two parts.
        string strLevels = string.Join("\n", Enumerable.Range(1, 8).Select(n => string.Format(":TRAC:SEL {0}\n:VOLT:LEV:AMPL 0.5\n:VOLT:LEV:OFFS 0", n)));
        string[] strChannels = string.Join("\n", texts).Split(":INST:SEL 2\n");
        Assert.Equal(2, strChannels.Length);
        Assert.All(strChannels, strChannel => Assert.Contains(strLevels, strChannel));
        Assert.Contains(":INST:SEL 1", texts);

        byte[] bySegment1 = received.First(m => m.Block != null).Block;
        // On the twelve-bit scale, sample 0 is 2048, the middle of 0 to 4095, and sample 96 is the
        // top, 4095.
        Assert.Equal(2048, Sample(bySegment1, 0));
        Assert.Equal(4095, Sample(bySegment1, 96));
    }

    [Fact]
    public void ProgramsReportNoInstrumentAtAddress()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener at once leaves a port that was just free but where nothing
        // answers, so connecting is refused.
        listener.Stop();

        foreach (string strProgram in new[] { "ArbitrarySequenceCs_visa", "ArbitraryWaveformCs_visa" })
        {
            string strOutput = Run(strProgram, string.Format("TCPIP::127.0.0.1::{0}::SOCKET", nPort));
            Assert.Equal("Failed to open Session\nDone - Press Enter to Exit\n", strOutput);
        }
    }
}

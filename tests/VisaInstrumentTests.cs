/*
 * Drives VisaInstrument against the Instrument class on a free loopback port. A value set by
 * command reads back as double and int, and DoCommand prints an unknown header's queued error. A
 * query left unanswered times out into an ApplicationException.
 */
using System;
using System.IO;
using Xunit;

public class VisaInstrumentTests
{
    [Fact]
    public void SessionHelperQueriesValuesAndReportsInstrumentErrors()
    {
        Instrument instrument = new Instrument(0, "WX2184C", TextWriter.Null);
        instrument.Start();
        VisaInstrument instr = new VisaInstrument(string.Format("TCPIP::127.0.0.1::{0}::SOCKET", instrument.Port));
        TextWriter console = Console.Out;
        try
        {
            instr.DoCommand(":FREQ:RAST 75000000");
            Assert.Equal(75e6, instr.DoQueryValueDouble(":FREQ:RAST?"));
            Assert.Equal(75000000, instr.DoQueryValueInt(":FREQ:RAST?"));

            // A query of a header never set is rejected with an error in the queue.
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            instr.DoCommand(":TRAC:NONE?");
            Assert.Contains("ERROR(s) for command ':TRAC:NONE?'", output.ToString());
            Assert.Contains("-113,Undefined header", output.ToString());
            // Reporting the error already took it off Instrument's queue, so the next poll finds
            // the queue empty.
            Assert.Equal("0,No error", instr.DoQueryString(":SYST:ERR?").ToString());

            instr.VisaSendQueryWithSTB("*OPC?");
            Assert.StartsWith("StandIn,WX2184C,", instr.DoQueryString("*IDN?").ToString());

            instr.SetTimeoutSeconds(1);
            // Instrument sends nothing for an unknown query, so the read waits out the one-second
            // timeout.
            Assert.Throws<ApplicationException>(() => instr.DoQueryString(":TRAC:NONE?"));
        }
        finally
        {
            Console.SetOut(console);
            instr.Close();
        }
    }
}

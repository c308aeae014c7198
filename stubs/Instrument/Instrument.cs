// Stand-in for the arbitrary waveform generator that both programs drive: these machines have no
// such device. It answers the queries that the programs send, keeps all that it received and
// checks nothing else. Start: dotnet run --project stubs/Instrument -- [port] [model]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class Instrument
{
    // One message: its text, and for a definite-length block its header and raw bytes.
    public class Message
    {
        public string Text;
        public byte[] Block;
    }

    private TcpListener m_listener;
    private string m_strModel;
    private TextWriter m_log;
    private List<Message> m_received = new List<Message>();
    private Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private Queue<string> m_errors = new Queue<string>();

    public Instrument(int nPort, string strModel, TextWriter log)
    {
        m_strModel = strModel;
        m_log = log;
        m_listener = new TcpListener(IPAddress.Loopback, nPort);
        m_listener.Start();
    }

    public int Port
    {
        get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
    }

    public List<Message> Received
    {
        get { lock (m_received) return new List<Message>(m_received); }
    }

    private static void Main(string[] args)
    {
        int nPort = args.Length > 0 ? int.Parse(args[0]) : 5025;
        string strModel = args.Length > 1 ? args[1] : "WX2184C";
        Instrument instrument = new Instrument(nPort, strModel, Console.Out);
        Console.WriteLine("Instrument stand-in {0} listening on 127.0.0.1:{1}", strModel, instrument.Port);
        instrument.Serve();
    }

    public void Start()
    {
        new Thread(Serve) { IsBackground = true }.Start();
    }

    // Serves one connection after another.
    public void Serve()
    {
        while (true)
        {
            using (TcpClient client = m_listener.AcceptTcpClient())
            {
                try
                {
                    Read(client.GetStream());
                }
                catch (IOException)
                {
                    // A connection that breaks off ends; the next one is served.
                }
            }
        }
    }

    private void Read(Stream stream)
    {
        BufferedStream input = new BufferedStream(stream);
        StringBuilder sbText = new StringBuilder();
        int nByte;
        while ((nByte = input.ReadByte()) >= 0)
        {
            if (nByte == '#')
            {
                // '#', one digit d, d digits of the byte count, then that many raw bytes.
                byte[] byDigits = new byte[input.ReadByte() - '0'];
                input.ReadExactly(byDigits);
                byte[] byBlock = new byte[int.Parse(Encoding.ASCII.GetString(byDigits))];
                input.ReadExactly(byBlock);
                Receive(sbText.ToString().Trim(), byBlock, stream);
                sbText.Clear();
            }
            else if (nByte == '\n')
            {
                Receive(sbText.ToString().Trim(), null, stream);
                sbText.Clear();
            }
            else
            {
                sbText.Append((char)nByte);
            }
        }
    }

    private void Receive(string strText, byte[] byBlock, Stream stream)
    {
        if (strText.Length == 0 && byBlock == null)
            return;
        lock (m_received)
            m_received.Add(new Message { Text = strText, Block = byBlock });
        if (byBlock != null)
        {
            m_log.WriteLine("{0} <{1} bytes>", strText, byBlock.Length);
            return;
        }
        m_log.WriteLine(strText);

        int nSpace = strText.IndexOf(' ');
        string strHeader = (nSpace < 0 ? strText : strText.Substring(0, nSpace)).TrimStart(':').ToUpperInvariant();
        string strValue = nSpace < 0 ? "" : strText.Substring(nSpace + 1).Trim();
        string strReply = null;
        if (strHeader == "*IDN?")
            strReply = string.Format("StandIn,{0},0000001,1.0", m_strModel);
        else if (strHeader == "*OPC?")
            strReply = "1";
        else if (strHeader == "SYST:ERR?")
            strReply = m_errors.Count > 0 ? m_errors.Dequeue() : "0,No error";
        else if (strHeader.EndsWith("?"))
        {
            // Any other query gives the value last set under its header, if there is one.
            if (!m_values.TryGetValue(strHeader.TrimEnd('?'), out strReply))
                m_errors.Enqueue("-113,Undefined header");
        }
        else if (strHeader == "*CLS")
            m_errors.Clear();
        else if (strHeader == "*RST")
            m_values.Clear();
        else
            m_values[strHeader] = strValue;

        if (strReply != null)
        {
            byte[] byReply = Encoding.ASCII.GetBytes(strReply + "\n");
            stream.Write(byReply, 0, byReply.Length);
        }
    }
}

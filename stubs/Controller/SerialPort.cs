// Stand-in for the System.IO.Ports members the app calls. A port name is attached to a
// ControllerStandIn; bytes written reach it, and its replies arrive through DataReceived on
// another thread, in pieces, as on a real port. Compiled only into the tests.
using System.Text;
using GSPROController.Stubs;

namespace System.IO.Ports;

/// <summary>
/// System.IO.Ports.Parity also has Odd, Even, Mark and Space; this stub has only None.
/// </summary>
public enum Parity { None }

/// <summary>
/// System.IO.Ports.StopBits also has None, Two and OnePointFive; this stub has only One.
/// </summary>
public enum StopBits { One }

/// <summary>
/// System.IO.Ports.Handshake also has XOnXOff, RequestToSend and RequestToSendXOnXOff; this stub
/// has only None.
/// </summary>
public enum Handshake { None }

/// <summary>
/// The library's arguments carry an EventType (Chars or Eof); these carry nothing.
/// </summary>
public class SerialDataReceivedEventArgs : EventArgs
{
}

public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

public class SerialPort : IDisposable
{
    private const int PieceSize = 16;
    private static readonly Dictionary<string, ControllerStandIn> Attached = new();

    private readonly StringBuilder _input = new();
    private readonly int _baudRate;
    private ControllerStandIn? _controller;
    private Task _delivery = Task.CompletedTask;

    public SerialPort(string portName, int baudRate)
    {
        PortName = portName;
        _baudRate = baudRate;
    }

    /// <summary>
    /// Parity, data bits and stop bits are ignored here, while the library configures the port with
    /// them.
    /// </summary>
    public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        : this(portName, baudRate)
    {
    }

    public string PortName { get; }
    public Handshake Handshake { get; set; }
    public int ReadTimeout { get; set; } = -1;
    public int WriteTimeout { get; set; } = -1;
    public string NewLine { get; set; } = "\n";
    public bool DtrEnable { get; set; }
    public bool RtsEnable { get; set; }
    public bool IsOpen => _controller != null;

    public event SerialDataReceivedEventHandler? DataReceived;

    public static void Attach(string portName, ControllerStandIn controller)
    {
        lock (Attached) Attached[portName] = controller;
    }

    public static void Detach(string portName)
    {
        lock (Attached) Attached.Remove(portName);
    }

    public static string[] GetPortNames()
    {
        lock (Attached) return Attached.Where(a => !a.Value.InBootloader).Select(a => a.Key).ToArray();
    }

    public void Open()
    {
        if (IsOpen)
            throw new InvalidOperationException("The port is already open.");
        lock (Attached)
        {
            if (!Attached.TryGetValue(PortName, out var controller) || controller.InBootloader)
                throw new IOException($"The port '{PortName}' does not exist.");
            _controller = controller;
        }
    }

    /// <summary>Closing a port opened at 1200 baud is the touch that sends the controller to its bootloader.</summary>
    public void Close()
    {
        if (_baudRate == 1200)
            _controller?.EnterBootloader();
        _controller = null;
    }

    public void Dispose() => Close();

    public void WriteLine(string text)
    {
        var controller = _controller ?? throw new InvalidOperationException("The port is closed.");
        var replies = controller.Receive(Encoding.UTF8.GetBytes(text + NewLine));
        if (replies.Count == 0) return;

        // Replies go out after any earlier ones, a few bytes per DataReceived event, so two short
        // lines can arrive in one event.
        var pieces = string.Concat(replies).Chunk(PieceSize).Select(c => new string(c)).ToList();
        lock (_input)
            _delivery = _delivery.ContinueWith(_ =>
            {
                foreach (var piece in pieces)
                {
                    if (!IsOpen) return;
                    lock (_input) _input.Append(piece);
                    DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
                }
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// Unlike the library, which throws InvalidOperationException on a closed port, this returns
    /// whatever is buffered even after Close.
    /// </summary>
    public string ReadExisting()
    {
        lock (_input)
        {
            var text = _input.ToString();
            _input.Clear();
            return text;
        }
    }

    /// <summary>
    /// No open-port check is made here, unlike the library; the buffer is polled every 10 ms until
    /// a line or the deadline.
    /// </summary>
    public string ReadLine()
    {
        var deadline = ReadTimeout < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(ReadTimeout);
        while (true)
        {
            lock (_input)
            {
                var text = _input.ToString();
                var end = text.IndexOf(NewLine, StringComparison.Ordinal);
                if (end >= 0)
                {
                    _input.Remove(0, end + NewLine.Length);
                    return text[..end];
                }
            }
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException("The operation has timed out.");
            Thread.Sleep(10);
        }
    }
}

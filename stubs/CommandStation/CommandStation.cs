// Stand-in for the serial XpressNet interface and the command station behind it, which are not on
// these machines. It opens a Linux pseudo-terminal, gives its slave side to the library as the port
// (PortName) and answers the library's frames on the master side from the state it keeps for each
// loco and each turnout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace XpressnetStandIn
{
    public class CommandStation : IDisposable
    {
        class Loco
        {
            public byte StepCode = 0x02;//28 steps until set
            public byte SpeedAndDirection;
            public byte FunctionsA;
            public byte FunctionsB;
            public bool HeldByAnotherDevice;
        }

        //step codes of the information reply for the instructions 0x10 to 0x13 (14, 27, 28, 128 steps)
        private static readonly byte[] StepCodes = { 0x00, 0x01, 0x02, 0x04 };

        private readonly object _lock = new object();
        private readonly Dictionary<int, Loco> _locos = new Dictionary<int, Loco>();
        //turnout state: 0 never operated, 1 last switched to output 1, 2 to output 2
        private readonly Dictionary<int, int> _turnouts = new Dictionary<int, int>();
        private readonly FileStream _master;
        private readonly SafeFileHandle _slave;

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);
        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        public CommandStation()
        {
            int fd = posix_openpt(2 | 0x100);//O_RDWR | O_NOCTTY
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            PortName = Marshal.PtrToStringAnsi(ptsname(fd));
            _master = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 0);
            //held open so that the master side stays readable while the library is disconnected
            _slave = File.OpenHandle(PortName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            Thread reader = new Thread(ReadFrames);
            reader.IsBackground = true;
            reader.Start();
        }

        //the path of the slave side, to be opened as the serial port
        public string PortName { get; }

        //bytes written at a time, with a pause between, as a line that hands a frame to the port in
        //pieces; 0 writes each frame whole
        public int ChunkSize { get; set; }

        //a handheld takes the loco: the interface tells the PC without being asked
        public void OperateFromAnotherDevice(int address)
        {
            lock (_lock)
            {
                LocoAt(address).HeldByAnotherDevice = true;
                Send(0xE3, 0x40, (byte)(address >> 8), (byte)address);
            }
        }

        public void Dispose()
        {
            _master.Dispose();
            _slave.Dispose();
        }

        //frame length = low nibble of the header byte + header + checksum
        private void ReadFrames()
        {
            List<byte> frame = new List<byte>();
            byte[] rx = new byte[64];
            try
            {
                int count;
                while ((count = _master.Read(rx, 0, rx.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        frame.Add(rx[i]);
                        if (frame.Count == (frame[0] & 0x0F) + 2)
                        {
                            lock (_lock)
                                Answer(frame.ToArray());
                            frame.Clear();
                        }
                    }
                }
            }
            catch (IOException) { }//port closed
            catch (ObjectDisposedException) { }
        }

        private void Answer(byte[] f)
        {
            byte check = 0;
            foreach (byte b in f)
                check ^= b;
            if (check != 0)
                return;
            Loco loco;
            switch (f[0])
            {
                case 0xE4://speed and direction, function groups
                    //the two top bits of the high address byte mark a long address
                    loco = LocoAt((f[2] & 0x3F) * 256 + f[3]);
                    loco.HeldByAnotherDevice = false;
                    if (f[1] >= 0x10 && f[1] <= 0x13)
                    {
                        loco.StepCode = StepCodes[f[1] - 0x10];
                        loco.SpeedAndDirection = f[4];
                    }
                    else if (f[1] == 0x20)
                        loco.FunctionsA = f[4];
                    else if (f[1] == 0x21)
                        loco.FunctionsB = (byte)((loco.FunctionsB & 0xF0) | (f[4] & 0x0F));
                    else if (f[1] == 0x22)
                        loco.FunctionsB = (byte)((loco.FunctionsB & 0x0F) | (f[4] << 4));
                    Send(0x01, 0x04);
                    break;
                case 0xE3://loco information
                    loco = LocoAt((f[2] & 0x3F) * 256 + f[3]);
                    Send(0xE4, (byte)((loco.HeldByAnotherDevice ? 0x08 : 0x00) | loco.StepCode), loco.SpeedAndDirection, loco.FunctionsA, loco.FunctionsB);
                    break;
                case 0x80://emergency stop: speed 0, direction kept
                    foreach (Loco l in _locos.Values)
                        l.SpeedAndDirection &= 0x80;
                    Send(0x81, 0x00);
                    break;
                case 0x21://resume operation
                    Send(0x61, 0x01);
                    break;
                case 0x42://accessory information
                    SendAccessory(f[1], f[2] & 0x01);
                    break;
                case 0x52://accessory operation 1000DBBO
                    if ((f[2] & 0x08) != 0)
                        _turnouts[f[1] * 4 + ((f[2] >> 1) & 0x03)] = (f[2] & 0x01) + 1;
                    SendAccessory(f[1], (f[2] >> 2) & 0x01);
                    break;
            }
        }

        //42 A ITTNZZZZ: not busy, decoder with feedback, the nibble's two turnouts
        private void SendAccessory(int group, int nibble)
        {
            int first = group * 4 + nibble * 2;
            int info = 0x20 | (nibble << 4) | (TurnoutState(first + 1) << 2) | TurnoutState(first);
            Send(0x42, (byte)group, (byte)info);
        }

        private int TurnoutState(int turnout)
        {
            int state;
            _turnouts.TryGetValue(turnout, out state);
            return state;
        }

        private Loco LocoAt(int address)
        {
            Loco loco;
            if (!_locos.TryGetValue(address, out loco))
            {
                loco = new Loco();
                _locos[address] = loco;
            }
            return loco;
        }

        //writes the frame with its XOR checksum
        private void Send(params byte[] data)
        {
            byte[] tx = new byte[data.Length + 1];
            for (int i = 0; i < data.Length; i++)
            {
                tx[i] = data[i];
                tx[data.Length] ^= data[i];
            }
            int chunk = ChunkSize > 0 ? ChunkSize : tx.Length;
            for (int i = 0; i < tx.Length; i += chunk)
            {
                if (i > 0)
                    Thread.Sleep(2);
                _master.Write(tx, i, Math.Min(chunk, tx.Length - i));
            }
        }
    }
}

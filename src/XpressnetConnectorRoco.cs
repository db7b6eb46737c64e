using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;

namespace XpressnetLib
{
    class XpressnetSerialPort : SerialPort
    {
        private XpressnetConnectorRoco _xnet = null;

        public XpressnetSerialPort()
        { }
        public XpressnetSerialPort(string port)
            : base(port)
        { }
        public XpressnetSerialPort(string port, XpressnetConnectorRoco xnet)
            : base(port)
        {
            _xnet = xnet;
        }

        public XpressnetConnectorRoco XpressnetConnector
        {
            get { return _xnet; }
            set { _xnet = value; }
        }

        //This method is called by the SerialDataReceviedHandler 
        //if a message is received wich was not requested
        public void ProcessUnrequestedMessage(XpressnetArgs msg)
        {
            if (_xnet != null)
                _xnet.FireUnrequestedMessageEvent(msg);
        }
    }

    public class XpressnetConnectorRoco
    {
        //event handler for unrequested messages
        public delegate void UnrequestedMessageHandler(object sender, XpressnetArgs xa);
        public event UnrequestedMessageHandler UnrequestedMessageReceived;

        //internal variables
        private bool _opened = false;
        /// <summary>
        /// Each connector keeps its own reply flag and buffer. The receive handler fills them on the
        /// port's thread, so changes to both are made under the buffer's lock.
        /// </summary>
        private volatile bool _gotResponse = false;
        private bool _timeout;
        private XpressnetSerialPort _serial = new XpressnetSerialPort();
        private int _timeoutMS = 50;

        private List<byte> _responseBuffer = new List<byte>();
        
        //*************
        //* CONSTRUCTORS
        //*************

        // Initializes a new instance of the XpressnetConnector class providing the communication port
        public XpressnetConnectorRoco(string port)
        {
            _serial.XpressnetConnector = this;
            _serial.PortName = port;//used port
            _serial.BaudRate = 9600;//required baud
            _serial.Parity = Parity.None;
            _serial.StopBits = StopBits.One;
            _serial.DataBits = 8;
            _serial.Handshake = System.IO.Ports.Handshake.None;//no handshake between pc and interface
            _serial.DtrEnable = false;
            _serial.RtsEnable = false;
            _serial.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(DataReceviedHandler);
        }
        // Initializes a new instance of the System.IO.Ports.SerialPort class specifying the communication port,
        // baud rate, parity bit, data bits per byte, and stop bit.
        public XpressnetConnectorRoco(string port, int baudRate, Parity parity, System.IO.Ports.StopBits stopBits, int dataBits, System.IO.Ports.Handshake handshake)
        {
            _serial.XpressnetConnector = this;
            _serial.PortName = port;
            _serial.BaudRate = baudRate;
            _serial.Parity = parity;
            _serial.StopBits = stopBits;
            _serial.DataBits = dataBits;
            _serial.Handshake = handshake;
            _serial.DtrEnable = false;
            _serial.RtsEnable = false;
            _serial.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(DataReceviedHandler);
        }

        //***** PRIVATE SUB METHODS

        //allows to trigger the unrequestedMessageReceived event
        //needed by the SerialPort.XpressnetConnector
        //is not intended for public use
        public void FireUnrequestedMessageEvent(XpressnetArgs msg)
        {
            if (UnrequestedMessageReceived != null)
                UnrequestedMessageReceived(this, msg);
        }

        //clears the response buffer
        private void ClearBuffer()
        {
            lock (_responseBuffer)
            {
                _responseBuffer.Clear();
                // Every command clears the buffer before it sends, so a reply counts only if it
                // arrives after the command was written.
                _gotResponse = false;
            }
        }

        //high address byte (Xpressnet 21.3): 0 for a short address up to 99, else the upper bits
        //of the long address with the two top bits set
        private static int AddressHigh(int locoAddr)
        {
            if (locoAddr > 99)
                return 0xC0 + (locoAddr >> 8);
            return 0x00;
        }

        //used to handle responses 
        private void DataReceviedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            XpressnetSerialPort sp = (XpressnetSerialPort)sender;
            List<XpressnetArgs> unrequested = new List<XpressnetArgs>();
            lock (_responseBuffer)
            {
                // One event can carry part of a reply. The reply counts as arrived only once its
                // whole frame is buffered: the header's low nibble gives the data bytes, and the
                // checksum follows them.
                int byteCount = sp.BytesToRead;
                if (byteCount > 0)
                {
                    byte[] rx = new byte[byteCount];
                    sp.Read(rx, 0, byteCount);
                    for (int i = 0; i < byteCount; i++)
                    {
                        _responseBuffer.Add(rx[i]);
                    }
                }
                //if the server sends to another host -->
                //this is received out of sequence -->
                //so process the message without actually having been requested
                //header byte 0xE3 & info byte 0x40 indicates such a message
                //each whole one is taken out of the buffer, so it is neither raised again nor read as a reply
                while(_responseBuffer.Count > 4 && _responseBuffer[0] == 0xE3 && _responseBuffer[1] == 0x40)
                {
                    //create new args
                    XpressnetArgs xa = new XpressnetArgs(XpressnetMessage.AnotherDevice, _responseBuffer[3], _responseBuffer[2]);
                    unrequested.Add(xa);
                    _responseBuffer.RemoveRange(0, 5);
                }
                if(_responseBuffer.Count > 0 && _responseBuffer.Count >= (_responseBuffer[0] & 0x0F) + 2)
                {
                    _gotResponse = true;
                }
            }
            //raise the unrequested message event, outside the lock
            foreach (XpressnetArgs xa in unrequested)
                sp.ProcessUnrequestedMessage(xa);
        }

        //******** PUBLIC METHODS

        //open connection to serial interface
        public bool Connect()
        {
            _serial.Open();
            // Commands check this cached flag, not the port, so the connector stays unusable until
            // Connect succeeds.
            _opened = _serial.IsOpen;
            return _serial.IsOpen;
        }
        //close serial connection to interface
        public bool Disconnect()
        {
            if (_serial.IsOpen)
                _serial.Close();
            _opened = _serial.IsOpen;
            return (!_serial.IsOpen);
        }
        //indicates whether the port is open or closed
        public bool IsConnected
        {
            get { return _serial.IsOpen; }
        }

        //Xpressnet 21.3
        //should be used to control trains / should be used to set a locomotive speed and direction
        //the locomotive address is the most important parameter --> DCC normal address between 1 and 99, DCC long address between 1000 and 9999
        //basically 128 steps (steps = speed control mode --> 14, 27, 28 or 128)
        //62 to the left and 63 to the right = stop mode, 1 = fast stop, 0 = emergency stop
        //direction represented as boolean --> false = left, true = right
        public bool LocoSetSpeedAndDirection(int locoAddr, int steps, int speed, bool direction)
        {
            // If steps is not 14, 27, 28 or 128, the command falls back to the 28-step
            // instruction.
            byte instr = 0x12;
            ClearBuffer();
            _timeout = false;
            if (_opened)
            {
                switch (steps)
                {
                    case 14:
                        instr = 0x10;
                        break;
                    case 27:
                        instr = 0x11;
                        break;
                    case 28:
                        instr = 0x12;
                        break;
                    case 128:
                        instr = 0x13;
                        break;
                }
                // The top bit carries direction. For example, speed 10 going right is sent as 138.
                if (direction)
                    speed += 128;

                // The checksum is the XOR of every byte before it, so a change to any byte in the
                // command must also go into this value.
                int check = 0xE4 ^ instr; // ^ = bitwise exclusive-OR --> XOR
                check ^= AddressHigh(locoAddr); 
                check ^= locoAddr;
                check ^= speed;

                //build and send command
                byte[] tx = { 0xE4, instr, (byte)AddressHigh(locoAddr), (byte)locoAddr, (byte)speed, (byte)check };
                _serial.Write(tx, 0, 6);
                DateTime now = DateTime.Now;
                TimeSpan ts = new TimeSpan(0, 0, 0, 0, _timeoutMS);
                DateTime end = now.Add(ts);
                // This busy-waits on the shared flag, which the receive event sets on another
                // thread. The loop ends after about 50 ms if no whole reply comes.
                while (!_gotResponse && !_timeout)
                {
                    if(now >= end)
                    {
                        _timeout = true;
                    }
                    now = DateTime.Now;
                }
            }
            //command response --> check
            if (_gotResponse)
            {
                // Success depends only on the first three reply bytes. Any other reply, including
                // an unrequested broadcast, counts as failure.
                if (_responseBuffer[0] == 0x01 && _responseBuffer[1] == 0x04 && _responseBuffer[2] == 0x05)
                {
                    ClearBuffer();
                    return true;
                }
                else
                {
                    ClearBuffer();
                    return false;
                }
            }
            else
            {
                ClearBuffer();
                return false;
            }
        }

        //Xpressnet 21.4
        //asks a locomotive for its status
        public LocoInfo LocoInformation(int locoAddr)
        {
            ClearBuffer();
            _timeout = false;
            if (_opened)
            {
                //build and send command
                int check = 0xE3 ^ 0x00; 
                check ^= AddressHigh(locoAddr);
                check ^= locoAddr;
                byte[] tx = { 0xE3, 0x00, (byte)AddressHigh(locoAddr), (byte)locoAddr, (byte)check };
                _serial.Write(tx, 0, 5);
                DateTime now = DateTime.Now;
                TimeSpan ts = new TimeSpan(0, 0, 0, 0, _timeoutMS);
                DateTime end = now.Add(ts);
                while (!_gotResponse && !_timeout)
                {
                    if (now >= end)
                    {
                        _timeout = true;
                    }
                    now = DateTime.Now;
                }
            }
            //command response --> check
            if (_gotResponse && _responseBuffer[0] == 0xE4)
            {
                bool freeLoco = true;
                int stepMode = 28;
                bool direction = false;
                int speed = 0;

                //buffer[1] = speed step and status of busy flag (18.5)
                string busyEtAlSteps = Convert.ToString(_responseBuffer[1], 2).PadLeft(8, '0');
                // Index 4 of the string is bit 3 of the byte, the busy flag. The low three bits
                // select the step mode.
                if (busyEtAlSteps[4] == '1')//if loco has old session it is not free
                    freeLoco = false;
                string steps = busyEtAlSteps.Substring(5);//all 3 bits indicating speed steps
                // An unrecognised bit pattern leaves the step mode at its default of 28.
                switch (steps)
                {
                    case "000":
                        stepMode = 14;
                        break;
                    case "001":
                        stepMode = 27;
                        break;
                    case "010":
                        stepMode = 28;
                        break;
                    case "100":
                        stepMode = 128;
                        break;
                }
                //buffer[2] = speed and direction (18.8)
                if (_responseBuffer[2] >= 128)
                {
                    direction = true;
                    speed = _responseBuffer[2] - 128;
                }
                else 
                {
                    direction = false;
                    speed = _responseBuffer[2];
                }

                LocoInfo li = new LocoInfo(locoAddr, direction, stepMode, speed, _responseBuffer[3], _responseBuffer[4], freeLoco);
                ClearBuffer();
                return li;
            }
            else
            {
                ClearBuffer();
                return null;
            }
        }

        //Xpressnet 21.6
        //should be used to operate lights of a locomotive, independent of the current direction
        public bool LocoLights(int locoAddr, bool lights)
        {
            return LocoSetFunction(locoAddr, 0, lights);
        }
       
        //Xpressnet 21.9
        //should be used to operate functions (sound, lights etc.)
        public bool LocoSetFunction(int locoAddr, int function, bool fvalue)
        {
            if (_opened)
            {
                // This reads the current function bytes first, so the functions that share a group
                // keep their state. It runs its own exchange and clears the shared buffer.
                LocoInfo oldInfo = LocoInformation(locoAddr);
                ClearBuffer();
                _timeout = false;

                // If the information request fails, or the function is not 0 to 12, nothing is sent
                // and the method returns false.
                if (oldInfo != null && function >= 0 && function <= 12)
                {
                    byte funcByte = 0x00;
                    string fValueBit = "0";
                    if(fvalue)
                        fValueBit = "1";
                    int instr = 0x20;

                    //f0 - f4
                    if(function >= 0 && function <= 4)
                    {
                        instr = 0x20;
                        string temp = Convert.ToString(oldInfo.StatusF0toF4, 2).PadLeft(8, '0');
                        //funcToChange = 0001 0000 (f0)
                        //funcToChange = 0000 zyzz (others) z = don't care, y = bit to change (f1 - f4)
                        //f1 - f4 position is left to right shifted by one?
                        if (function == 0)
                            temp = temp.Remove(3, 1).Insert(3, fValueBit);
                        else
                            temp = temp.Remove(8 - function, 1).Insert(8 - function, fValueBit);
                        funcByte = Convert.ToByte(temp, 2);
                    }
                    //f5 - f8
                    if(function >= 5 && function <= 8)
                    {
                        instr = 0x21;
                        // The low nibble of the second status byte holds f5 to f8. It is moved
                        // into the low nibble of the outgoing byte with the top bits cleared.
                        string temp = Convert.ToString(oldInfo.StatusF5toF12, 2).PadLeft(8, '0').Substring(4, 4).PadLeft(8, '0');
                        temp = temp.Remove(8 - (function - 4), 1).Insert(8 - (function - 4), fValueBit);
                        funcByte = Convert.ToByte(temp, 2);
                    }
                    //f9 - f12
                    if (function >= 9 && function <= 12)
                    {
                        instr = 0x22;
                        // The high nibble holds f9 to f12. It becomes the low nibble of the
                        // outgoing byte, so f9 maps to bit 0.
                        string temp = Convert.ToString(oldInfo.StatusF5toF12, 2).PadLeft(8, '0').Substring(0, 4).PadLeft(8, '0');
                        temp = temp.Remove(8 - (function - 8), 1).Insert(8 - (function - 8), fValueBit);
                        funcByte = Convert.ToByte(temp, 2);
                    }

                    int check = 0xE4 ^ instr;
                    check ^= AddressHigh(locoAddr);
                    check ^= locoAddr;
                    check ^= funcByte;

                    //build and send command
                    byte[] tx = { 0xE4, (byte)instr, (byte)AddressHigh(locoAddr), (byte)locoAddr, funcByte, (byte)check };
                    _serial.Write(tx, 0, 6);
                    DateTime now = DateTime.Now;
                    TimeSpan ts = new TimeSpan(0, 0, 0, 0, _timeoutMS);
                    DateTime end = now.Add(ts);
                    while (!_gotResponse && !_timeout)
                    {
                        if (now >= end)
                        {
                            _timeout = true;
                        }
                        now = DateTime.Now;
                    }
                }
            }

            //command response --> check
            if (_gotResponse)
            {
                if (_responseBuffer[0] == 0x01 && _responseBuffer[1] == 0x04 && _responseBuffer[2] == 0x05)
                {
                    ClearBuffer();
                    return true;
                }
                else
                {
                    ClearBuffer();
                    return false;
                }
            }
            else
            {
                ClearBuffer();
                return false;
            }
        }

        //Xpressnet 21.0
        //immediately stops all locos (motors)
        public bool EmergencyStop()
        {
            ClearBuffer();
            _timeout = false;
            if (_opened)
            {
                //build and send command
                _serial.Write(new byte[] { 0x80, 0x80 }, 0, 2);
                DateTime now = DateTime.Now;
                TimeSpan ts = new TimeSpan(0, 0, 0, 0, _timeoutMS);
                DateTime end = now.Add(ts);
                while (!_gotResponse && !_timeout)
                {
                    if (now >= end)
                    {
                        _timeout = true;
                    }
                    now = DateTime.Now;
                }
            }

            //command response --> check
            if (_gotResponse)
            {
                if (_responseBuffer[0] == 0x81 && _responseBuffer[1] == 0x00 && _responseBuffer[2] == 0x81)
                {
                    ClearBuffer();
                    return true;
                }
                else
                {
                    ClearBuffer();
                    return false;
                }
            }
            else
            {
                ClearBuffer();
                return false;
            }
        }

        //Xpressnet 21.2
        //resumes normal operation after an emergency stop
        public bool ResumeOperation()
        {
            ClearBuffer();
            _timeout = false;
            if (_opened)
            {
                //build and send command
                byte[] tx = { 0x21, 0x81, 0xA0 };
                _serial.Write(tx, 0, 3);
                DateTime now = DateTime.Now;
                TimeSpan ts = new TimeSpan(0, 0, 0, 0, _timeoutMS);
                DateTime end = now.Add(ts);
                while (!_gotResponse && !_timeout)
                {
                    if (now >= end)
                    {
                        _timeout = true;
                    }
                    now = DateTime.Now;
                }
            }

            //command response --> check
            if (_gotResponse)
            {
                //0x61 == Broadcast with the current emergency stop state since the last inquiry from the state of the track power
                if (_responseBuffer[0] == 0x61 && _responseBuffer[1] == 0x01 && _responseBuffer[2] == 0x60)
                {
                    ClearBuffer();
                    return true;
                }
                else
                {
                    ClearBuffer();
                    return false;
                }
            }
            else
            {
                ClearBuffer();
                return false;
            }
        }

        //Xpressnet 21.8
        //not a 100% sure if it works
        public AccessoryInfo AccessoryInformation(int accAddr)
        {
            ClearBuffer();
            _timeout = false;
            if (_opened)
            {
                //decode address
                accAddr = accAddr - 1;
                int highAddressByte = accAddr / 4;
                int nibble = 0;
                // Positions 2 and 3 in a group ask for the upper nibble, and positions 0 and 1 ask
                // for the lower one.
                if ((accAddr - (highAddressByte * 4)) > 1)//accAddr lower than min 3?
                {
                    nibble = 1;
                }

                int check = 0x42 ^ highAddressByte;
                // 0x80 + nibble is the second data byte, so it is folded into the checksum like
                // the bytes before it.
                check ^= 0x80 + nibble;

                //build and send command
                byte[] tx = { 0x42, (byte)highAddressByte, (byte)(0x80 + nibble), (byte)check };
                _serial.Write(tx, 0, 4);
                DateTime now = DateTime.Now;
                TimeSpan ts = new TimeSpan(0, 0, 0, 0, _timeoutMS);
                DateTime end = now.Add(ts);
                while (!_gotResponse && !_timeout)
                {
                    if (now >= end)
                    {
                        _timeout = true;
                    }
                    now = DateTime.Now;
                }
            }

            //command response --> check
            if (_gotResponse && _responseBuffer[0] == 0x42)
            {
                bool finished = true;
                byte infoByte = _responseBuffer[2];
                string binString = Convert.ToString(infoByte, 2).PadLeft(8, '0');

                // String index 0 is the top bit of the info byte. Indexes 1 and 2 give the type,
                // and index 3 gives the nibble flag.
                if (binString[0] == '1')//if busy bit is set to 1, command couldn't be executed successfully yet
                {
                    finished = false;
                }
                AccessoryType accType = (AccessoryType)Convert.ToInt16(binString.Substring(1, 2), 2);
                int nibble = Convert.ToInt16(binString.Substring(3, 1));
                int res;
                // accAddr is 0-based here. An even value takes the two lowest bits and an odd
                // value takes the next two.
                if (accAddr % 2 == 0)//test if accessory address is uneven or not --> to match group address of the string
                    res = Convert.ToInt16(binString.Substring(6, 2), 2);
                else
                    res = Convert.ToInt16(binString.Substring(4, 2), 2);
                // 1 is added back so that the reported address matches what the caller passed in.
                AccessoryInfo ai = new AccessoryInfo(accAddr + 1, finished, accType, nibble, (OperationResult)res);
                ClearBuffer();
                return ai;
            }
            else
            {
                ClearBuffer();
                return null;
            }
        }

        //Xpressnet 21.7
        //not a 100% sure if it works
        public AccessoryInfo AccessoryOperate(int accAddr, bool action, int output)
        {
            ClearBuffer();
            _timeout = false;
            if (_opened)
            {
                //decode address
                accAddr = accAddr - 1;
                int highAddressByte = accAddr / 4;
                // The two low bits of the 0-based address give the position within the group. For
                // example, address 7 gives 6 % 4 = 2, which is "10".
                string groupPosition = Convert.ToString(accAddr % 4, 2).PadLeft(8, '0').Substring(6, 2);
                // The bits are laid out as 1000, the activate flag, the two position bits, then
                // the output bit. The output must be 1 or 2, or the conversion throws. For
                // example, address 7 with action on and output 2 gives 10001101.
                byte outputByte = Convert.ToByte(("1000" + Convert.ToByte(action) + groupPosition + (output - 1)), 2);
                int check = 0x52 ^ highAddressByte;
                check ^= outputByte;   //Xpressnet description says startbyte is 0x5 in 21.7 but in 21.8 it is 0x4
                //build and send command
                byte[] tx = { 0x52, (byte)highAddressByte, outputByte, (byte)check };
                _serial.Write(tx, 0, 4);
                DateTime now = DateTime.Now;
                TimeSpan ts = new TimeSpan(0, 0, 0, 0, _timeoutMS);
                DateTime end = now.Add(ts);
                while (!_gotResponse && !_timeout)
                {
                    if (now >= end)
                    {
                        _timeout = true;
                    }
                    now = DateTime.Now;
                }
            }

            //command response --> check
            if (_gotResponse && _responseBuffer[0] == 0x42)
            {
                bool finished = true;
                byte infoByte = _responseBuffer[2];
                string binString = Convert.ToString(infoByte, 2).PadLeft(8, '0');

                if (binString[0] == '1')//if busy bit is set to 1, command couldn't be executed successfully yet
                {
                    finished = false;
                }
                AccessoryType accType = (AccessoryType)Convert.ToInt16(binString.Substring(1, 2), 2);
                int nibble = Convert.ToInt16(binString.Substring(3, 1));
                int res;
                if (accAddr % 2 == 0)//test if accessory address is uneven or not
                    res = Convert.ToInt16(binString.Substring(6, 2), 2);
                else
                    res = Convert.ToInt16(binString.Substring(4, 2), 2);

                AccessoryInfo ai = new AccessoryInfo(accAddr + 1, finished, accType, nibble, (OperationResult)res);
                ClearBuffer();
                return ai;
            }
            else
            {
                ClearBuffer();
                return null;
            }
        }

        //Xpressnet 21.7
        //used to operate momentary accessory addresses (lichtschranke - light barriers)
        //info: when momentary is true then set Port = Port + 1
        //e.g. defined to 41/1 momentary with 50, After the call of this method its being seen as 41/2
        //more generally: 21.1, 21.2 and 21.3 --> 21.2
        public AccessoryInfo AccessoryOperateMomentary(int accAddr, int output, int delayMS)
        {
            if (_opened)
            {
                //set bit of instruction byte to momentary activation (on) --> AccessoryOperate
                bool delay = false;
                // The result of the switch-on call is ignored. Only the switch-off reply is
                // returned.
                AccessoryOperate(accAddr, true, output);

                //wait delayMs many milliseconds
                DateTime now = DateTime.Now;
                // delayMS is used as given, and a zero or negative value switches off straight
                // away. The wait busy-spins the calling thread for the whole delay.
                TimeSpan ts = new TimeSpan(0, 0, 0, 0, delayMS);
                DateTime end = now.Add(ts);
                while (!delay)
                {
                    if (now >= end)
                    {
                        delay = true;
                    }
                    now = DateTime.Now;
                }

                //set bit of instruction byte to momentary deaktivate (off) --> AccessoryOperate
                return AccessoryOperate(accAddr, false, output);

            }
            else
            {
                return null;
            }
        }
    }//EOClass XpressnetConnectorRoco
}

/*
 * Holds a locomotive's status as read from the interface: address, direction, speed-step mode,
 * speed, a free flag and two raw function bytes, which FunctionStatus decodes bit by bit.
 */
using System;

namespace XpressnetLib
{
    public class LocoInfo
    {
        private int _address;
        private bool _direction;
        private int _steps;
        private int _speed;
        private byte _funcA;
        private byte _funcB;
        private bool _free;

        public LocoInfo() { }
        public LocoInfo(int addr, bool dir, int steps, int speed, byte fA, byte fB, bool free)
        {
            _address = addr;
            _direction = dir;
            _steps = steps;
            _speed = speed;
            _funcA = fA;
            _funcB = fB;
            _free = free;
        }

        public int Address
        {
            get { return _address; }
            set { _address = value; }
        }
        public bool Direction
        {
            get { return _direction; }
        }
        public int Steps
        {
            get { return _steps; }
            set { _steps = value; }
        }
        public int Speed
        {
            get { return _speed; }
        }
        public byte StatusF0toF4
        {
            get { return _funcA; }
        }
        public byte StatusF5toF12
        {
            get { return _funcB; }
        }
        public bool IsFree
        {
            get { return _free; }
        }

        /// <summary>
        /// Valid for functions 0 to 12 only; any other value puts the string index outside 0 to 7,
        /// and the indexing throws.
        /// </summary>
        public bool FunctionStatus(int function)
        {
            int bitPos = 0;
            int funcStatus = 0;
            string binValue;
            if (function >= 0 && function < 5) //f0 - f4
            {
                binValue = Convert.ToString(_funcA, 2).PadLeft(8, '0');
                if (function == 0)
                    bitPos = 5;
                else
                    bitPos = function;
                // The padded string holds the most significant bit first, so index 8 - bitPos is
                // bit bitPos - 1: F0 reads bit 4 and F1 to F4 read bits 0 to 3. Example: _funcA
                // 0x11 gives "00010001", so F0 and F1 both come out true.
                funcStatus = binValue[8 - bitPos];
            }
            else //f5 - f12
            {
                binValue = Convert.ToString(_funcB, 2).PadLeft(8, '0');
                // F5 maps to bit 0 and F12 to bit 7 of the second byte.
                funcStatus = binValue[8 - (function - 4)];
            }
            if (funcStatus == '1')
                return true;
            else
                return false;
        }
    }
}

namespace XpressnetLib
{
    public enum AccessoryType { DecoderNoFeedback = 0, DecoderFeedback = 1, FeedbackModule = 2, Future = 3 }
    public enum OperationResult { NotOperated = 0, Side = 1, Straight = 2, Invalid = 3 }
    public class AccessoryInfo
    {
        private int _address;
        private bool _finished;
        private AccessoryType _type;
        private int _nibble;
        private OperationResult _operation;

        public AccessoryInfo() { }
        public AccessoryInfo(int address, bool finished, AccessoryType type, int nibble, OperationResult operation)
        {
            _address = address;
            _finished = finished;
            _type = type;
            _nibble = nibble;
            _operation = operation;
        }
        public int Address
        {
            get { return _address; }
        }
        /// <summary>
        /// Four accessory addresses share one group, so addresses 1 to 4 give group 0 and addresses
        /// 5 to 8 give group 1.
        /// </summary>
        public int GroupAddress
        {
            get { return ((_address - 1) / 4); }
        }
        public bool Finished
        {
            get { return _finished; }
        }
        public AccessoryType AccType
        {
            get { return _type; } 
        }
        /// <summary>
        /// Holds the reply's nibble flag, not a full nibble: 0 for the lower two addresses of the
        /// group, 1 for the upper two.
        /// </summary>
        public int Nibble
        {
            get { return _nibble; }
        }
        public OperationResult OpResult
        {
            get { return _operation; }
        }
    }
}

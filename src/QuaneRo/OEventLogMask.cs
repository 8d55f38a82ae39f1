namespace QuaneRo
{
    /// <summary>
    /// 32-bit category mask. A category counts as enabled when any of its bits is set in _bits.
    /// </summary>
    public class OEventLogMask
    {
        /// <summary>
        /// Maintain all the bits here. This is used in transfers of the
        /// mask to/from the registry as well as to all log methods to
        /// quickly evaluate whether the event should be logged.
        /// </summary>
        uint _bits;

      /// <summary>
      /// Default constructor that sets all the error specific bits
      /// </summary>
      public OEventLogMask()
      {
         // Same value as SetDefault; keep the two in step.
         _bits = (uint)OEventLogMaskBit.Default; // Turn the base log on by default
      }

        /// <summary>
        /// Construct one using a specific mask bit
        /// </summary>
        /// <param name="bit"></param>
      public OEventLogMask(OEventLogMaskBit bit)
      {
         // The enum value becomes the whole mask.
         _bits = (uint)bit;
      }

        /// <summary>
        /// Plain 32 bit read/write of the bits field.
        /// </summary>
      public int AsInt
      {
         // The casts reinterpret the bits without checking. A mask with the top bit set reads as
         // negative; for example, 0xE0000000 reads as -536870912.
         get { return (int)this._bits; }
         set { this._bits = (uint)value; }
      }

        /// <summary>
        /// Fetch logging bit from bits storage
        /// </summary>
        /// <param name="bit"></param>
        /// <returns></returns>
        private bool GetField(OEventLogMaskBit bit)
        {
            // True if any bit of a multi-bit value is set.
            return ((this._bits & (uint)bit) != 0);
        }

        /// <summary>
        /// Set logging bit in bits storage
        /// </summary>
        /// <param name="bit"></param>
        /// <param name="val"></param>
        private void SetField(OEventLogMaskBit bit, bool val)
        {
            // Clears the bit's positions, then sets them again only when val is true.
            this._bits = (this._bits & ~(uint)bit) | (val ? (uint)bit : 0);
        }

        /// <summary>
        /// Do we show error level logging
        /// </summary>
        public bool Errors
        {
            get { return GetField(OEventLogMaskBit.Errors); }
            set { SetField(OEventLogMaskBit.Errors, value); }
        }

        /// <summary>
        /// Do we show warn level logging
        /// </summary>
        public bool Warnings
        {
            get { return GetField(OEventLogMaskBit.Warnings); }
            set { SetField(OEventLogMaskBit.Warnings, value); }
        }

       public bool Info
       {
          get { return GetField(OEventLogMaskBit.Info); }
          set { SetField(OEventLogMaskBit.Info, value); }
       }

        /// <summary>
        /// Do we show detail info level messages
        /// </summary>
        public bool DetailInfo
        {
            get { return GetField(OEventLogMaskBit.DetailInfo); }
            set { SetField(OEventLogMaskBit.DetailInfo, value); }
        }

        /// <summary>
        /// Do we asynchroneously send the log messages to the debugger on top of standard log functions
        /// </summary>
        public bool SendToDebugger
        {
            get { return GetField(OEventLogMaskBit.SendToDebugger); }
            set { SetField(OEventLogMaskBit.SendToDebugger, value); }
        }

        /// <summary>
        /// Sets the value to it's default settings.
        /// </summary>
        public void SetDefault()
        {
         _bits = (uint)OEventLogMaskBit.Default; 
        }

        /// <summary>
        /// Clears all the bits
        /// </summary>
        public void Clear()
        {
            _bits = 0;
        }

        /// <summary>
        /// Determine if a category of messages is enabled
        /// </summary>
        public bool IsLogEnabled(OEventLogMaskBit category)
        {
            return (_bits & (uint)category) != 0;
        }
   }
}

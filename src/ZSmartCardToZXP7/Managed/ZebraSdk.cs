/*
 * Wraps the ZXPSCReader UHF library so callers can write EPC, user and other memory, set
 * passwords, lock, unlock, permalock and kill Gen2 tags through a printer's encoder.
 * ConnectToEncoder must succeed first: for a TCP/IP port it opens an EOE connection by printer
 * name, and when readerConnectPerCard is true it also keeps one Gen2TagWrapper open until
 * Disconnect. Otherwise each tag operation opens and disposes its own wrapper on the saved
 * printer. Every tag operation turns its hex-string arguments into bytes, catches any exception,
 * logs it and returns false instead of throwing.
 */
using System;
using ZXPSCReader;
using ZXPSCReader.ZXPUHF.UHF;

namespace ZSmartCardToZXP7.Managed
{
    public class ZebraSDK
    {
        /// <summary>
        /// Cast directly from ConnectToEncoder's int argument: 0 is TcpIp, 1 is USB, and any value
        /// other than 0 takes the non-TCP path.
        /// </summary>
        private enum PortType { TcpIp, USB };

        private static object _EncoderLockObject = new object();

        /// <summary>
        /// Highest bit index in a 16-bit mask element; the first block of a group maps to bit 15,
        /// the sixteenth to bit 0.
        /// </summary>
        private const int maxShift = 15;
        /// <summary>
        /// Divisor that turns PermalockUserBlock's start address into the bank number passed to
        /// PermalockBlock.
        /// </summary>
        private const int blockSize = 16;
        /// <summary>
        /// Number of blocks covered by one PERMALOCK_MASK element in GetPermalockMaskBits.
        /// </summary>
        private const int bankSize = 16;

        /// <summary>
        /// Saved by ConnectToEncoder; Disconnect reads it to decide whether there is an EOE
        /// connection to close.
        /// </summary>
        private PortType _portType;
        /// <summary>
        /// Printer name that each per-operation Gen2TagWrapper is opened on when no wrapper is
        /// kept.
        /// </summary>
        private string _printer;

        /// <summary>
        /// Only created for TcpIp; disposed and set to null both on a failed connect and on
        /// Disconnect.
        /// </summary>
        ZXPReader.EOE _virtualUSB;
        
        // FIELDS
        private Gen2TagWrapper _gen2TagWrapper;

        public QuaneRo.TaggedEventLog _sdkLog;

        /// <summary>
        /// Slot in the log's tag list where ConnectToEncoder puts the printer name and from which
        /// Disconnect removes it.
        /// </summary>
        const int PRINTER_NAME_TAG_POSITION = 70;

        /// <summary>
        /// Becomes true only when ConnectToEncoder succeeds, and false on every Disconnect call
        /// that gets past the not-connected check, whatever the EOE disconnect returned.
        /// </summary>
        public bool IsConnectedToEncoder;

        /// <summary>
        /// When true, the tag methods use _gen2TagWrapper, which ConnectToEncoder creates and
        /// Disconnect disposes; when false, _gen2TagWrapper stays null and each method creates its
        /// own wrapper.
        /// </summary>
        private bool _readerConnectPerCard = true;

        #region Constructor

        public ZebraSDK(QuaneRo.TaggedEventLog eventLog)
        {
            this._sdkLog = eventLog;

            IsConnectedToEncoder = false;
        }
        #endregion

        #region Connect

        /// <summary>
        /// Returns true at once when already connected, keeping the earlier printer, port type and
        /// mode. The printer tag is added before that check, and a failed connect leaves it in
        /// place; only Disconnect removes it.
        /// </summary>
        public bool ConnectToEncoder(int portType, string printer, bool readerConnectPerCard)
        {
            string methodName = "ConnectToEncoder";

            _sdkLog.AddTag("Printer: " + printer, PRINTER_NAME_TAG_POSITION);
            
            _sdkLog.LogInfo("Enter PortType: " + portType.ToString() + " Printer: " + printer + " ReaderConnectPerCard: " + readerConnectPerCard.ToString(), methodName);

            if (IsConnectedToEncoder == true)
            {
                _sdkLog.LogWarn("Attempt to connect when already connected", methodName);

                return true;
            }

            _readerConnectPerCard = readerConnectPerCard;

            bool functionResult = false;

            _printer = printer;

            // Any int is accepted without a range check; see PortType for how values map.
            _portType = (PortType)portType;

            if (_portType == PortType.TcpIp)
            {
                try
                {
                    _sdkLog.LogInfo("Calling new ZXPReader.EOE(" + printer + ");", methodName);

                    _virtualUSB = new ZXPReader.EOE(printer);

                    _sdkLog.LogInfo("Calling _virtualUSB.Connect", methodName);

                    bool sdkResult = _virtualUSB.Connect(false);

                    if (sdkResult == true)
                    {
                        _sdkLog.LogInfo("_virtualUSB.Connect returned " + sdkResult.ToString(), methodName);

                        functionResult = true;
                    }
                    else
                    {
                        _sdkLog.LogError("_virtualUSB.Connect returned " + sdkResult.ToString(), methodName);
                    }

                }
                catch (Exception e)
                {
                    _sdkLog.LogError("Virtual USB Connection exception: " + e.ToString(), methodName);

                    functionResult = false;
                }
            }
            else
            {
                // Non-TCP port types skip the EOE connection and count as connected, so only the
                // TcpIp branch can fail before the wrapper step.
                functionResult = true;
            }


            // Creating the kept wrapper here means a reader fault shows up as a failed connect
            // rather than on the first tag operation; a thrown exception is logged and turns the
            // result to false.
            if ((functionResult == true) && (_readerConnectPerCard) )
            {
                try
                {
                    _sdkLog.LogInfo("_keepConnectionOpen is turned on. Opening the connection to M6eReader and Gen2Tag", methodName);

                    _gen2TagWrapper = new Gen2TagWrapper(_sdkLog, _printer);
                }
                catch (Exception e)
                {
                    _sdkLog.LogInfo("Gen2TagWrapper Exception  " + e.ToString(), methodName);

                    functionResult = false;
                }
            }

            // Shut everything down if failed
            if (functionResult == false)
            {
                // Undoes partial work, the tag wrapper first and then the EOE connection, leaving
                // both fields null so a later ConnectToEncoder starts fresh.
                if (_gen2TagWrapper != null)
                {
                    _sdkLog.LogInfo("Calling _gen2Tag.Dispose()", methodName);

                    _gen2TagWrapper.Dispose();
                    _gen2TagWrapper = null;
                }

                if (_virtualUSB != null)
                {
                    _sdkLog.LogInfo("Calling _virtualUSB.Dispose()", methodName);

                    _virtualUSB.Dispose();
                    _virtualUSB = null;
                }
            }

            if (functionResult == true)
            {
                IsConnectedToEncoder = true;

                _sdkLog.LogInfo("Connect succeeded", methodName);
            }
            else
            {
                _sdkLog.LogError("Connect failed!", methodName);
            }

            return functionResult;
        }
        #endregion

        #region Disconnect

        /// <summary>
        /// Returns false without changes when not connected. Otherwise it disposes the kept
        /// wrapper, disconnects and disposes the EOE object for TcpIp, removes the printer tag and
        /// clears IsConnectedToEncoder even when the EOE disconnect failed, so the next
        /// ConnectToEncoder starts over.
        /// </summary>
        public bool Disconnect()
        {
            string methodName = "Disconnect";

            _sdkLog.LogInfo("Enter", methodName);
            
            bool functionResult = true;

            if (IsConnectedToEncoder == false)
            {
                _sdkLog.LogError("Attempt to disconnect when not connecteded", methodName);

                return false;
            }

            if (_gen2TagWrapper != null)
            {
                _sdkLog.LogInfo("Calling _gen2Tag.Dispose()", methodName);

                _gen2TagWrapper.Dispose();
                _gen2TagWrapper = null;
            }

            if (_portType == PortType.TcpIp)
            {
                if (_virtualUSB == null)
                {
                    _sdkLog.LogError("_virtualUSB is NULL", methodName);

                    functionResult = false;
                }
                else
                {
                    try
                    {
                        _sdkLog.LogInfo("Calling _virtualUSB.Disconnect", methodName);

                        if (_virtualUSB.Disconnect() == false)
                        {
                            functionResult = false;

                            _sdkLog.LogWarn("_virtualUSB.Disconnect Failed", methodName);
                        }
                        else
                        {
                            functionResult = true;
                        }

                    }
                    catch (Exception e)
                    {
                        _sdkLog.LogError("_virtualUSB.Disconnect() exception: " + e.ToString(), methodName);

                        functionResult = false;
                    }

                    // Since we disconnected we need to close down internal objects created for the USB connection of the M6e Reader
                    _sdkLog.LogInfo("Calling _virtualUSB.Dispose", methodName);

                    // Placed after the try/catch so the EOE object is disposed and dropped whether
                    // Disconnect returned false, returned true or threw.
                    _virtualUSB.Dispose();
                    _virtualUSB = null;
                }
            }

            if (functionResult == true)
            {
                _sdkLog.LogInfo("Disconnect succeeded", methodName);
            }
            else
            {
                _sdkLog.LogError("Disconnect failed!", methodName);
            }

            _sdkLog.RemoveTag(PRINTER_NAME_TAG_POSITION);

            IsConnectedToEncoder = false;

            return functionResult;
        }
        #endregion

        #region WriteEPC
        /// <summary>
        /// epcData must be non-null, because its length is logged before the try. In kept-wrapper
        /// mode this needs a prior successful ConnectToEncoder; with no wrapper the call throws
        /// inside the try and the method returns false.
        /// </summary>
        public bool WriteEPC(string epcData)
        {
            string methodName = "WriteEPC";

            bool result = true;

            _sdkLog.LogInfo("Enter Data Length: " + epcData.Length.ToString(), methodName);
            
            try
            {
                if (_readerConnectPerCard == true)
                {
                    _sdkLog.LogInfo("Calling Gen2Tag.WriteEPC", methodName);
                    _gen2TagWrapper.Gen2Tag.WriteEPC(hexStringToByteArray(epcData));
                }
                else
                {
                    // The using block disposes the per-call wrapper even when WriteEPC throws, so
                    // each call opens and releases its own reader connection.
                    using (Gen2TagWrapper gen2TagWrapper = new Gen2TagWrapper(_sdkLog, _printer))
                    {
                        _sdkLog.LogInfo("Calling Gen2Tag.WriteEPC", methodName);
                        gen2TagWrapper.Gen2Tag.WriteEPC(hexStringToByteArray(epcData));
                    }
                }
            }
            catch (Exception e)
            {
                _sdkLog.LogError("Exception  " + e.ToString(), methodName);

                result = false;
            }

            _sdkLog.LogInfo("Return", methodName);
            
            return result;
        }
        #endregion

        #region WriteMemory
        /// <summary>
        /// The caller's offset is doubled before it reaches the library, so offset 3 is sent as 6;
        /// WriteUserMemory scales the same way. bank is passed through without a check.
        /// </summary>
        public bool WriteMemory(int bank, int offset, string data)
        {
            string methodName = "WriteMemory";

            bool result = true;
            _sdkLog.LogInfo("Enter Bank = " + bank.ToString() + "Offset = " + offset.ToString(), methodName);
            
            try
            {
                if (_readerConnectPerCard == true)
                {
                    _gen2TagWrapper.Gen2Tag.WriteMemory(bank, (offset * 2), hexStringToByteArray(data));
                }
                else
                {
                    using (Gen2TagWrapper gen2TagWrapper = new Gen2TagWrapper(_sdkLog, _printer))
                    {
                        gen2TagWrapper.Gen2Tag.WriteMemory(bank, (offset * 2), hexStringToByteArray(data));
                    }
                }
            }
            catch (Exception e)
            {
                _sdkLog.LogInfo("Exception  " + e.ToString(), methodName);
                result = false;
            }

            _sdkLog.LogInfo("Return", methodName);

            return result;
        }
        #endregion

        #region WriteUserMemory
        /// <summary>
        /// Same pattern as WriteMemory but the library call names user memory itself; userData is
        /// hex, e.g. "1234ABCD" becomes the four bytes 12 34 AB CD.
        /// </summary>
        public bool WriteUserMemory(int offset, string userData)
        {
            string methodName = "WriteUserMemory";

            _sdkLog.LogInfo("WriteUserMemory:Enter Offset = " + offset.ToString(), methodName);

            bool result = true;

            try
            {
                if (_readerConnectPerCard == true)
                {
                    _gen2TagWrapper.Gen2Tag.WriteUserMemory(offset * 2, hexStringToByteArray(userData));
                }
                else
                {
                    using (Gen2TagWrapper gen2TagWrapper = new Gen2TagWrapper(_sdkLog, _printer))
                    {
                        gen2TagWrapper.Gen2Tag.WriteUserMemory(offset * 2, hexStringToByteArray(userData));
                    }
                }
            }
            catch (Exception e)
            {
                _sdkLog.LogError("Exception  " + e.ToString(), methodName);

                result = false;
            }

            _sdkLog.LogInfo("Return", methodName);

            return result;
        }
        #endregion

        #region SetAccessPassword
        /// <summary>
        /// accessPassword is a hex string; if it has an odd number of characters or a non-hex
        /// digit, hexStringToByteArray returns null and that null is what reaches the library.
        /// </summary>
        public bool SetAccessPassword(string accessPassword)
        {
            string methodName = "SetAccessPassword";

            _sdkLog.LogInfo("Enter", methodName);

            bool result = true;

            try
            {
                if (_readerConnectPerCard == true)
                {
                    _gen2TagWrapper.Gen2Tag.SetAccessPassword(hexStringToByteArray(accessPassword));
                }
                else
                {
                    using (Gen2TagWrapper gen2TagWrapper = new Gen2TagWrapper(_sdkLog, _printer))
                    {
                        gen2TagWrapper.Gen2Tag.SetAccessPassword(hexStringToByteArray(accessPassword));
                    }
                }
            }
            catch (Exception e)
            {
                _sdkLog.LogError("Exception  " + e.ToString(), methodName);

                result = false;
            }

            _sdkLog.LogInfo("Return", methodName);

            return result;
        }
        #endregion

        #region LockTag
        /// <summary>
        /// iLockAction goes through GetLockAction, where any value outside 0 to 9 falls back to the
        /// same action as 0.
        /// </summary>
        public bool LockTag(string accessPassword, int iLockAction)
        {
            string methodName = "LockTag";

            _sdkLog.LogInfo("Enter AccessPassword LockAction:" + iLockAction.ToString(), methodName);

            bool result = true;

            try
            {
                if (_readerConnectPerCard == true)
                {
                    _gen2TagWrapper.Gen2Tag.LockTag(hexStringToByteArray(accessPassword), GetLockAction(iLockAction));
                }
                else
                {
                    using (Gen2TagWrapper gen2TagWrapper = new Gen2TagWrapper(_sdkLog, _printer))
                    {
                        gen2TagWrapper.Gen2Tag.LockTag(hexStringToByteArray(accessPassword), GetLockAction(iLockAction));
                    }
                }
            }
            catch (Exception e)
            {
                _sdkLog.LogError("Exception  " + e.ToString(), methodName);

                result = false;
            }

            _sdkLog.LogInfo("Return", methodName);

            return result;
        }
        #endregion

        #region PermalockUserBlock
        /// <summary>
        /// startAddress supplies both the bank number and the first block of the mask. Example:
        /// startAddress 20 and blockCount 3 give bank 20 / 16 = 1 and one mask element with bits
        /// 11, 10 and 9 set, which is 0x0E00.
        /// </summary>
        public bool PermalockUserBlock(string accessPassword, uint startAddress, int blockCount)
        {
            string methodName = "PermalockUserBlock";

            _sdkLog.LogInfo("Enter StartAddress = " + startAddress.ToString() + "; BlockCount = " + blockCount.ToString(), methodName);

            bool result = true;

            try
            {
                uint startMemoryBank = 0;
                // The guard only skips a zero start; 0 / 16 would also give bank 0.
                if (startAddress > 0)
                {
                    startMemoryBank = startAddress / blockSize;
                }

                if (_readerConnectPerCard == true)
                {
                    _sdkLog.LogInfo("Start Memory Bank = " + startMemoryBank.ToString(), methodName);
                    _gen2TagWrapper.Gen2Tag.PermalockBlock(hexStringToByteArray(accessPassword), MEMORY_BANK.USER_BANK, startMemoryBank, GetPermalockMaskBits(startAddress, blockCount));
                }
                else
                {
                    using (Gen2TagWrapper gen2TagWrapper = new Gen2TagWrapper(_sdkLog, _printer))
                    {
                        _sdkLog.LogInfo("Start Memory Bank = " + startMemoryBank.ToString(), methodName);
                        gen2TagWrapper.Gen2Tag.PermalockBlock(hexStringToByteArray(accessPassword), MEMORY_BANK.USER_BANK, startMemoryBank, GetPermalockMaskBits(startAddress, blockCount));
                    }
                }
            }
            catch (Exception e)
            {
                _sdkLog.LogError("Exception  " + e.ToString(), methodName);

                result = false;
            }

            _sdkLog.LogInfo("Return", methodName);

            return result;
        }
        #endregion

        #region UnlockTag
        /// <summary>
        /// Same as LockTag but maps iUnlockAction through GetUnlockAction, where out-of-range
        /// values behave like 0; the entry log is written inside each branch.
        /// </summary>
        public bool UnlockTag(string accessPassword, int iUnlockAction)
        {
            string methodName = "UnlockTag";

            bool result = true;
            try
            {
                if (_readerConnectPerCard == true)
                {
                    _sdkLog.LogInfo("Enter UnlockAction = " + iUnlockAction.ToString(), methodName);
                    _gen2TagWrapper.Gen2Tag.UnlockTag(hexStringToByteArray(accessPassword), GetUnlockAction(iUnlockAction));
                }
                else
                {
                    using (Gen2TagWrapper gen2TagWrapper = new Gen2TagWrapper(_sdkLog, _printer))
                    {
                        _sdkLog.LogInfo("Enter UnlockAction = " + iUnlockAction.ToString(), methodName);
                        gen2TagWrapper.Gen2Tag.UnlockTag(hexStringToByteArray(accessPassword), GetUnlockAction(iUnlockAction));
                    }
                }
            }
            catch (Exception e)
            {
                _sdkLog.LogError("Exception  " + e.ToString(), methodName);

                result = false;
            }

            _sdkLog.LogInfo("Return", methodName);

            return result;
        }
        #endregion

        #region SetKillPassword
        /// <summary>
        /// killPassword goes through the same hex conversion as the access password, with the same
        /// null result for malformed input.
        /// </summary>
        public bool SetKillPassword(string killPassword)
        {
            string methodName = "SetKillPassword";
            _sdkLog.LogInfo("Enter", methodName);

            bool result = true;

            try
            {
                if (_readerConnectPerCard == true)
                {
                    _gen2TagWrapper.Gen2Tag.SetKillPassword(hexStringToByteArray(killPassword));
                }
                else
                {
                    using (Gen2TagWrapper gen2TagWrapper = new Gen2TagWrapper(_sdkLog, _printer))
                    {
                        gen2TagWrapper.Gen2Tag.SetKillPassword(hexStringToByteArray(killPassword));
                    }
                }
            }
            catch (Exception e)
            {
                _sdkLog.LogError("Exception  " + e.ToString(), methodName);

                result = false;
            }

            _sdkLog.LogInfo("Return", methodName);

            return result;
        }
        #endregion

        #region KillTag
        /// <summary>
        /// Sends the converted kill password to the tag; like the other operations it reports any
        /// failure only as a false return plus the exception text in the log.
        /// </summary>
        public bool KillTag(string killPassword)
        {
            string methodName = "KillTag";
            _sdkLog.LogInfo("Enter", methodName);

            bool result = true;

            try
            {
                if (_readerConnectPerCard == true)
                {
                    _gen2TagWrapper.Gen2Tag.KillTag(hexStringToByteArray(killPassword));
                }
                else
                {
                    using (Gen2TagWrapper gen2TagWrapper = new Gen2TagWrapper(_sdkLog, _printer))
                    {
                        gen2TagWrapper.Gen2Tag.KillTag(hexStringToByteArray(killPassword));
                    }
                }
            }
            catch (Exception e)
            {
                _sdkLog.LogError("Exception  " + e.ToString(), methodName);

                result = false;
            }

            _sdkLog.LogInfo("Return", methodName);

            return result;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// default is stacked on case 0, so negatives and values above 9 map to
        /// KILL_PASSWORD_READABLE_PERMAWRITEABLE rather than failing.
        /// </summary>
        private LOCK_ACTION GetLockAction(int iLockAction)
        {
            switch (iLockAction)
            {
                default:
                case 0:
                    return LOCK_ACTION.KILL_PASSWORD_READABLE_PERMAWRITEABLE;
                case 1:
                    return LOCK_ACTION.KILL_PASSWORD_READABLE_WRITEABLE;
                case 2:
                    return LOCK_ACTION.KILL_PASSWORD_READABLE_LOCKED;
                case 3:
                    return LOCK_ACTION.KILL_PASSWORD_NO_ACCESS;
                case 4:
                    return LOCK_ACTION.KILL_PASSWORD_TO_AP_ONLY;
                case 5:
                    return LOCK_ACTION.ACCESS_PASSWORD_PERMAWRITEABLE;
                case 6:
                    return LOCK_ACTION.ACCESS_PASSWORD_WRITEABLE;
                case 7:
                    return LOCK_ACTION.ACCESS_PASSWORD_LOCKED;
                case 8:
                    return LOCK_ACTION.ACCESS_PASSWORD_NO_ACCESS;
                case 9:
                    return LOCK_ACTION.ACCESS_PASSWORD_TO_AP_ONLY;
            }
        }

        /// <summary>
        /// default shares case 0, so any value outside 0 to 9 maps to KILL_PASSWORD_WRITEABLE.
        /// </summary>
        private UNLOCK_ACTION GetUnlockAction(int iUnLockAction)
        {
            switch (iUnLockAction)
            {
                default:
                case 0:
                    return UNLOCK_ACTION.KILL_PASSWORD_WRITEABLE;
                case 1:
                    return UNLOCK_ACTION.KILL_PASSWORD_NO_ACCESS;
                case 2:
                    return UNLOCK_ACTION.KILL_PASSWORD_TO_AP_ONLY;
                case 3:
                    return UNLOCK_ACTION.ACCESS_PASSWORD_WRITEABLE;
                case 4:
                    return UNLOCK_ACTION.ACCESS_PASSWORD_NO_ACCESS;
                case 5:
                    return UNLOCK_ACTION.ACCESS_PASSWORD_TO_AP_ONLY;
                case 6:
                    return UNLOCK_ACTION.EPC_MEMORY_WRITEABLE;
                case 7:
                    return UNLOCK_ACTION.EPC_MEMORY_TO_AP_ONLY;
                case 8:
                    return UNLOCK_ACTION.USER_MEMORY_WRITEABLE;
                case 9:
                    return UNLOCK_ACTION.USER_MEMORY_TO_AP_ONLY;
            }
        }

        /// <summary>
        /// Builds one 16-bit mask element per group of 16 blocks the range touches, groups counted
        /// from block 0, with a group's first block as the top bit. Example: startBlock 14,
        /// blockCount 4 needs ((4 + 14 - 1) / 16) + 1 = 2 elements; blocks 14 and 15 set bits 1 and
        /// 0 giving 0x0003, block 16 opens a new group so 0x0003 is stored, then blocks 16 and 17
        /// set bits 15 and 14 giving 0xC000.
        /// </summary>
        private PERMALOCK_MASK[] GetPermalockMaskBits(uint startBlock, int blockCount)
        {
            string methodName = "GetPermalockMaskBits";
            int blockStartWithinBank = (int)startBlock % bankSize;
            // Adding the offset within the first group makes the count cover every group the range
            // crosses; with blockCount 0 the array still holds one element, left at zero.
            PERMALOCK_MASK[] maskArray = new PERMALOCK_MASK[((blockCount + blockStartWithinBank - 1) / bankSize) + 1];
            int maskArrayIndex = 0;

            int maskElement = 0;
            int maskShiftAmount = 0;
            int shiftedBitMask = 0;
            for (int block = (int)startBlock; block < ((int)startBlock + blockCount); block++)
            {
                int blockWithinBank = block % bankSize;
                // Entering a new group stores the finished element; the start block is excluded so
                // a range that begins on a group boundary does not store an empty element first.
                if ((blockWithinBank == 0) && (block != (int)startBlock))
                {
                    maskArray[maskArrayIndex++] = (PERMALOCK_MASK)maskElement;
                    maskElement = 0;
                }
                maskShiftAmount = maxShift - blockWithinBank;
                shiftedBitMask = 1 << maskShiftAmount;
                maskElement |= shiftedBitMask;
            }
            // The last group is stored only when it has bits set; otherwise its slot keeps the
            // default zero.
            if (maskElement != 0)
            {
                maskArray[maskArrayIndex] = (PERMALOCK_MASK)maskElement;
            }
            logPermalockMask(maskArray, methodName);
            return maskArray;
        }

        /// <summary>
        /// Parses two hex digits per byte and returns null on any failure: a null string, a non-hex
        /// digit, or an odd number of characters, where the last Substring runs past the end, e.g.
        /// "ABC".
        /// </summary>
        byte[] hexStringToByteArray(String hexString)
        {
            byte[] data = null;
            try
            {
                bool addedExtra = false;

                // Example: "AABBCC" gives 3 bytes, which is odd, so the buffer grows to 4 and ends
                // as AA BB CC 00; an empty string gives an empty array.
                int byteCount = hexString.Length / 2;

                // If the byte count is odd, increment the buffer byte count and  
                // flag it as such

                if ((byteCount % 2) != 0)
                {
                    addedExtra = true;
                    byteCount++;
                }

                data = new byte[byteCount];

                int offset = 0;
                int index = 0;

                while (offset < hexString.Length)
                {
                    data[index] = byte.Parse(hexString.Substring(offset, 2), System.Globalization.NumberStyles.HexNumber); //and convert to byte
                    offset = offset + 2;
                    index = index + 1;
                }

                // If we added space for an odd byte, populate the extra  
                // byte with zero

                if (addedExtra)
                    data[byteCount - 1] = 0;
            }
            catch
            {
                data = null;
            }

            return data;
        }

        /// <summary>
        /// Writes each element in hex only when DetailInfo logging is enabled, so the elements are
        /// formatted only then.
        /// </summary>
        void logPermalockMask(PERMALOCK_MASK[] maskArray, string callerName)
        {
            if (_sdkLog.IsLogEnabled(QuaneRo.OEventLogMaskBit.DetailInfo) == true)
            {
                _sdkLog.LogInfo("  Permalock Mask Elements:", callerName);
                int elementIndex = 0;
                foreach (PERMALOCK_MASK maskElement in maskArray)
                {
                    _sdkLog.LogInfo("    Element " + elementIndex++ + " = " + maskElement.ToString("X"), callerName);
                }
            }
        }


        #endregion
    }
}

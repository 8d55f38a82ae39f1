/*
 * Converts a 16-byte pipe message header to and from field values: a four-character signature,
 * then message ID, payload size and error code as little-endian 32-bit integers. SetFromRawBytes
 * fills the fields from received bytes and marks the header valid only when length, signature and
 * both enum values check out, while GetRawBytes builds the bytes to send.
 * GetRequiredRawBufferLength returns that 16, the only length SetFromRawBytes accepts.
 */
using System;

namespace Seagull.Pipes
{
    class PipeMessageHeader
    {
        public PipeMessageHeader()
        {
            IsValid = false;
            MessageId = PipeMessageID.Undefined;
            PayloadSize = 0;
            ErrorCode = PipeErrorCode.UnknownErrorCode;
        }

        public int GetRequiredRawBufferLength()
        {
            return (int)ByteOffsets.TotalSize;
        }

        public void SetFromRawBytes(Byte[] rawData)
        {
            // Resets every field first, so a wrong length or signature leaves an invalid header
            // with default values instead of stale data; a null array throws at the length check.
            InvalidateHeader();
            if (rawData.Length == (int)ByteOffsets.TotalSize)
            {
                //Must start with '#@SS'
                if (rawData[(int)ByteOffsets.Signature + 0] == '#' &&
                    rawData[(int)ByteOffsets.Signature + 1] == '@' &&
                    rawData[(int)ByteOffsets.Signature + 2] == 'S' &&
                    rawData[(int)ByteOffsets.Signature + 3] == 'S')
                {
                    IsValid = true;
                    // An ID that is not an enum member leaves MessageId at Undefined from the
                    // reset and clears IsValid, but parsing goes on, so ErrorCode and PayloadSize
                    // are still read.
                    UInt32 rawMsgVal = GetUInt32(rawData, (int)ByteOffsets.MessageId);
                    if (Enum.IsDefined(typeof(PipeMessageID), (int)rawMsgVal))
                    {
                        MessageId = (PipeMessageID)rawMsgVal;
                    }
                    else
                    {
                        IsValid = false;
                    }

                    UInt32 rawErrCode = GetUInt32(rawData, (int)ByteOffsets.ErrorCode);
                    if (Enum.IsDefined(typeof(PipeErrorCode), (int)rawErrCode))
                    {
                        ErrorCode = (PipeErrorCode)rawErrCode;
                    }
                    else
                    {
                        IsValid = false;
                    }

                    // Taken as-is with no range check whenever the signature matched, even if
                    // IsValid was cleared above.
                    PayloadSize = GetUInt32(rawData, (int)ByteOffsets.PayloadSize);
                }
            }
        }

        public void InvalidateHeader()
        {
            IsValid = false;
            MessageId = PipeMessageID.Undefined;
            PayloadSize = 0;
            ErrorCode = PipeErrorCode.UnknownErrorCode;
        }

        public byte[] GetRawBytes()
        {
            // The new array is zeroed, so an invalid header goes out as 'inva' plus twelve zero
            // bytes, which SetFromRawBytes rejects.
            byte[] ret = new byte[GetRequiredRawBufferLength()];
            if (IsValid)
            {
                ret[(int)ByteOffsets.Signature + 0] = (byte)'#';
                ret[(int)ByteOffsets.Signature + 1] = (byte)'@';
                ret[(int)ByteOffsets.Signature + 2] = (byte)'S';
                ret[(int)ByteOffsets.Signature + 3] = (byte)'S';

                SetUInt32(ret, (int)ByteOffsets.MessageId, (uint)MessageId);
                SetUInt32(ret, (int)ByteOffsets.PayloadSize, PayloadSize);
                SetUInt32(ret, (int)ByteOffsets.ErrorCode, (uint)ErrorCode);
            }
            else
            {
                ret[(int)ByteOffsets.Signature + 0] = (byte)'i';
                ret[(int)ByteOffsets.Signature + 1] = (byte)'n';
                ret[(int)ByteOffsets.Signature + 2] = (byte)'v';
                ret[(int)ByteOffsets.Signature + 3] = (byte)'a';
            }

            return ret;
        }

        private UInt32 GetUInt32(Byte[] rawData, int offset)
        {
            // Little-endian: bytes 10 00 00 00 give 16, and 00 01 00 00 give 256.
            return (UInt32)(rawData[offset + 0] | (rawData[offset + 1] << 8) | 
                            (rawData[offset + 2] << 16) | (rawData[offset + 3] << 24));
        }

        private void SetUInt32(Byte[] rawData, int offset, UInt32 val)
        {
            rawData[offset + 0] = (byte)(val >> 0);
            rawData[offset + 1] = (byte)(val >> 8);
            rawData[offset + 2] = (byte)(val >> 16);
            rawData[offset + 3] = (byte)(val >> 24);
        }

        private enum ByteOffsets
        { 
            Signature = 0,  //4 bytes for signature must start with '#@SS'
            MessageId = 4,
            PayloadSize = 8,
            ErrorCode = 12,
            TotalSize = 16
        }

        public bool IsValid;
        public PipeMessageID MessageId;
        public UInt32 PayloadSize;
        public PipeErrorCode ErrorCode;
    }
}

// Stand-in for the printer's RFID encoder SDK (ZXPSCReader), which no registry serves: the reader
// and the virtual USB link of a simulated encoder, which hand out the printer's simulated Gen2 tag.
using System;
using ZXPSCReader.ZXPUHF.UHF;

namespace ZXPSCReader.ZXPReader
{
    public interface IM6eReader : IDisposable
    {
        TagFactory TagFactory { get; }

        void Connect();
    }

    public static class ReaderFactory
    {
        public static IM6eReader GetM6eReader(string printer)
        {
            return new M6eReader(printer);
        }
    }

    public class TagFactory
    {
        private readonly M6eReader _reader;

        internal TagFactory(M6eReader reader)
        {
            _reader = reader;
        }

        public IGen2Tag GetGen2Tag()
        {
            if (!_reader.IsConnected)
            {
                throw new InvalidOperationException("The reader for " + _reader.Printer + " is not connected");
            }
            return new Gen2Tag(_reader.Printer);
        }
    }

    class M6eReader : IM6eReader
    {
        public readonly string Printer;
        public bool IsConnected;

        public M6eReader(string printer)
        {
            Printer = printer;
        }

        public TagFactory TagFactory
        {
            get { return new TagFactory(this); }
        }

        public void Connect()
        {
            IsConnected = true;
        }

        public void Dispose()
        {
            IsConnected = false;
        }
    }
}

namespace ZXPReader
{
    /// <summary>
    /// The virtual USB link to a printer on the network. Disconnect reports whether a link was up.
    /// </summary>
    public class EOE : IDisposable
    {
        private readonly string _printer;
        private bool _connected;

        public EOE(string printer)
        {
            _printer = printer;
        }

        public bool Connect(bool flag)
        {
            _connected = true;
            return _connected;
        }

        public bool Disconnect()
        {
            bool wasConnected = _connected;
            _connected = false;
            return wasConnected;
        }

        public void Dispose()
        {
            _connected = false;
        }
    }
}

// Stand-in for Windows.Networking.Sockets and Windows.Storage.Streams: a StreamSocket handed on to
// System.Net.Sockets, with WinRT's DataReader and DataWriter over it.
using System.Net.Sockets;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName(string hostName)
    {
        public string DisplayName => hostName;
        public string RawName => hostName;
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocket : IDisposable
    {
        private readonly TcpClient client = new();
        private SocketStream? stream;

        public IInputStream InputStream => stream ??= new SocketStream(client.GetStream());
        public IOutputStream OutputStream => stream ??= new SocketStream(client.GetStream());

        /// <summary>
        /// remoteServiceName must be a decimal TCP port here. WinRT also accepts service names and
        /// Bluetooth RFCOMM service ids.
        /// </summary>
        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName) =>
            Operation.Action(cancel => client.ConnectAsync(remoteHostName.RawName, int.Parse(remoteServiceName), cancel).AsTask());

        public void Dispose() => client.Dispose();
    }
}

namespace Windows.Storage.Streams
{
    public enum InputStreamOptions { None, Partial, ReadAhead }

    public interface IBuffer
    {
        uint Length { get; }
    }

    public interface IInputStream;

    public interface IOutputStream;

    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        internal byte[] Bytes => bytes;
        public uint Length => (uint)bytes.Length;
    }

    internal sealed class SocketStream(Stream stream) : IInputStream, IOutputStream
    {
        internal Stream Stream => stream;
    }

    public sealed class DataReader(IInputStream inputStream) : IDisposable
    {
        private readonly Queue<byte> loaded = new();

        public InputStreamOptions InputStreamOptions { get; set; }

        // Takes at most count bytes from the stream; with Partial, whatever has arrived once some has.
        public IAsyncOperation<uint> LoadAsync(uint count) => Operation.Run(async cancel =>
        {
            var buffer = new byte[count];
            var total = 0;
            do
            {
                var read = await ((SocketStream)inputStream).Stream.ReadAsync(buffer.AsMemory(total), cancel);
                if (read == 0) break;
                total += read;
            }
            while (total < count && InputStreamOptions != InputStreamOptions.Partial);
            foreach (var value in buffer[..total]) loaded.Enqueue(value);
            return (uint)total;
        });

        public byte ReadByte() => loaded.Dequeue();

        public void ReadBytes(byte[] value)
        {
            for (var index = 0; index < value.Length; index++) value[index] = loaded.Dequeue();
        }

        public IInputStream DetachStream() => inputStream;

        public static DataReader FromBuffer(IBuffer buffer)
        {
            var reader = new DataReader(new SocketStream(Stream.Null));
            foreach (var value in ((ByteBuffer)buffer).Bytes) reader.loaded.Enqueue(value);
            return reader;
        }

        /// <summary>
        /// Dispose leaves the stream open here, unlike WinRT, where disposing a reader that is not
        /// detached closes its stream. DetachStream likewise detaches nothing.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DataWriter(IOutputStream outputStream) : IDisposable
    {
        private readonly MemoryStream pending = new();

        private Stream Stream => ((SocketStream)outputStream).Stream;

        public void WriteBytes(byte[] value) => pending.Write(value);

        public IAsyncOperation<uint> StoreAsync() => Operation.Run(async cancel =>
        {
            var bytes = pending.ToArray();
            pending.SetLength(0);
            await Stream.WriteAsync(bytes, cancel);
            return (uint)bytes.Length;
        });

        public IAsyncOperation<bool> FlushAsync() => Operation.Run(async cancel =>
        {
            await Stream.FlushAsync(cancel);
            return true;
        });

        public IOutputStream DetachStream() => outputStream;

        /// <summary>
        /// As with DataReader, Dispose leaves the stream open, and bytes not yet stored are dropped
        /// without being sent.
        /// </summary>
        public void Dispose() { }
    }
}

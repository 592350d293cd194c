// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Storage.Streams), so that GarvaTor
// builds and runs where there is no Windows. The Windows SDK replaces it on Windows.
using System;
using System.Collections.Generic;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal Buffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length
        {
            get { return (uint)Bytes.Length; }
        }
    }

    public class DataWriter
    {
        readonly List<byte> bytes = new List<byte>();

        public void WriteBytes(byte[] value)
        {
            bytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new Buffer(bytes.ToArray());
            bytes.Clear();
            return buffer;
        }
    }

    public class DataReader
    {
        readonly byte[] bytes;
        int position;

        DataReader(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(((Buffer)buffer).Bytes);
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}

using System.IO;

namespace ASPNETCachingModule
{
    /// <summary>
    /// Response filter that passes every write on to the filter under it and keeps a copy of what was written.
    /// </summary>
    public class ResponseCacheFilter : Stream
    {
        private readonly Stream _responseStream;
        /// <summary>
        /// Holds the full response body in memory for the life of the filter.
        /// </summary>
        private readonly MemoryStream _cacheStream = new MemoryStream();

        /// <summary>
        /// Creates the filter over the response's current filter.
        /// </summary>
        public ResponseCacheFilter(Stream responseStream)
        {
            _responseStream = responseStream;
        }

        /// <summary>
        /// Returns the bytes written through the filter.
        /// </summary>
        public byte[] GetResponseData()
        {
            return _cacheStream.ToArray();
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { return _cacheStream.Length; }
        }

        public override long Position
        {
            get { return _cacheStream.Position; }
            // The stream is write-only and forward-only. Seeks and reads are refused to match
            // CanSeek and CanRead.
            set { throw new System.NotSupportedException(); }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The copy is written first, so it already holds these bytes if the inner write
            // throws.
            _cacheStream.Write(buffer, offset, count);
            _responseStream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            // The in-memory copy needs no flush.
            _responseStream.Flush();
        }

        public override void Close()
        {
            // The copy is left open, so GetResponseData still works after Close.
            _responseStream.Close();
            base.Close();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new System.NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new System.NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new System.NotSupportedException();
        }
    }
}

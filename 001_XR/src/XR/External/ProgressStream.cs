using System.IO;

namespace XR.External
{
    /// <summary>
    /// Represents a <see cref="Stream"/> for which we may want to track some kind of progress.
    /// </summary>
    public class ProgressStream : Stream
    {
        /// <summary>
        /// The original <see cref="Stream"/>.
        /// </summary>
        private readonly Stream _input;

        /// <summary>
        /// The length.
        /// </summary>
        private readonly long _length;

        /// <summary>
        /// The bytes count.
        /// </summary>
        private long _bytes;

        /// <summary>
        /// Creates a new instance of <see cref="ProgressStream"/>.
        /// </summary>
        /// <param name="input">The original <see cref="Stream"/>.</param>
        /// <param name="length">The length.</param>
        public ProgressStream(Stream input, long length)
        {
            _input = input;
            _length = length;
        }

        /// <summary>
        /// The current progress.
        /// </summary>
        public float Progress => (float)_bytes / (float)_length;

        /// <inheritdoc />
        public override bool CanRead => _input.CanRead;

        /// <inheritdoc />
        public override bool CanSeek => _input.CanSeek;

        /// <inheritdoc />
        public override bool CanWrite => _input.CanWrite;

        /// <inheritdoc />
        public override long Length => _input.Length;

        /// <inheritdoc />
        public override long Position
        {
            get => _input.Position;
            set => _input.Position = value;
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Disposal sets progress to 1, so finished or abandoned reads show as complete.
            _bytes = _length;
            _input.Dispose();
            base.Dispose(disposing);
        }

        /// <inheritdoc />
        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = _input.Read(buffer, offset, count);
            // Only Read is counted; seeks and writes do not change progress.
            _bytes += read;
            return read;
        }

        /// <inheritdoc />
        public override void Flush()
        {
            _input.Flush();
        }

        /// <inheritdoc />
        public override long Seek(long offset, SeekOrigin origin)
        {
            return _input.Seek(offset, origin);
        }

        /// <inheritdoc />
        public override void SetLength(long value)
        {
            _input.SetLength(value);
        }

        /// <inheritdoc />
        public override void Write(byte[] buffer, int offset, int count)
        {
            _input.Write(buffer, offset, count);
        }
    }
}

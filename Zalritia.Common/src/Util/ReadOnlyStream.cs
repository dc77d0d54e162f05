using System;
using System.IO;

namespace Zalritia.Common.Util
{
	/// <summary>
	/// Read-only view of another stream: reads and seeks go to the inner stream, writes are refused.
	/// Disposing it closes the inner stream unless leaveOpen was given.
	/// </summary>
	public class ReadOnlyStream : Stream
	{
		private Stream _stream;
		private readonly bool _leaveOpen;

		public ReadOnlyStream(Stream stream, bool leaveOpen)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");
			if (!stream.CanRead)
				throw new ArgumentException("The stream cannot be read.", "stream");

			_stream = stream;
			_leaveOpen = leaveOpen;
		}

		private Stream Inner
		{
			get
			{
				var stream = _stream;
				if (stream == null)
					throw new ObjectDisposedException("ReadOnlyStream");
				return stream;
			}
		}

		public override bool CanRead { get { return _stream != null && _stream.CanRead; } }
		public override bool CanSeek { get { return _stream != null && _stream.CanSeek; } }
		public override bool CanWrite { get { return false; } }

		public override long Length { get { return Inner.Length; } }

		public override long Position
		{
			get { return Inner.Position; }
			set { Inner.Position = value; }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return Inner.Read(buffer, offset, count);
		}

		public override int ReadByte()
		{
			return Inner.ReadByte();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return Inner.Seek(offset, origin);
		}

		public override void Flush()
		{
			// Nothing is written through this stream, so there is nothing to flush.
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException("ReadOnlyStream");
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException("ReadOnlyStream");
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				var stream = System.Threading.Interlocked.Exchange(ref _stream, null);
				if (disposing && stream != null && !_leaveOpen)
					stream.Dispose();
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}
}

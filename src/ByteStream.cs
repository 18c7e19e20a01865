/*
 * Wraps another stream with a fixed-size byte buffer for byte-at-a-time access. In write mode
 * WriteByte fills the buffer and writes it out whole; in read mode ReadByte refills the buffer
 * from the inner stream. Read drains what is left in the buffer and then switches to unbuffered
 * reads. The two header checks read through the buffer and can rewind to its start. Length,
 * position, seeking and block writes all throw.
 */
using System;
using System.IO;

// Wrapper for streams that buffers all reads and writes into and out of an internal byte[] buffer. Useful for raw file i/o.
public class ByteStream : Stream
{
	Stream m_stream;
	byte[] m_buffer;
	int m_position;
	bool m_write;

	public ByteStream(Stream stream, bool write, int buffer)
	{
		m_stream = stream;
		m_buffer = new byte[buffer];
		m_write = write;
		// In read mode the position starts at the buffer's end, marking it empty so that the first
		// ReadByte fills it.
		m_position = write ? 0 : buffer;
	}

	public override bool CanRead
	{
		get
		{
			return !m_write;
		}
	}

	public override bool CanSeek
	{
		get
		{
			return false;
		}
	}

	public override bool CanWrite
	{
		get
		{
			return m_write;
		}
	}

	public override long Length
	{
		get
		{
			throw new Exception("Cannot get stream length");
		}
	}

	public override long Position
	{
		get
		{
			throw new Exception("Cannot get stream position");
		}
		set
		{
			throw new Exception("Cannot set stream position");
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (m_buffer != null)
			Flush();
		base.Dispose(disposing);
		m_buffer = null;
		m_stream = null;
	}

	public override void Close()
	{
		if (m_buffer != null)
			Flush();
		base.Close();
		m_buffer = null;
		m_stream = null;
	}

	/// <summary>
	/// Pads the rest of the buffer with zeros and writes all of it, so written output is always a
	/// multiple of the buffer size. For example, with a 4-byte buffer, writing 5 bytes gives 8: 4
	/// from WriteByte and 1 byte plus 3 zeros here.
	/// </summary>
	public override void Flush()
	{
		if (m_write && (m_position != 0))
		{
			while (m_position < m_buffer.Length)
				m_buffer[m_position++] = 0;
			m_stream.Write(m_buffer, 0, m_position);
			m_position = 0;
		}
	}

	/// <summary>
	/// Copies whatever remains in the buffer first and then reads the rest straight from the inner
	/// stream.
	/// </summary>
	public override int Read(byte[] buffer, int offset, int count)
	{
		int bytesRead = 0;
		if (m_buffer != null)
		{
			int bufferSize = m_buffer.Length;
			while ((m_position != bufferSize) && (count != 0))
			{
				buffer[offset++] = m_buffer[m_position++];
				bytesRead++;
				count--;
			}
			if (m_position == bufferSize)
			{
				// Once the buffer is drained it is dropped, so later ReadByte calls also go
				// straight to the inner stream.
				m_buffer = null;
				m_position = 0;
			}
			if (count == 0)
				return bytesRead;
		}
		bytesRead += m_stream.Read(buffer, offset, count);
		return bytesRead;
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new Exception("Cannot seek stream position");
	}

	public override void SetLength(long value)
	{
		throw new Exception("Cannot set stream length");
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		throw new Exception("Cannot write to stream");
	}

	public override void WriteByte(byte value)
	{
		m_buffer[m_position++] = value;
		if (m_position == m_buffer.Length)
		{
			m_stream.Write(m_buffer, 0, m_position);
			m_position = 0;
		}
	}

	public override int ReadByte()
	{
		// Refills the whole buffer when it is used up and returns buffered bytes until then.
		if (m_buffer == null)
			return m_stream.ReadByte();
		if (m_position == m_buffer.Length)
		{
			m_stream.Read(m_buffer, 0, m_buffer.Length);
			m_position = 0;
		}
		return m_buffer[m_position++];
	}

	// For checking BinaryFormatter streams
	public bool IsBinaryFormatterStream()
	{
		// The rewind replays the bytes just read only if the first ReadByte filled the buffer from
		// its start and the buffer holds at least ten bytes. A mismatch stops the checks early,
		// but the rewind still happens.
		bool result = true;
		if (ReadByte() != 0)
			result = false;
		else if (ReadByte() != 1)
			result = false;
		else if (ReadByte() != 0)
			result = false;
		else if (ReadByte() != 0)
			result = false;
		else if (ReadByte() != 0)
			result = false;
		else if (ReadByte() != 255)
			result = false;
		else if (ReadByte() != 255)
			result = false;
		else if (ReadByte() != 255)
			result = false;
		else if (ReadByte() != 255)
			result = false;
		else if (ReadByte() != 1)
			result = false;
		// reset the stream position to make sure that the next reads get the data from before we did the check
		m_position = 0;
		return result;
	}

	// For checking binary streams with a version number
	public uint GetStreamVersion()
	{
		// Expects the 0xfd marker followed by a big-endian version, e.g. FD 00 00 01 02 gives 258.
		// On a match, reading continues after those five bytes; without the marker it rewinds and
		// returns 0.
		if (ReadByte() == 0xfd)
		{
			uint version = (uint)(ReadByte() << 24);
			version |= (uint)(ReadByte() << 16);
			version |= (uint)(ReadByte() << 8);
			version |= (uint)ReadByte();
			return version;
		}
		m_position = 0;
		return 0;
	}
}

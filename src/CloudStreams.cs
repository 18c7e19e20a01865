/*
 * Stream reader and writer whose disposal leaves the wrapped stream open. Each passes false to the
 * base Dispose, so the writer flushes its buffered text itself first.
 */
using System.Text;

public class NonClosingStreamReader : System.IO.StreamReader
{
	public NonClosingStreamReader (System.IO.Stream stream, Encoding encoding) :
		base (stream, encoding)
	{
	}

	protected override void Dispose (bool disposing)
	{
		base.Dispose (false);
	}
}

public class NonClosingStreamWriter : System.IO.StreamWriter
{
	public NonClosingStreamWriter (System.IO.Stream stream, Encoding encoding) :
		base (stream, encoding)
	{
	}

	protected override void Dispose (bool disposing)
	{
		Flush ();
		base.Dispose (false);
	}
}

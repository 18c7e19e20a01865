/*
 * Wraps GZip data with a 4-byte prefix holding the uncompressed length, written by BitConverter in
 * the machine's byte order.
 */
using System;
using System.IO;
using System.IO.Compression;

class Compressor
{
	public static byte[] Compress(byte[] buffer)
	{
		MemoryStream memoryStream=new MemoryStream();
		// leaveOpen is true so memoryStream stays readable after the gzip stream is closed and
		// flushed.
		using (GZipStream gzip=new GZipStream(memoryStream, CompressionMode.Compress, true))
		{
			gzip.Write(buffer, 0, buffer.Length);
			gzip.Close();
		}
		memoryStream.Position=0;
		byte[] compressedData=new byte[memoryStream.Length];
		memoryStream.Read(compressedData, 0, compressedData.Length);

		byte[] gzBuffer=new byte[compressedData.Length + 4];
		Buffer.BlockCopy(compressedData, 0, gzBuffer, 4, compressedData.Length);
		Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
		return gzBuffer;
	}

	public static byte[] Decompress(byte[] gzBuffer)
	{
		MemoryStream memoryStream=new MemoryStream();
		int dataLength=BitConverter.ToInt32(gzBuffer, 0);
		memoryStream.Write(gzBuffer, 4, gzBuffer.Length - 4);

		if (dataLength < 0)
			throw new InvalidDataException("Invalid compressed data length");

		MemoryStream output=new MemoryStream();
		byte[] chunk=new byte[4096];

		memoryStream.Position=0;
		using (GZipStream gzip=new GZipStream(memoryStream, CompressionMode.Decompress))
		{
			int read;
			// Reads in 4096-byte chunks, never past the length in the prefix, and stops early if
			// the compressed data ends sooner.
			while (output.Length < dataLength && (read=gzip.Read(chunk, 0, (int) Math.Min((long) chunk.Length, dataLength-output.Length))) > 0)
				output.Write(chunk, 0, read);
		}
		return output.ToArray();
	}
}

namespace Ralsavex.Core.Recovery;

using System.Buffers.Binary;

/// <summary>
/// Fixes the RIFF sizes in a WAV file abandoned mid-recording. The capture writer
/// patches them after streaming the samples, so a recording cut short — a crash,
/// an update chain killing the capture process, a hard reboot — keeps the 'fmt '
/// chunk but can leave the sizes wrong: the file looks shorter or empty to most
/// readers. Pure byte patching of the two size fields, no external process.
/// </summary>
public static class WavHeaderRepair
{
    /// <summary>
    /// RIFF id, the 4-byte RIFF size and the WAVE form type.
    /// </summary>
    private const int RiffHeaderSize = 12;
    private const int ChunkHeaderSize = 8;
    /// <summary>
    /// The 'fmt ' fields up to and including nBlockAlign at offset 12; anything shorter cannot give
    /// a frame size.
    /// </summary>
    private const int MinFmtSize = 14;

    /// <summary>
    /// Makes the header agree with the file size: RIFF size = file - 8, 'data' size =
    /// the rest of the file (trimmed to whole frames). <c>true</c> when a patch was
    /// written; <c>false</c> for headers that already agree or missing pieces.
    /// </summary>
    public static bool TryRepair(string path)
    {
        // FileShare.Read lets readers keep the file open while the two size fields are patched,
        // but blocks another writer.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        return TryRepair(stream);
    }

    public static bool TryRepair(Stream stream)
    {
        var length = stream.Length;
        // Needs at least the RIFF header plus one chunk header, so a file under 20 bytes is left
        // alone.
        if (length < RiffHeaderSize + ChunkHeaderSize)
        {
            return false;
        }

        Span<byte> header = stackalloc byte[RiffHeaderSize];
        Span<byte> chunk = stackalloc byte[ChunkHeaderSize];
        Span<byte> fmt = stackalloc byte[MinFmtSize];
        Span<byte> sizeBytes = stackalloc byte[4];

        stream.Position = 0;
        if (!ReadExactly(stream, header) ||
            !header[..4].SequenceEqual("RIFF"u8) || !header[8..12].SequenceEqual("WAVE"u8))
        {
            return false;
        }

        // Stays zero until a 'fmt ' chunk is seen; a 'data' chunk found before 'fmt ' therefore
        // makes the repair give up.
        var blockAlign = 0;
        long position = RiffHeaderSize;
        // Walks chunk headers in file order; stops once fewer than 8 bytes remain for the next
        // header.
        while (position + ChunkHeaderSize <= length)
        {
            stream.Position = position;
            if (!ReadExactly(stream, chunk))
            {
                return false;
            }

            var id = chunk[..4];
            // Read as unsigned, so a bogus size near 4 GiB pushes position past the end and ends
            // the loop instead of going negative.
            var declaredSize = BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);
            var payload = position + ChunkHeaderSize;

            if (id.SequenceEqual("fmt "u8))
            {
                if (declaredSize < MinFmtSize || payload + MinFmtSize > length)
                {
                    return false;
                }

                stream.Position = payload;
                if (!ReadExactly(stream, fmt))
                {
                    return false;
                }

                // nBlockAlign is bytes per frame, e.g. 4 for 16-bit stereo.
                blockAlign = BinaryPrimitives.ReadUInt16LittleEndian(fmt[12..]);
            }
            else if (id.SequenceEqual("data"u8))
            {
                if (blockAlign <= 0)
                {
                    return false;
                }

                // Everything after the 'data' header counts as samples, so any trailer chunk
                // written after the data would be absorbed.
                var dataBytes = length - payload;
                // Drops a half-written frame: 1003 bytes with blockAlign 4 become 1000.
                dataBytes -= dataBytes % blockAlign;
                // Only grows sizes; a declared size already covering the file, or larger than it,
                // is not shrunk.
                if (dataBytes <= declaredSize)
                {
                    // The header already accounts for the whole file — nothing to fix.
                    return false;
                }

                // RIFF size excludes the 8-byte "RIFF"+size prefix: with payload 44 and 1000 data
                // bytes it is 1036.
                var riffSize = payload + dataBytes - ChunkHeaderSize;
                // Both sizes are 32-bit fields; a file past 4 GiB cannot be described, so it is
                // left untouched.
                if (riffSize > uint.MaxValue)
                {
                    return false;
                }

                // The 'data' size is written before the RIFF size; the cast is in range because
                // dataBytes is below riffSize.
                BinaryPrimitives.WriteUInt32LittleEndian(sizeBytes, (uint)dataBytes);
                stream.Position = position + 4;
                stream.Write(sizeBytes);
                BinaryPrimitives.WriteUInt32LittleEndian(sizeBytes, (uint)riffSize);
                stream.Position = 4;
                stream.Write(sizeBytes);
                stream.Flush();
                return true;
            }

            // Chunks are word-aligned: an odd payload carries one pad byte.
            position = payload + declaredSize + (declaredSize & 1);
        }

        return false;
    }

    /// <summary>
    /// Data bytes the file holds: the smaller of the declared 'data' size and what is
    /// actually on disk. Null when there is no usable RIFF header or 'data' chunk.
    /// </summary>
    public static long? ReadDataBytes(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return ReadDataBytes(stream);
    }

    public static long? ReadDataBytes(Stream stream)
    {
        var length = stream.Length;
        // Same 20-byte minimum as the repair.
        if (length < RiffHeaderSize + ChunkHeaderSize)
        {
            return null;
        }

        Span<byte> header = stackalloc byte[RiffHeaderSize];
        Span<byte> chunk = stackalloc byte[ChunkHeaderSize];

        stream.Position = 0;
        if (!ReadExactly(stream, header) ||
            !header[..4].SequenceEqual("RIFF"u8) || !header[8..12].SequenceEqual("WAVE"u8))
        {
            return null;
        }

        long position = RiffHeaderSize;
        while (position + ChunkHeaderSize <= length)
        {
            stream.Position = position;
            if (!ReadExactly(stream, chunk))
            {
                return null;
            }

            var declaredSize = BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);
            var payload = position + ChunkHeaderSize;

            if (chunk[..4].SequenceEqual("data"u8))
            {
                // Trailer bytes (LIST, bext) may follow after a finalized header: the
                // readable data ends at the earlier of the declared and actual end.
                return Math.Min(declaredSize, length - payload);
            }

            // Same word-aligned skip as in TryRepair: an odd payload is followed by one pad byte.
            position = payload + declaredSize + (declaredSize & 1);
        }

        return null;
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked; false means the stream ended first.
    /// </summary>
    private static bool ReadExactly(Stream stream, Span<byte> buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = stream.Read(buffer[read..]);
            if (n == 0)
            {
                return false;
            }

            read += n;
        }

        return true;
    }
}

/*
 * Copies EXIF and ICC colour metadata from a source image (JPEG, or an ISO-BMFF/HEIF file whose
 * bytes 4–7 read "ftyp") into an already rendered JPEG or PNG, rewriting that output file in
 * place. TryCopy drives the flow: ReadSourceMetadata picks a reader from the leading bytes,
 * ResetOrientation and optionally RemoveGps edit cloned copies of the TIFF block, and
 * InjectIntoJpeg or InjectIntoPng rebuilds the output in memory. The JPEG reader walks APP
 * segments. The HEIF reader finds the top-level meta box, takes the ICC profile from a colr
 * property and the Exif item through iinf and iloc. PNG output gets fresh chunks whose CRCs come
 * from the shared table.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace SELVEZO.iPhoneTransfer.Conversion;

public static class ImageMetadataTransfer
{
    /// <summary>
    /// APP1 payloads carrying EXIF start with these six bytes; the TIFF block kept in memory begins
    /// right after them.
    /// </summary>
    private static readonly byte[] ExifHeader = "Exif\0\0"u8.ToArray();
    /// <summary>
    /// Each ICC APP2 payload starts with this header, then a one-byte sequence number and a
    /// one-byte chunk count.
    /// </summary>
    private static readonly byte[] IccHeader = "ICC_PROFILE\0"u8.ToArray();
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// A JPEG segment's 16-bit length counts its own two bytes, so 65535 - 2 = 65533 bytes remain
    /// for header plus payload.
    /// </summary>
    private const int MaxSegmentPayload = 65533;
    /// <summary>
    /// Reflected CRC-32 table for polynomial 0xEDB88320, the CRC used by PNG chunks; one entry per
    /// byte value.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint value = (uint)n;

        for (var bit = 0; bit < 8; bit++)
            value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
        return value;
    }).ToArray();

    /// <summary>
    /// Returns true only when the output file was rewritten; the output must already exist and be
    /// JPEG or PNG. With keepLocation false the GPS directory is stripped.
    /// </summary>
    public static bool TryCopy(string sourcePath, string outputPath, bool keepLocation = true)
    {
        try
        {
            var (exif, icc) = ReadSourceMetadata(sourcePath);

            // Orientation is set to 1 on a clone, so the array from the reader is not modified.
            if (exif is not null)
                exif = ResetOrientation(exif);

            // RemoveGps returns null when the TIFF header can't be parsed, which drops EXIF
            // entirely; if ICC is also absent, the next check returns false.
            if (exif is not null && !keepLocation)
                exif = RemoveGps(exif);

            if (exif is null && icc is null)
                return false;

            var rendered = File.ReadAllBytes(outputPath);
            // The format is detected from the rendered bytes, not the file extension; any other
            // format yields null and so false.
            byte[]? result = IsJpeg(rendered)
                ? InjectIntoJpeg(rendered, exif, icc)
                : IsPng(rendered) ? InjectIntoPng(rendered, exif, icc) : null;

            if (result is null)
                return false;

            // The whole result is built in memory before this single write.
            File.WriteAllBytes(outputPath, result);
            return true;
        }
        catch
        {
            // Any exception from I/O or from indexing truncated data is reported as false;
            // failures before the write leave the output file as it was.
            return false;
        }
    }

    /// <summary>
    /// Files shorter than 12 bytes, or whose leading bytes are neither a JPEG SOI (FF D8) nor
    /// "ftyp" at offset 4, give (null, null).
    /// </summary>
    internal static (byte[]? Exif, byte[]? Icc) ReadSourceMetadata(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var head = new byte[12];
        if (stream.Read(head, 0, head.Length) < head.Length) return (null, null);

        stream.Position = 0;
        if (head[0] == 0xFF && head[1] == 0xD8)
            return ReadJpegMetadata(stream);
        if (Encoding.ASCII.GetString(head, 4, 4) == "ftyp")
            return ReadHeifMetadata(stream);
        return (null, null);
    }

    /// <summary>
    /// Walks marker segments from offset 2 and stops at SOS (DA), EOI (D9), a non-FF byte or a
    /// short read. The first EXIF APP1 wins. ICC chunks are keyed by sequence number, so they join
    /// in ascending order even if stored out of order; a repeated number overwrites the earlier
    /// chunk.
    /// </summary>
    private static (byte[]? Exif, byte[]? Icc) ReadJpegMetadata(Stream stream)
    {
        byte[]? exif = null;
        var iccChunks = new SortedDictionary<int, byte[]>();
        stream.Position = 2;
        var header = new byte[4];
        while (stream.Read(header, 0, header.Length) == 4 && header[0] == 0xFF)
        {
            var marker = header[1];
            if (marker is 0xDA or 0xD9) break;

            // The length field includes itself: a field of 0x0010 (16) leaves 14 payload bytes,
            // and a field below 2 gives a negative length and stops the walk.
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 2;
            if (length < 0) break;
            var payload = new byte[length];
            if (stream.Read(payload, 0, length) != length) break;

            if (marker == 0xE1 && exif is null
                && payload.AsSpan().StartsWith(ExifHeader))
                exif = payload[ExifHeader.Length..];
            else if (marker == 0xE2 && payload.Length > IccHeader.Length + 2
                && payload.AsSpan().StartsWith(IccHeader))
                iccChunks[payload[IccHeader.Length]] = payload[(IccHeader.Length + 2)..];
        }

        var icc = iccChunks.Count == 0 ? null : iccChunks.Values.SelectMany(x => x).ToArray();
        return (exif, icc);
    }

    /// <summary>
    /// meta is a full box, so its children start after the 4 bytes of version and flags; ChildBoxes
    /// keeps the first box of each type.
    /// </summary>
    private static (byte[]? Exif, byte[]? Icc) ReadHeifMetadata(Stream stream)
    {
        var meta = ReadTopLevelBox(stream, "meta");
        if (meta is null) return (null, null);
        var boxes = ChildBoxes(meta, 4);

        byte[]? icc = null;
        byte[]? exif = null;
        if (boxes.TryGetValue("iprp", out var iprp)
            && ChildBoxes(iprp, 0).TryGetValue("ipco", out var ipco))
            foreach (var (type, box) in EnumerateBoxes(ipco, 0))
            {
                // A colr box starts with a four-character colour type; only "prof" and "rICC" hold
                // an ICC profile, other types are skipped and the first match wins.
                if (type != "colr" || box.Length < 4) continue;
                var colorType = Encoding.ASCII.GetString(box, 0, 4);
                if (colorType is "prof" or "rICC")
                {
                    icc = box[4..];
                    break;
                }
            }

        if (boxes.TryGetValue("iinf", out var iinf)
            && boxes.TryGetValue("iloc", out var iloc))
        {
            var itemId = FindExifItemId(iinf);
            if (itemId is not null)
            {
                // idat is only consulted for items stored with construction method 1.
                var payload = FindItemData(stream, iloc, boxes.GetValueOrDefault("idat"), itemId.Value);
                if (payload is not null && payload.Length > 4)
                {
                    // The Exif item starts with a 4-byte big-endian offset to the TIFF header; a
                    // prefix of 6 gives dataOffset 10, and more than 8 bytes must follow it.
                    var prefix = (int)BinaryPrimitives.ReadUInt32BigEndian(payload);
                    var dataOffset = 4 + prefix;
                    if (dataOffset < payload.Length - 8)
                        exif = payload[dataOffset..];
                }
            }
        }

        return (exif, icc);
    }

    /// <summary>
    /// Scans top-level boxes from the start of the stream. A 32-bit size of 1 means a 64-bit size
    /// follows, and 0 means the box runs to end of file. The wanted payload is capped at 16 MiB,
    /// and truncated or malformed boxes return null.
    /// </summary>
    private static byte[]? ReadTopLevelBox(Stream stream, string wanted)
    {
        var header = new byte[16];
        stream.Position = 0;
        while (stream.Position + 8 <= stream.Length)
        {
            var start = stream.Position;
            if (stream.Read(header, 0, 8) != 8) return null;
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            var type = Encoding.ASCII.GetString(header, 4, 4);
            var headerLength = 8;
            if (size == 1)
            {
                if (stream.Read(header, 8, 8) != 8) return null;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8));
                headerLength = 16;
            }
            else if (size == 0) size = stream.Length - start;
            if (size < headerLength) return null;

            if (type == wanted)
            {
                if (size - headerLength > 16 * 1024 * 1024) return null;
                var payload = new byte[(int)(size - headerLength)];
                if (stream.Read(payload, 0, payload.Length) != payload.Length) return null;
                return payload;
            }

            // Skips the rest of a non-matching box by seeking past its declared size.
            stream.Position = start + size;
        }

        return null;
    }

    /// <summary>
    /// Applies the same size rules to a byte array and yields a copy of each payload. A size-1 box
    /// with fewer than 16 bytes left keeps size 1, fails the size check and ends the walk, as does
    /// any box that overruns the array.
    /// </summary>
    private static IEnumerable<(string Type, byte[] Data)> EnumerateBoxes(byte[] data, int offset)
    {
        var pos = offset;
        while (pos + 8 <= data.Length)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos));
            var type = Encoding.ASCII.GetString(data, pos + 4, 4);
            var headerLength = 8;
            if (size == 1 && pos + 16 <= data.Length)
            {
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(pos + 8));
                headerLength = 16;
            }
            else if (size == 0) size = data.Length - pos;
            if (size < headerLength || pos + size > data.Length) yield break;

            yield return (type, data[(pos + headerLength)..(int)(pos + size)]);
            pos += (int)size;
        }
    }

    /// <summary>
    /// TryAdd keeps only the first box of each type.
    /// </summary>
    private static Dictionary<string, byte[]> ChildBoxes(byte[] data, int offset)
    {
        var result = new Dictionary<string, byte[]>();
        foreach (var (type, box) in EnumerateBoxes(data, offset))
            result.TryAdd(type, box);
        return result;
    }

    /// <summary>
    /// A version-0 iinf has a 16-bit entry count, so entries start at 4+2 = 6, otherwise a 32-bit
    /// count puts them at 8. For infe version 2 the 16-bit id sits at 4–5, the protection index at
    /// 6–7 and the item type at 8–11; version 3 widens the id to 4 bytes, and versions 0 and 1 are
    /// skipped.
    /// </summary>
    private static uint? FindExifItemId(byte[] iinf)
    {
        var entryOffset = iinf[0] == 0 ? 6 : 8;
        foreach (var (type, box) in EnumerateBoxes(iinf, entryOffset))
        {
            if (type != "infe" || box.Length < 12) continue;
            var version = box[0];
            if (version < 2) continue;
            var idSize = version == 2 ? 2 : 4;
            var itemId = idSize == 2
                ? BinaryPrimitives.ReadUInt16BigEndian(box.AsSpan(4))
                : BinaryPrimitives.ReadUInt32BigEndian(box.AsSpan(4));
            if (Encoding.ASCII.GetString(box, 4 + idSize + 2, 4) == "Exif")
                return itemId;
        }

        return null;
    }

    /// <summary>
    /// iloc stores nibble-sized field widths after version and flags, and its item count is 16-bit
    /// below version 2, 32-bit otherwise. Extents of other items are still read to advance the
    /// cursor, and the matching item's extents are concatenated. Method 0 addresses the file and
    /// method 1 addresses idat; anything else, or an extent that is empty or over 4 MiB, gives
    /// null.
    /// </summary>
    private static byte[]? FindItemData(Stream stream, byte[] iloc, byte[]? idat, uint itemId)
    {
        var version = iloc[0];
        var cursor = 4;
        var offsetSize = iloc[cursor] >> 4;
        var lengthSize = iloc[cursor] & 0xF;
        var baseOffsetSize = iloc[cursor + 1] >> 4;
        var indexSize = version is 1 or 2 ? iloc[cursor + 1] & 0xF : 0;
        cursor += 2;
        var itemCount = ReadUInt(iloc, ref cursor, version < 2 ? 2 : 4);

        for (ulong item = 0; item < itemCount; item++)
        {
            var id = ReadUInt(iloc, ref cursor, version < 2 ? 2 : 4);
            var constructionMethod = version is 1 or 2 ? (int)(ReadUInt(iloc, ref cursor, 2) & 0xF) : 0;
            // Skips the 16-bit data reference index.
            cursor += 2;
            var baseOffset = ReadUInt(iloc, ref cursor, baseOffsetSize);
            var extentCount = ReadUInt(iloc, ref cursor, 2);

            using var output = new MemoryStream();
            for (ulong extent = 0; extent < extentCount; extent++)
            {
                if (indexSize > 0) ReadUInt(iloc, ref cursor, indexSize);
                var extentOffset = ReadUInt(iloc, ref cursor, offsetSize);
                var extentLength = ReadUInt(iloc, ref cursor, lengthSize);
                if (id != itemId) continue;
                if (extentLength > 4 * 1024 * 1024 || extentLength == 0) return null;
                var bytes = new byte[extentLength];
                if (constructionMethod == 0)
                {
                    stream.Position = (long)(baseOffset + extentOffset);
                    if (stream.Read(bytes, 0, bytes.Length) != bytes.Length) return null;
                }
                else if (constructionMethod == 1 && idat is not null && baseOffset + extentOffset + extentLength <= (ulong)idat.Length)
                    Array.Copy(idat, (long)(baseOffset + extentOffset), bytes, 0, bytes.Length);
                else return null;
                output.Write(bytes);
            }

            if (id == itemId) return output.ToArray();
        }

        return null;
    }

    /// <summary>
    /// Big-endian read of size bytes: 01 02 with size 2 gives 258. Size 0 returns 0 without
    /// advancing, which covers fields declared absent, such as base_offset_size 0.
    /// </summary>
    private static ulong ReadUInt(byte[] data, ref int pos, int size)
    {
        ulong value = 0;
        for (var i = 0; i < size; i++) value = value << 8 | data[pos + i];
        pos += size;
        return value;
    }

    /// <summary>
    /// Reads the II/MM byte order and the IFD0 offset at bytes 4–7, then scans IFD0's 12-byte
    /// entries (tag, type, count, value) for the orientation tag 0x0112. Malformed input, or no
    /// such entry, returns the copy unchanged.
    /// </summary>
    internal static byte[] ResetOrientation(byte[] tiff)
    {
        var copy = (byte[])tiff.Clone();
        if (copy.Length < 8) return copy;

        var little = copy[0] == 0x49 && copy[1] == 0x49;
        ushort U16(int at) => little ? BinaryPrimitives.ReadUInt16LittleEndian(copy.AsSpan(at)) : BinaryPrimitives.ReadUInt16BigEndian(copy.AsSpan(at));
        uint U32(int at) => little ? BinaryPrimitives.ReadUInt32LittleEndian(copy.AsSpan(at)) : BinaryPrimitives.ReadUInt32BigEndian(copy.AsSpan(at));

        if (!little && (copy[0] != 0x4D || copy[1] != 0x4D)) return copy;
        var ifd = (int)U32(4);
        if (ifd < 8 || ifd + 2 > copy.Length) return copy;
        var count = U16(ifd);
        for (var i = 0; i < count; i++)
        {
            var entry = ifd + 2 + i * 12;
            if (entry + 12 > copy.Length) break;
            // Only a SHORT (type 3) value is handled. It sits in the first two bytes of the inline
            // 4-byte value field, so writing those two is enough.
            if (U16(entry) == 0x0112 && U16(entry + 2) == 3)
            {
                if (little) BinaryPrimitives.WriteUInt16LittleEndian(copy.AsSpan(entry + 8), 1);
                else BinaryPrimitives.WriteUInt16BigEndian(copy.AsSpan(entry + 8), 1);
                break;
            }
        }

        return copy;
    }

    /// <summary>
    /// Finds the GPS IFD pointer tag 0x8825 in IFD0 and zeroes the GPS directory and its
    /// out-of-line values. It then deletes the pointer entry, shifting the later entries and the
    /// next-IFD link up by 12 bytes and lowering the count. Only the first pointer is removed, with
    /// no pointer the copy is returned unchanged, and an unparsable header gives null.
    /// </summary>
    internal static byte[]? RemoveGps(byte[] tiff)
    {
        var copy = (byte[])tiff.Clone();
        if (copy.Length < 8) return null;

        var little = copy[0] == 0x49 && copy[1] == 0x49;
        ushort U16(long at) => little ? BinaryPrimitives.ReadUInt16LittleEndian(copy.AsSpan((int)at)) : BinaryPrimitives.ReadUInt16BigEndian(copy.AsSpan((int)at));
        uint U32(long at) => little ? BinaryPrimitives.ReadUInt32LittleEndian(copy.AsSpan((int)at)) : BinaryPrimitives.ReadUInt32BigEndian(copy.AsSpan((int)at));
        void W16(int at, ushort value)
        {
            if (little) BinaryPrimitives.WriteUInt16LittleEndian(copy.AsSpan(at), value);
            else BinaryPrimitives.WriteUInt16BigEndian(copy.AsSpan(at), value);
        }

        if (!little && (copy[0] != 0x4D || copy[1] != 0x4D)) return null;
        var ifd = U32(4);
        if (ifd < 8 || ifd + 2 > copy.Length) return null;
        var count = U16(ifd);
        // end is just past IFD0's last entry, where its 4-byte next-IFD offset sits.
        var end = ifd + 2 + count * 12;
        if (end > copy.Length) return null;

        for (var i = 0; i < count; i++)
        {
            var entry = ifd + 2 + i * 12;
            if (U16(entry) != 0x8825) continue;

            var gpsOffset = U32(entry + 8);
            if (gpsOffset >= 8 && gpsOffset + 2 <= copy.Length)
            {
                var gpsCount = U16(gpsOffset);
                // Covers the count, the entries and the trailing link: 3 entries at offset 100
                // give 100 + 2 + 36 + 4 = 142.
                var gpsEnd = Math.Min(copy.Length, gpsOffset + 2 + gpsCount * 12L + 4);
                for (var g = 0; g < gpsCount; g++)
                {
                    var e = gpsOffset + 2 + g * 12L;
                    if (e + 12 > copy.Length) break;
                    var type = U16(e + 2);
                    // Byte size per TIFF field type; unknown types give 0, so nothing out of line
                    // is cleared for them.
                    var typeSize = type switch { 1 or 2 or 6 or 7 => 1, 3 or 8 => 2, 4 or 9 or 11 or 13 => 4, 5 or 10 or 12 => 8, _ => 0 };
                    var byteCount = typeSize * U32(e + 4);
                    var valueOffset = U32(e + 8);
                    // Values of 4 bytes or fewer are inline and get cleared with the directory;
                    // larger ones, such as three RATIONALs (24 bytes), are cleared at their
                    // offset.
                    if (byteCount > 4 && valueOffset >= 8 && valueOffset + byteCount <= copy.Length)
                        Array.Clear(copy, (int)valueOffset, (int)byteCount);
                }

                Array.Clear(copy, (int)gpsOffset, (int)(gpsEnd - gpsOffset));
            }

            // With a count of 5 and the pointer at index 1, entries 2–4 plus the 4-byte link move
            // up by 12, and the final 12 bytes of the old span are zeroed.
            var next = Math.Min(copy.Length, end + 4);
            var source = entry + 12;
            if (next > source)
                Buffer.BlockCopy(copy, (int)source, copy, (int)entry, (int)(next - source));
            Array.Clear(copy, (int)(next - 12), 12);
            W16((int)ifd, (ushort)(count - 1));
            return copy;
        }

        return copy;
    }

    private static bool IsJpeg(byte[] data)
        => data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8;

    /// <summary>
    /// New segments go right after SOI, or after an APP0 at offset 2: an APP0 length of 16 gives
    /// insertAt 2 + 2 + 16 = 20. Existing EXIF or ICC segments are removed only for the kinds being
    /// written. An EXIF block too large for one segment is silently left out.
    /// </summary>
    internal static byte[] InjectIntoJpeg(byte[] jpeg, byte[]? tiff, byte[]? icc)
    {
        var insertAt = 2;
        if (jpeg.Length > 6 && jpeg[2] == 0xFF && jpeg[3] == 0xE0)
            insertAt = 4 + BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(4));

        using var output = new MemoryStream(jpeg.Length + (tiff?.Length ?? 0) + (icc?.Length ?? 0) + 64);
        output.Write(jpeg, 0, insertAt);
        // The prefix was copied from the original array first; WithoutSegments keeps the same
        // first insertAt bytes, so the final copy from insertAt still lines up.
        jpeg = WithoutSegments(jpeg, insertAt, tiff is not null, icc is not null);

        if (tiff is not null && ExifHeader.Length + tiff.Length <= MaxSegmentPayload)
            WriteSegment(output, 0xE1, ExifHeader, tiff);
        if (icc is not null)
        {
            // This is ceiling division by the per-chunk capacity 65533 - 12 - 2 = 65519; a
            // 140000-byte profile needs 3 chunks (65519, 65519, 8962). Beyond 255 chunks, which
            // one byte cannot count, no ICC is written.
            var chunks = (icc.Length + MaxSegmentPayload - IccHeader.Length - 2 - 1) / (MaxSegmentPayload - IccHeader.Length - 2);
            if (chunks <= 255)
                for (var i = 0; i < chunks; i++)
                {
                    var count = Math.Min(MaxSegmentPayload - IccHeader.Length - 2, icc.Length - i * (MaxSegmentPayload - IccHeader.Length - 2));
                    var payload = icc.AsSpan(i * (MaxSegmentPayload - IccHeader.Length - 2), count).ToArray();
                    // The chunk header is ICC_PROFILE\0 plus a 1-based sequence number and the
                    // total chunk count.
                    var header = IccHeader.Concat(new[] { (byte)(i + 1), (byte)chunks }).ToArray();
                    WriteSegment(output, 0xE2, header, payload);
                }
        }

        output.Write(jpeg, insertAt, jpeg.Length - insertAt);
        return output.ToArray();
    }

    /// <summary>
    /// Copies the first from bytes, drops matching segments until SOS or EOI, then copies the rest
    /// verbatim; a segment overrunning the array returns the input unchanged.
    /// </summary>
    private static byte[] WithoutSegments(byte[] jpeg, int from, bool dropExif, bool dropIcc)
    {
        using var stream = new MemoryStream(jpeg.Length);
        stream.Write(jpeg, 0, from);
        var position = from;
        while (position + 4 <= jpeg.Length && jpeg[position] == 0xFF)
        {
            var marker = jpeg[position + 1];
            if (marker is 0xDA or 0xD9) break;
            // This length spans the whole segment: the two marker bytes plus the length field's
            // value.
            var length = 2 + BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(position + 2));
            if (position + length > jpeg.Length) return jpeg;
            var payload = jpeg.AsSpan(position + 4, length - 4);
            var drop = dropExif && marker == 0xE1 && payload.StartsWith(ExifHeader)
                || dropIcc && marker == 0xE2 && payload.StartsWith(IccHeader);
            if (!drop) stream.Write(jpeg, position, length);
            position += length;
        }
        stream.Write(jpeg, position, jpeg.Length - position);
        return stream.ToArray();
    }

    /// <summary>
    /// The length written counts itself, the header and the payload, but not the two marker bytes;
    /// it is written big-endian.
    /// </summary>
    private static void WriteSegment(Stream output, byte marker, byte[] header, byte[] payload)
    {
        output.WriteByte(0xFF);
        output.WriteByte(marker);
        var length = 2 + header.Length + payload.Length;
        output.WriteByte((byte)(length >> 8));
        output.WriteByte((byte)length);
        output.Write(header);
        output.Write(payload);
    }

    private static bool IsPng(byte[] data) => data.AsSpan().StartsWith(PngSignature);

    /// <summary>
    /// Copies chunks, drops existing sRGB/iCCP when an ICC profile is supplied and eXIf when EXIF
    /// is supplied, and adds the new chunks directly after IHDR. An overrunning chunk, or no IHDR
    /// at all, returns the input unchanged.
    /// </summary>
    internal static byte[] InjectIntoPng(byte[] png, byte[]? tiff, byte[]? icc)
    {
        using var output = new MemoryStream(png.Length + (tiff?.Length ?? 0) + (icc?.Length ?? 0) + 64);
        output.Write(PngSignature);
        var position = PngSignature.Length;
        var inserted = false;
        while (position + 12 <= png.Length)
        {
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(position));
            var type = Encoding.ASCII.GetString(png, position + 4, 4);
            var total = 12 + length;
            if (position + total > png.Length) return png;
            // sRGB goes along with iCCP because the PNG standard forbids having both in one file.
            if (!(icc is not null && type is "sRGB" or "iCCP") && !(tiff is not null && type == "eXIf"))
                output.Write(png, position, total);
            position += total;
            if (type != "IHDR" || inserted) continue;
            inserted = true;
            if (icc is not null)
            {
                using var compressed = new MemoryStream();
                using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                    zlib.Write(icc);
                // iCCP layout is a Latin-1 profile name, a null separator, compression method 0
                // (zlib), then the compressed profile.
                WriteChunk(output, "iCCP",
                    [.. Encoding.Latin1.GetBytes("ICC Profile"), 0, 0, .. compressed.ToArray()]);
            }
            if (tiff is not null)
                WriteChunk(output, "eXIf", tiff);
        }
        return inserted ? output.ToArray() : png;
    }

    /// <summary>
    /// The CRC covers the type bytes and data but not the length word.
    /// </summary>
    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(word, (uint)data.Length);
        output.Write(word);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);
        var crc = Crc32(typeBytes, data);
        BinaryPrimitives.WriteUInt32BigEndian(word, crc);
        output.Write(word);
    }

    private static uint Crc32(byte[] type, byte[] data)
    {
        // Standard CRC-32 framing: start from all ones and invert the result.
        var crc = 0xFFFFFFFF;
        foreach (var b in type) crc = CrcTable[(crc ^ b) & 0xFF] ^ crc >> 8;
        foreach (var b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ crc >> 8;
        return crc ^ 0xFFFFFFFF;
    }
}

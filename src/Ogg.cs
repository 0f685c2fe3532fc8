/*
 * Builds Ogg pages for one logical stream from packets the caller pushes in order. PacketIn splits
 * each packet into lacing values kept in three parallel lists, with segment length, granule and
 * end-of-stream flag, and appends its bytes to one body buffer. PageOut drains the front of those
 * lists and the matching prefix of the body. It writes the 27-byte header and segment table,
 * stamps the CRC and advances the page sequence. A packet may span pages; the continued flag
 * carries that into the next page's header.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Broadcaster
{
    /* пакет для Ogg-потока */
    public class OggPacket
    {
        public byte[] Data;
        public bool EndOfStream;
        public long GranulePosition;
        public long PacketNumber;

        public OggPacket(byte[] data, bool endOfStream, long granulePosition, long packetNumber)
        {
            Data = data;
            EndOfStream = endOfStream;
            GranulePosition = granulePosition;
            PacketNumber = packetNumber;
        }
    }

    /* страница Ogg (RFC 3533): заголовок с таблицей сегментов и тело */
    public class OggPage
    {
        public byte[] Header;
        public byte[] Body;
    }

    /* логический Ogg-поток: пакеты режутся на сегменты и собираются в страницы */
    public class OggStream
    {
        /// <summary>
        /// The segment count in the header is a single byte, so a page holds at most 255 lacing
        /// values.
        /// </summary>
        protected const int nMaxSegments = 255;
        protected const int nPageTargetSize = 4096;
        protected static readonly uint[] crcTable = CreateCrcTable();

        protected int nSerial;
        protected int nPageSequence;
        /// <summary>
        /// bFirstPage sets the beginning-of-stream flag and limits the first page to one packet.
        /// bContinued records whether the previous page ended inside a packet.
        /// </summary>
        protected bool bFirstPage;
        protected bool bContinued;
        /// <summary>
        /// These three lists are index-aligned: entry i of each describes the same segment, and
        /// PageOut removes the same count from all of them.
        /// </summary>
        protected List<byte> lstLacing;
        protected List<long> lstGranules;
        protected List<bool> lstEndOfStream;
        /// <summary>
        /// Holds the bytes of every queued segment not yet paged, in queue order, so the first N
        /// lacing values describe its first N-sum bytes.
        /// </summary>
        protected MemoryStream msBody;

        public OggStream(int serial)
        {
            nSerial = serial;
            nPageSequence = 0;
            bFirstPage = true;
            bContinued = false;
            lstLacing = new List<byte>();
            lstGranules = new List<long>();
            lstEndOfStream = new List<bool>();
            msBody = new MemoryStream();
        }

        public void PacketIn(OggPacket packet)
        {
            int nLength = packet.Data.Length;
            // 255 в таблице значит, что пакет продолжается в следующем сегменте
            for (int nLeft = nLength; ; nLeft -= 255)
            {
                bool bLast = nLeft < 255;
                lstLacing.Add((byte)(bLast ? nLeft : 255));
                // Only a packet's last segment carries its granule; -1 marks segments where no
                // packet ends.
                lstGranules.Add(bLast ? packet.GranulePosition : -1);
                lstEndOfStream.Add(bLast && packet.EndOfStream);
                if (bLast)
                    break;
            }
            msBody.Write(packet.Data, 0, nLength);
        }

        /* выдаёт страницу, когда данных достаточно или force; первая страница несёт только первый пакет */
        public bool PageOut(out OggPage page, bool force)
        {
            page = null;
            if (lstLacing.Count == 0)
                return false;
            // Without force, a page waits for 255 queued segments or 4096 body bytes; with force,
            // whatever is queued goes out.
            if (!force && lstLacing.Count < nMaxSegments && msBody.Length < nPageTargetSize)
                return false;

            int nSegments = Math.Min(nMaxSegments, lstLacing.Count);
            if (bFirstPage)
                nSegments = lstLacing.FindIndex(v => v < 255) + 1;

            int nBodySize = 0;
            // The header granule is that of the last packet finishing on this page, or -1 when
            // none finishes there.
            long nGranule = -1;
            bool bEndOfStream = false;
            for (int i = 0; i < nSegments; i++)
            {
                nBodySize += lstLacing[i];
                if (lstGranules[i] != -1)
                    nGranule = lstGranules[i];
                bEndOfStream |= lstEndOfStream[i];
            }

            byte[] header = new byte[27 + nSegments];
            header[0] = (byte)'O'; header[1] = (byte)'g'; header[2] = (byte)'g'; header[3] = (byte)'S';
            header[4] = 0;
            // Flag bits: 0x01 means the page continues a packet, 0x02 marks the first page and
            // 0x04 the last.
            header[5] = (byte)((bContinued ? 0x01 : 0) | (bFirstPage ? 0x02 : 0) | (bEndOfStream ? 0x04 : 0));
            // The granule goes at offset 6 (8 bytes), the serial at 14 and the sequence at 18 (4
            // each). Bytes 22-25 stay zero until the CRC is computed.
            Array.Copy(BitConverter.GetBytes(nGranule), 0, header, 6, 8);
            Array.Copy(BitConverter.GetBytes(nSerial), 0, header, 14, 4);
            Array.Copy(BitConverter.GetBytes(nPageSequence), 0, header, 18, 4);
            header[26] = (byte)nSegments;
            lstLacing.CopyTo(0, header, 27, nSegments);

            // The page body is the first nBodySize queued bytes. The remainder is copied into a
            // fresh stream that starts the next page.
            byte[] data = msBody.ToArray();
            byte[] body = new byte[nBodySize];
            Array.Copy(data, body, nBodySize);
            msBody = new MemoryStream();
            msBody.Write(data, nBodySize, data.Length - nBodySize);

            // The CRC runs over the header, with its own field still zero, and then over the body,
            // before being written into bytes 22-25.
            uint nCrc = Crc(0, header);
            nCrc = Crc(nCrc, body);
            Array.Copy(BitConverter.GetBytes(nCrc), 0, header, 22, 4);

            // Suppose a 600-byte packet is cut after its two 255 segments. This page then ends on
            // 255, so the next page, which begins with the remaining 90, gets the continued flag.
            bContinued = lstLacing[nSegments - 1] == 255;
            lstLacing.RemoveRange(0, nSegments);
            lstGranules.RemoveRange(0, nSegments);
            lstEndOfStream.RemoveRange(0, nSegments);
            bFirstPage = false;
            nPageSequence++;

            page = new OggPage { Header = header, Body = body };
            return true;
        }

        /* CRC-32 Ogg: полином 0x04C11DB7, без отражения, начальное значение 0 */
        public static uint Crc(uint nCrc, byte[] data)
        {
            // Each step indexes the table with the running value's top byte XOR the input byte.
            // Passing the result back in extends the CRC over more data, as PageOut does for
            // header then body.
            foreach (byte b in data)
                nCrc = (nCrc << 8) ^ crcTable[((nCrc >> 24) & 0xff) ^ b];
            return nCrc;
        }

        private static uint[] CreateCrcTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                // Byte i is placed in the top 8 bits, and eight shift-and-XOR steps give its
                // remainder.
                uint r = i << 24;
                for (int j = 0; j < 8; j++)
                    r = (r & 0x80000000) != 0 ? (r << 1) ^ 0x04C11DB7 : r << 1;
                table[i] = r;
            }
            return table;
        }
    }
}

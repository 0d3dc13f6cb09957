/*
 * Parses and rebuilds a fixed-layout header of 0x100 bytes held in rawData. Init reads the fields
 * in order at fixed widths: text fields through UTF-8 with padding trimmed, binary words through
 * Latin-1. ToArray writes the edited fields back at the same offsets over a copy of rawData, then
 * writes one security text block per matching area letter from offset 0xE00. Serialisation keeps
 * only rawData, and the serialisation constructor reparses it, so the fields come from the bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json.Serialization;

namespace SF3Patcher
{
    [Serializable]
    public class IPBin : ISerializable
    {
        /// <summary>
        /// These are the area letters. ToArray picks every securityCodes entry whose key occurs in
        /// this string, so "JUE" selects three.
        /// </summary>
        public string CompatibleAreaSymbols;

        public string CompatiblePeripherals;
        /// <summary>
        /// Each value is written byte for byte, one byte per character, into the area blocks from
        /// 0xE00.
        /// </summary>
        public Dictionary<string, string> securityCodes = new()
        {
            {"J", "For JAPAN.                  "},
            {"T", "For TAIWAN and PHILIPINES.  "},
            {"U", "For USA and CANADA.         "},
            {"B", "For BRAZIL.                 "},
            {"A", "For ASIA PAL area.          "},
            {"K", "For KOREA.                  "},
            {"E", "For EUROPE.                 "},
            {"L", "For LATIN AMERICA.          "},
        };

        public string DeviceInformation;
        public string GameTitle;
        public string HardwareTitle;
        public string IPSize;
        public string MakerID;
        public string ProductNumber;
        public byte[] rawData;
        public string ReadAddress;
        public string ReadSize;
        public string ReleaseDate;
        public string StackM;
        public string StackS;
        public string Version;
        /// <summary>
        /// The size, stack and address words are binary: one character per byte, kept untrimmed.
        /// </summary>
        static readonly Encoding Words = Encoding.GetEncoding(28591);
        /// <summary>
        /// Leaves every field null. ToArray needs rawData and every string field set, since
        /// Substring on a null string throws.
        /// </summary>
        public IPBin()
        {
        }

        public IPBin(byte[] data)
        {
            rawData = data;
            Init();
        }

        /// <summary>
        /// Restores the single rawData entry written by GetObjectData, then reparses it.
        /// </summary>
        public IPBin(SerializationInfo info, StreamingContext context)
        {
            rawData = (byte[])info.GetValue("rawData", typeof(byte[]));
            Init();
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("rawData", rawData);
        }

        public byte[] ToArray()
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms))
                {
                    // Writing rawData first makes the stream a full copy, so bytes outside the
                    // rewritten fields keep their values; the Seek then overwrites from offset 0.
                    writer.Write(rawData);
                    writer.Seek(0, SeekOrigin.Begin); //start of stream

                    // Each text field is cut to its width in characters and padded with spaces.
                    // Widths equal byte counts only for ASCII, since UTF-8 uses several bytes for
                    // other characters.
                    writer.Write(Encoding.UTF8.GetBytes(HardwareTitle.Substring(0,Math.Min(HardwareTitle.Length,16)).PadRight(16, ' ')));
                    writer.Write(Encoding.UTF8.GetBytes(MakerID.Substring(0, Math.Min(MakerID.Length, 16)).PadRight(16, ' ')));
                    writer.Write(Encoding.UTF8.GetBytes(ProductNumber.Substring(0, Math.Min(ProductNumber.Length, 10)).PadRight(10, ' ')));
                    writer.Write(Encoding.UTF8.GetBytes(Version.Substring(0, Math.Min(Version.Length, 6)).PadRight(6, ' ')));
                    writer.Write(Encoding.UTF8.GetBytes(ReleaseDate.Substring(0, Math.Min(ReleaseDate.Length, 8)).PadRight(8, ' ')));
                    
                    
                    writer.Write(Encoding.UTF8.GetBytes(DeviceInformation.Substring(0, Math.Min(DeviceInformation.Length, 8)).PadRight(8, ' ')));
                    writer.Write(Encoding.UTF8.GetBytes(CompatibleAreaSymbols.Substring(0, Math.Min(CompatibleAreaSymbols.Length, 10)).PadRight(10, ' ')));
                    // Six reserved bytes at 0x4A, written as spaces; peripherals then start at
                    // 0x50 and the game title at 0x60.
                    writer.Write(Encoding.UTF8.GetBytes("".PadRight(6, ' ')));
                    writer.Write(Encoding.UTF8.GetBytes(CompatiblePeripherals.Substring(0, Math.Min(CompatiblePeripherals.Length, 16)).PadRight(16, ' ')));
                    writer.Write(Encoding.UTF8.GetBytes(GameTitle.Substring(0, Math.Min(GameTitle.Length, 112)).PadRight(112, ' ')));
                    // Sixteen NUL bytes at 0xD0 end the text part at 0xE0, where IPSize starts.
                    writer.Write(Encoding.UTF8.GetBytes("".PadRight(16, '\0')));
                    // Numeric-style fields are padded with NUL rather than spaces, and written
                    // byte for byte.
                    writer.Write(Words.GetBytes(IPSize.Substring(0, Math.Min(IPSize.Length, 4)).PadRight(4, '\0')));
                    writer.Write(Encoding.UTF8.GetBytes("".PadRight(4, '\0')));
                    writer.Write(Words.GetBytes(StackM.Substring(0, Math.Min(StackM.Length, 4)).PadRight(4, '\0')));
                    writer.Write(Words.GetBytes(StackS.Substring(0, Math.Min(StackS.Length, 4)).PadRight(4, '\0')));
                    writer.Write(Words.GetBytes(ReadAddress.Substring(0, Math.Min(ReadAddress.Length, 4)).PadRight(4, '\0')));
                    writer.Write(Words.GetBytes(ReadSize.Substring(0, Math.Min(ReadSize.Length, 4)).PadRight(4, '\0')));
                    
                    writer.Write(Encoding.UTF8.GetBytes("".PadRight(4, '\0')));
                    writer.Write(Encoding.UTF8.GetBytes("".PadRight(4, '\0')));
                    // The area blocks start at 0xE00; if rawData is shorter, the stream grows with
                    // zero bytes to reach it.
                    writer.Seek(0xE00, SeekOrigin.Begin);
                    var areas = securityCodes.Where(k => CompatibleAreaSymbols.Contains(k.Key));
                    foreach (var f in areas)
                    {
                        // Each block is a fixed 32-bit word, written little-endian by
                        // BinaryWriter, followed by the area text. The three words written after
                        // the loop end the list.
                        writer.Write(150998688);
                        writer.Write(f.Value.Select(ch => (byte)ch).ToArray());
                    }
                    writer.Write(725615056);
                    writer.Write(150997248);
                    writer.Write(4194310);
                    // GetBuffer returns the stream's internal buffer, whose length is its capacity
                    // and can exceed the bytes written.
                    return ms.GetBuffer();
                }
            }
        }

        public void Init()
        {
            // A rawData shorter than the layout gives short reads at the end rather than an
            // exception.
            using (Stream stream = new MemoryStream(rawData))
            {
                using (var reader = new BinaryReader(stream))
                {
                    // Field order and widths must stay in step with ToArray; Trim drops the
                    // padding added there to the text fields.
                    HardwareTitle = Encoding.UTF8.GetString(reader.ReadBytes(16)).Trim();
                    MakerID = Encoding.UTF8.GetString(reader.ReadBytes(16)).Trim();
                    ProductNumber = Encoding.UTF8.GetString(reader.ReadBytes(10)).Trim();
                    Version = Encoding.UTF8.GetString(reader.ReadBytes(6)).Trim();
                    ReleaseDate = Encoding.UTF8.GetString(reader.ReadBytes(8)).Trim();
                    DeviceInformation = Encoding.UTF8.GetString(reader.ReadBytes(8)).Trim();
                    CompatibleAreaSymbols = Encoding.UTF8.GetString(reader.ReadBytes(10)).Trim();
                    // Reserved bytes are read and discarded to keep the reader's position in step
                    // with the layout.
                    reader.ReadBytes(6);
                    CompatiblePeripherals = Encoding.UTF8.GetString(reader.ReadBytes(16)).Trim();
                    GameTitle = Encoding.UTF8.GetString(reader.ReadBytes(112)).Trim();
                    reader.ReadBytes(16);
                    IPSize = Words.GetString(reader.ReadBytes(4));
                    reader.ReadBytes(4);
                    StackM = Words.GetString(reader.ReadBytes(4));
                    StackS = Words.GetString(reader.ReadBytes(4));
                    ReadAddress = Words.GetString(reader.ReadBytes(4));
                    ReadSize = Words.GetString(reader.ReadBytes(4));
                    reader.ReadBytes(4);
                    reader.ReadBytes(4);
                }
            }
        }
    }
}

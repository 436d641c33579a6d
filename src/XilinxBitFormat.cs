using System;
using System.IO;
using System.Text;
using System.Globalization;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Loads FPGA configuration files produced by Xilinx tools 
    /// (ISE and Vivado) in the .bit format for use with
    /// the programming features of the Landsnail FPGA hardware driver.
    /// </summary>
    internal class XilinxBitFormat
    {
        /// <summary>
        /// Loads contents of .bit file provided in c-tor.
        /// </summary>
        internal XilinxBitFormat(string file)
        {
            Parse(file);
        }

        /// <summary>
        /// The str from .bit header section (a): File details
        /// </summary>
        internal string FileDetails { get; private set; }

        /// <summary>
        /// The str from .bit header section (b): Part number
        /// </summary>
        internal string Part { get; private set; }

        /// <summary>
        /// The str from .bit header section (c):  Date as a str
        /// </summary>        
        internal string Date { get; private set; }

        /// <summary>
        /// The str from .bit header section (d):  Time as a str
        /// </summary>
        internal string Time { get; private set; }

        /// <summary>
        /// .bit file header section (e): FPGA programming data
        /// </summary>
        internal byte[] Data { get; private set; }

        /// <summary>
        /// DateTime corresponding to Date + Time
        /// </summary>
        internal DateTime BuildDate { get; private set; }

        /// <summary>
        /// Align data array on block size intervals. Data is padded with zero bytes
        /// if data size does not fit "blocksize" evenly.
        /// </summary>
        /// <param name="blockSize">Size of the address block. The data array will eventually be packed in an alignment that conforms to this value.</param>
        internal void AlignDataArray(uint blockSize)
        {
            // Only zero padding is used here, because padFF keeps its default.
            Data = AlignDataArray(Data, blockSize);
        }

        /// <summary>
        /// Align data array on block size intervals. Data is padded
        /// if data size does not fit "blocksize" evenly.
        /// </summary>
        /// <param name="data">The byte array to align</param>
        /// <param name="blockSize">Size of the address block. The data array will eventually be packed in an alignment that conforms to this value.</param>
        /// <param name="padFF">Whether to use the <c>0xFF</c> code to pad array extra when aligning the block</param>
        /// <returns>The aligned data array</returns>
        internal static byte[] AlignDataArray(byte[] data, uint blockSize, bool padFF = false)
        {
            uint size = (uint)data.Length;

            byte[] ret = data;

            if (size % blockSize != 0)
            {
                uint oldSize = size;

                // Rounds up to the next multiple: size 1000 with blockSize 256 adds 24 to reach
                // 1024. A blockSize of zero throws DivideByZeroException at the modulo above.
                size += (blockSize - (size % blockSize));

                // Array.Resize zero-fills the new tail and leaves the caller's array unchanged.
                // When no padding is needed, the same array instance is returned.
                Array.Resize(ref ret, (int)size);

                if (padFF)
                    for (uint i = oldSize; i < ret.Length; i++)
                        ret[i] = 0xFF;
            }

            return ret;
        }


        /// <summary>
        /// Parses a header data field with the given field code.
        /// Upon returning, the br stream position is past the field data.
        /// </summary>
        /// <param name="br">The binary reader.</param>
        /// <param name="field">The field code character of the header section.</param>
        /// <param name="data">The section data</param>
        private void ParseField(ref BinaryReader br, char field, out byte[] data)
        {
            // ReadChar uses the reader's default UTF-8 decoding, which matches the ASCII field
            // codes byte for byte.
            if (br.ReadChar() == field)
            {
                short len = ReadInt16(ref br);
                data = br.ReadBytes(len);
            }
            else
                throw new ArgumentException("Unexpected .bit file header format");
        }

        /// <summary>
        /// Read big endian int16 from the reader.
        /// </summary>
        private short ReadInt16(ref BinaryReader br)
        {
            byte[] b = br.ReadBytes(2);
            // Big endian: bytes 0x01, 0x2C give 300. Values of 0x8000 and above turn negative, and
            // ReadBytes then throws on the negative count.
            return (short)(((b[0] << 8) | b[1]));
        }

        /// <summary>
        /// Read big endian int32 from the reader.
        /// </summary>
        private int ReadInt32(ref BinaryReader br)
        {
            byte[] b = br.ReadBytes(4);
            // Big endian: bytes 0x00, 0x01, 0x00, 0x00 give 65536.
            return (((b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]));
        }

        /// <summary>
        /// Parses .bit file header contents to load FPGA features. It expects 
        /// the standard Xilinx file header contents followed by the programming data.
        /// </summary>
        /// <param name="file">File name</param>
        private void Parse(string file)
        {
            // File.OpenRead throws if the file is missing. The finally block below disposes the
            // reader, and with it the stream, on every path after this point.
            BinaryReader br = new BinaryReader(File.OpenRead(file));
            try
            {
                // The first field to read is a counted binary <LEN><RAWDATA> section with no header field code.

                short hdrLen = ReadInt16(ref br);
                byte[] hdrData = br.ReadBytes(hdrLen); // skip data

                hdrLen = ReadInt16(ref br);
                // This counted section is read one byte short of its stated length, so the next
                // ReadChar lands on that last byte, which must be the 'a' field code for
                // ParseField to succeed.
                hdrData = br.ReadBytes(hdrLen - 1);    // discard the second counted section

                // The next header field code is 'a': file details as a null terminated ASCII c-str

                ParseField(ref br, 'a', out hdrData);
                FileDetails = Encoding.ASCII.GetString(hdrData);
                // The fields are null terminated, so the trailing NULs are removed to leave plain
                // text.
                FileDetails = FileDetails.TrimEnd('\x00');

                ParseField(ref br, 'b', out hdrData);
                Part = Encoding.ASCII.GetString(hdrData);
                Part = Part.TrimEnd('\x00');

                ParseField(ref br, 'c', out hdrData);
                Date = Encoding.ASCII.GetString(hdrData);
                Date = Date.TrimEnd('\x00');

                ParseField(ref br, 'd', out hdrData);
                Time = Encoding.ASCII.GetString(hdrData);
                Time = Time.TrimEnd('\x00');

                // This is just a convenience, should we need it when we interpret .bit data...
                // Note Xilinx .bit file format has no timezone details...
                BuildDate = DateTime.ParseExact(Date + " " + Time, "yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                if (br.ReadChar() == 'e')
                {
                    int rawLen = ReadInt32(ref br);
                    Data = br.ReadBytes(rawLen);

                    // A nonzero remainder means bytes follow the declared programming data, so the
                    // layout does not match. A short file makes ReadBytes return fewer bytes and
                    // leaves the remainder at zero, so it is not caught here.
                    if (br.BaseStream.Length - br.BaseStream.Position != 0)
                        throw new ArgumentException("File longer than expected!");

                    // Data is replaced with the complete file contents.
                    br.BaseStream.Seek(0, SeekOrigin.Begin);
                    // Data is replaced with the whole file, header included, not just the 'e'
                    // section read above; the 'e' read serves only to check that the declared
                    // length reaches exactly to end of file.
                    Data = br.ReadBytes((int)(br.BaseStream.Length));
                }
                else
                    throw new ArgumentException("Unexpected .bit file header format");
            }
            finally
            {
                br.Dispose();
            }
        }
    }
}

/*
 * Holds the shared pieces for exchanging commands and search data with the recognizer. PipeCommand
 * carries a command name and string arguments, with the names kept in CommandNames. StreamString
 * frames strings on any stream: each message is a two-byte big-endian length followed by that many
 * UTF-16 bytes. The DataContract classes describe a paged search request and the list of matches
 * it returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;

namespace DraftRecognizer.Common
{
    public class CommandNames
    {
        public const string RECOGNIZER_PIPE_NAME = "draft_recognizer";

        public const string DELETE_COMMAND_NAME = "--delete";
        public const string SEARCH_COMMAND_NAME = "--search";
        public const string RECOGNIZE_COMMAND_NAME = "--recognize";
        public const string CLEAR_INDEX_COMMAND_NAME = "--clear_index";
    }

    /// <summary>
    /// Args starts as an empty dictionary rather than null, so arguments can be added straight
    /// away.
    /// </summary>
    public class PipeCommand
    {
        public string CommandName;
        public Dictionary<string, string> Args = new Dictionary<string, string>();
    }

    /// <summary>
    /// It never closes or disposes the stream it is given, so the caller keeps ownership of it, and
    /// both ends must use this same framing.
    /// </summary>
    public class StreamString
    {
        private readonly System.IO.Stream _ioStream;
        private readonly UnicodeEncoding _streamEncoding;

        public StreamString(System.IO.Stream ioStream)
        {
            _ioStream = ioStream;
            _streamEncoding = new UnicodeEncoding();
        }

        public string ReadAnswer()
        {
            int len = 0;
            int high = _ioStream.ReadByte();
            int low = _ioStream.ReadByte();
            // A peer that closes before the whole prefix arrives ends the stream.
            if (high < 0 || low < 0)
                throw new System.IO.EndOfStreamException();
            // The prefix is big-endian: a high byte of 1 and a low byte of 4 give 260 bytes, which
            // decode to 130 characters.
            len = high * 256;
            len += low;
            var inBuffer = new byte[len];
            // A long message may arrive in parts, so reading goes on until all of it is here.
            _ioStream.ReadExactly(inBuffer, 0, len);
            // Decoding uses the same UTF-16 encoding that SendCommand writes with, so an odd byte
            // count would leave a broken last character.
            return _streamEncoding.GetString(inBuffer);
        }

        public int SendCommand(string outString)
        {
            byte[] outBuffer = _streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // Two bytes cannot carry more than 65535, so longer payloads are cut to 65534 bytes, an
            // even count that splits no UTF-16 character.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue - 1;
            }
            // The high byte goes first and the low byte second, matching the order ReadAnswer
            // reads them in.
            _ioStream.WriteByte((byte) (len/256));
            _ioStream.WriteByte((byte) (len & 255));
            _ioStream.Write(outBuffer, 0, len);
            _ioStream.Flush();

            // The result counts the two prefix bytes as well: "ab" encodes to 4 bytes, is sent as
            // 0x00 0x04 plus the payload, and returns 6.
            return len + 2;
        }
    }

    [DataContract]
    public class DraftSearchRequest
    {
        [DataMember]
        public IList<double> RayAngles { get; set; }
        [DataMember]
        public string RaySegments { get; set; }
        [DataMember]
        public bool AllowRotate { get; set; }
        [DataMember]
        public double AngularTolerance { get; set; }
        [DataMember]
        public int PageSize { get; set; }
        [DataMember]
        public int PageIdx { get; set; }
    }

    [DataContract]
    public class SearchResultItem
    {
        [DataMember]
        public string DraftName { get; set; }
        [DataMember]
        public Guid ObjectId { get; set; }
        [DataMember]
        public string ThumbName { get; set; }
        [DataMember]
        public byte[] Thumbnail { get; set; }
        [DataMember]
        public double X { get; set; }
        [DataMember]
        public double Y { get; set; }
        [DataMember]
        public double LeftUpX { get; set; }
        [DataMember]
        public double LeftUpY { get; set; }
        [DataMember]
        public double Probability { get; set; }
    }

    [DataContract]
    public class SearchResult
    {
        [DataMember]
        public List<SearchResultItem> Found { get; set; }
        [DataMember]
        public int TotalFound { get; set; }
    }

}

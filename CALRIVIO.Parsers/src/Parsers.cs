using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.UILayout.Model;

namespace CALRIVIO.Parsers
{
    /// <summary>Reads one input into its data model.</summary>
    public abstract class AbstractParser
    {
        protected readonly ICalrivioLogger Log;

        protected AbstractParser(ICalrivioLogger log)
        {
            Log = log;
        }

        /// <summary>The data of the input, or null when there is none to give.</summary>
        public abstract KRawData LoadFromStream(Stream s, bool leaveOpen, CancellationToken token);
    }
}

namespace CALRIVIO.Parsers.Context
{
    /// <summary>One kind of input the program reports on: recognizes it and makes its parser.</summary>
    public abstract class ParserContext : IDisposable
    {
        protected readonly ICalrivioLogger RootLog;

        protected ParserContext(ICalrivioLogger rootLog)
        {
            RootLog = rootLog;
        }

        public abstract string Name { get; }

        public abstract AbstractParser CreateParser(ICalrivioLogger log);

        public abstract bool Recognize(ICalrivioLogger log, ScratchPad data);

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>The start of the input, for recognizing it.</summary>
    public class ScratchPad
    {
        private readonly Stream Input;

        /// <summary>The stream must be seekable; its position is kept.</summary>
        public ScratchPad(Stream input)
        {
            Input = input;
        }

        /// <summary>The first bytes of the input, fewer for a shorter one.</summary>
        public byte[] GetHeader(int size)
        {
            var pos = Input.Position;
            try
            {
                Input.Position = 0;
                var header = new byte[size];
                Array.Resize(ref header, Input.ReadAtLeast(header, size, false));
                return header;
            }
            finally
            {
                Input.Position = pos;
            }
        }
    }
}

namespace CALRIVIO.Parsers.CommonModel
{
    /// <summary>Entropy of the window that starts at Offset.</summary>
    [DataContract]
    public class KEntropyMapPoint
    {
        [DataMember(Name = "offset")]
        public long Offset;
        [DataMember(Name = "entropy")]
        public float Entropy;

        public KEntropyMapPoint(long offset, float entropy)
        {
            Offset = offset;
            Entropy = entropy;
        }
    }
}

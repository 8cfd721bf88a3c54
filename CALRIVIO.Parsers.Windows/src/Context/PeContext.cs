using CALRIVIO.Parsers.Logging;
using CALRIVIO.Parsers.Context;

namespace CALRIVIO.Parsers.Windows.Context
{
    /// <summary>Context for windows executables</summary>
    public class PeContext : ParserContext
    {
        /// <summary>Name of the context</summary>
        public override string Name => "PE Info";

        /// <summary>Constructs a windows executable context</summary>
        /// <param name="rootLog">Log root</param>
        public PeContext(ICalrivioLogger rootLog) : base(rootLog) {}

        /// <summary>Creates a specialized parser</summary>
        /// <param name="log">Logger to use for the writer and parser</param>
        /// <returns>Windows executable parser</returns>
        public override AbstractParser CreateParser(ICalrivioLogger log) => new CalrivioPeParser(log);

        /// <summary>Checks if the file matches windows executable specification</summary>
        /// <param name="log">Log for writing</param>
        /// <param name="data">Data of the file to scan</param>
        /// <returns>True if the data matches specification</returns>
        public override bool Recognize(ICalrivioLogger log, ScratchPad data)
        {
            var header = data.GetHeader(4);
            // Only the "MZ" signature is checked, and four header bytes are required, so a two- or
            // three-byte file starting with "MZ" is rejected. Any longer file starting with "MZ"
            // is accepted.
            if (header.Length < 4 || header[0] != 'M' || header[1] != 'Z') return false;
            return true;
        }
    }
}

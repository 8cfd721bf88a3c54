/*
 * Holds a keyed version-info item, formats it as CRLF-joined text lines, and parses the rest of a
 * stream into an item by delegating to VIBlock.ParseBlock.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ParsersStub;

namespace PEInspector.PEVersion
{
    public class VIItem
    {
        public readonly string Key;

        public VIItem(string key)
        {
            Key = key;
        }

        public override string ToString()
        {
            return Key;
        }

        public virtual IEnumerable<string> FormatLines()
        {
            yield return Key;
        }

        public string Format()
        {
            // Subclasses change the output by overriding FormatLines.
            return string.Join("\r\n", this.FormatLines());
        }

        public static VIItem Parse(Stream sm)
        {
            // The wrapper gets the count of bytes left after the current position.
            using var window = new BarrierStream(sm, sm.Length - sm.Position);
            return VIBlock.ParseBlock(window);
        }

        public static VIFixedBlock ParseFixedBlock(Stream sm)
        {
            // The as cast yields null when the parsed item is not a VIFixedBlock.
            return Parse(sm) as VIFixedBlock;
        }
    }
}

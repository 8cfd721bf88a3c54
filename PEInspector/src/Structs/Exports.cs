/*
 * Plain result records for a PE's export and import tables, filled by a parser and read by display
 * code. An export is shown by Name or, when Name is null, by Ordinal. An import record groups its
 * functions under the DLL name, together with the address of its import address table.
 */
using System.Collections.Generic;

namespace PEInspector.Structs
{
    public class DllExport
    {
        public readonly string Name;
        /// <summary>
        /// An RVA; for a forwarded export it points at the forwarder string inside the export
        /// table.
        /// </summary>
        public readonly uint Address;
        public readonly ushort Ordinal;
        /// <summary>Target "dll.function" of a forwarded export, else null.</summary>
        public readonly string Forwarder;

        public DllExport(string name, uint rva, ushort ordinal, string forwarder = null)
        {
            Name = name;
            Address = rva;
            Ordinal = ordinal;
            Forwarder = forwarder;
        }

        /// <summary>
        /// A nameless export prints as its ordinal in hex form, e.g. "#5 @ 1a40".
        /// </summary>
        public override string ToString() => $"{Name ?? "#" + Ordinal} @ {Address:x}";
    }

    public class DllImportEntry
    {
        public readonly int Index;
        /// <summary>The hint of a function imported by name, or the ordinal of one imported by ordinal.</summary>
        public readonly ulong Hint;
        public readonly string Name;

        public DllImportEntry(int index, ulong hintOrOrdinal, string name)
        {
            Index = index;
            Hint = hintOrOrdinal;
            Name = name;
        }
    }

    public class DllImports
    {
        public readonly string Name;
        public readonly List<DllImportEntry> Functions;
        /// <summary>
        /// Kept as ulong so 64-bit image addresses fit.
        /// </summary>
        public readonly ulong AddressTableVa;

        public DllImports(string name, List<DllImportEntry> functions, ulong addressTableVa)
        {
            Name = name;
            Functions = functions;
            AddressTableVa = addressTableVa;
        }

        public override string ToString() => Name;
    }
}

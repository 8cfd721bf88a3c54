/*
 * Wraps a stream whose DOS header was already parsed, keeping that header and a list of loading
 * errors; its Load only sets LoadSuccess, and subclasses override it for deeper parsing.
 */
using ParsersStub;
using PEInspector.Structs;
using System;
using System.Collections.Generic;
using System.IO;

namespace PEInspector
{
    public class MZFile : ParsedFile
    {
        public readonly IMAGE_DOS_HEADER Dos;
        public List<Exception> LoadingErrors { get; private set; }
        public bool LoadSuccess { get; protected set; }

        internal MZFile(Stream file, IMAGE_DOS_HEADER dos, bool leaveOpen)
            : base(file, leaveOpen)
        {
            Dos = dos;
            // Starts empty; PEFile's load steps append to it instead of throwing.
            LoadingErrors = new List<Exception>();
        }

        protected override void Load()
        {
            LoadSuccess = true;
        }

        public override string ToString() => "MZ file";
    }
}

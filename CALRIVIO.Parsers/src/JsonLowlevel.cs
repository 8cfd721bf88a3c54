/*
 * Streams one JSON document to the output with Json.NET: the run's header fields, then a results
 * array with one object per context. Each object holds the context's raw data and layout,
 * serialized by their DataContract and DataMember names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CALRIVIO.Parsers.Context;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using Newtonsoft.Json;

namespace CALRIVIO.Parsers.JsonLowlevel
{
    /// <summary>
    /// Writes the document: {"spec", "product", "productVersion", "parserVersion",
    /// "results": [{"context", "data", "layout"}, …]}.
    /// </summary>
    public static class DocumentWriter
    {
        public record Result(string Context, KRawData Data, KUIVal Layout);

        public static void Write(Stream output, CalrivioContext ctx, Version parserVersion, IEnumerable<Result> results)
        {
            // The encoding is UTF-8 without a byte-order mark. The stream is left open because
            // callers keep using it: Console copies the buffered document afterwards, and Serve
            // writes to the connection.
            using var text = new StreamWriter(output, new UTF8Encoding(false), 4096, leaveOpen: true);
            using var writer = new JsonTextWriter(text) { Formatting = ctx.Indent ? Formatting.Indented : Formatting.None };
            // The default serializer follows the DataContract attributes, so only DataMember
            // fields are written, under their given names.
            var serializer = JsonSerializer.CreateDefault();
            writer.WriteStartObject();
            writer.WritePropertyName("spec");
            writer.WriteValue(ctx.SpecVersion);
            writer.WritePropertyName("product");
            writer.WriteValue(ctx.ProductName);
            writer.WritePropertyName("productVersion");
            writer.WriteValue(ctx.ProductVersion);
            writer.WritePropertyName("parserVersion");
            // A null version is written as JSON null.
            writer.WriteValue(parserVersion?.ToString());
            writer.WritePropertyName("results");
            writer.WriteStartArray();
            foreach (var result in results)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("context");
                writer.WriteValue(result.Context);
                writer.WritePropertyName("data");
                serializer.Serialize(writer, result.Data);
                writer.WritePropertyName("layout");
                serializer.Serialize(writer, result.Layout);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
            // The newline follows the flushed closing brace, so the document ends with a line
            // break.
            writer.Flush();
            text.WriteLine();
        }
    }
}

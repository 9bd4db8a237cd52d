// Stand-in for the host platform's attachments (Jallevex.BusinessObject.AccessoriesEntry and
// Jallevex.BaseSystem.Data.AccessoriesContent) and its compression helper (Jallevex.Common.ZIP):
// an attachment entry is a row of entity 593, its content the rows of the child entity 597
// (BinaryData as bytes, or as Base64 in a data file; isNotCompress), compressed with GZip.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Jallevex.Core;

namespace Jallevex.BusinessObject
{
    public class AccessoriesEntry : EntityObject
    {
        internal const int EntryEntityID = 593;

        internal AccessoriesEntry(ObjectContext context, Dictionary<string, object> row) : base(context, EntryEntityID, row, false) { }

        public int ID { get { return PrimaryKeyValue; } }
        public string FileName { get { return (string)GetProperty("FileName"); } }

        /// <summary>The entry's content rows, as the store's children of entity 593 name them.</summary>
        public List<Jallevex.BaseSystem.Data.AccessoriesContent> AccessoriesContent
        {
            get { return GetChildEntityObjects(Jallevex.BaseSystem.Data.AccessoriesContent.ContentEntityID).Cast<Jallevex.BaseSystem.Data.AccessoriesContent>().ToList(); }
        }
    }
}

namespace Jallevex.BaseSystem.Data
{
    public class AccessoriesContent : EntityObject
    {
        internal const int ContentEntityID = 597;

        internal AccessoriesContent(ObjectContext context, Dictionary<string, object> row) : base(context, ContentEntityID, row, false) { }

        /// <summary>The content: bytes as the platform writes them, or Base64 text as a data file gives them.</summary>
        public byte[] BinaryData
        {
            get
            {
                object data = GetProperty("BinaryData");
                return data as byte[] ?? Convert.FromBase64String((string)data ?? "");
            }
        }
        public bool isNotCompress { get { return Convert.ToBoolean(GetProperty("isNotCompress") ?? false); } }
    }
}

namespace Jallevex.Common
{
    public static class ZIP
    {
        public static byte[] DeCompress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                    gzip.CopyTo(output);
                return output.ToArray();
            }
        }

        public static byte[] Compress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                    gzip.Write(data, 0, data.Length);
                return output.ToArray();
            }
        }
    }
}

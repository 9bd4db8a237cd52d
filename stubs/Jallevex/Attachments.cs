// Stand-in for the host platform's attachments (Jallevex.BusinessObject) and its compression
// helper (Jallevex.Common.ZIP): an attachment entry is a row of entity 593, its content the rows
// of the child entity 2279432 (BinaryData in Base64, isNotCompress), compressed with GZip.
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
        public string FileName { get { return (string)GetProperty("FileName"); } set { SetProperty("FileName", value); } }
        /// <summary>The attachment the entry belongs to (AccessoriesID).</summary>
        public Accessories AccessoriesObject { set { SetProperty("AccessoriesID", value.PrimaryKeyValue); } }
        public int RecordNum { set { SetProperty("RecordNum", value); } }
        public string FileType { set { SetProperty("FileType", value); } }
        public int SysUserID { set { SetProperty("SysUserID", value); } }
        public DateTime UpdateTime { set { SetProperty("UpdateTime", value); } }
        public string OriginalPath { set { SetProperty("OriginalPath", value); } }
        /// <summary>The size in kilobytes.</summary>
        public int FileSize { set { SetProperty("FileSize", value); } }

        /// <summary>The entry's content rows, as the store's children of entity 593 name them.</summary>
        public List<AccessoriesContent> AccessoriesContent
        {
            get { return GetChildEntityObjects(Jallevex.BusinessObject.AccessoriesContent.ContentEntityID).Cast<AccessoriesContent>().ToList(); }
        }
    }

    public class AccessoriesContent : EntityObject
    {
        internal const int ContentEntityID = 2279432;

        internal AccessoriesContent(ObjectContext context, Dictionary<string, object> row) : base(context, ContentEntityID, row, false) { }

        public byte[] BinaryData { get { return Convert.FromBase64String((string)GetProperty("BinaryData") ?? ""); } set { SetProperty("BinaryData", Convert.ToBase64String(value)); } }
        /// <summary>The entry the content belongs to (EntryID).</summary>
        public AccessoriesEntry AccessoriesEntryObject { set { SetProperty("EntryID", value.PrimaryKeyValue); } }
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
    }
}

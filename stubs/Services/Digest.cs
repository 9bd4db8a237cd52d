// Stand-in support for the outside systems that sign their requests: the MD5 digest their
// signatures are built on, in lower-case hex (a stand-in that wants upper case says so).
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ServiceStandIns
{
    public static class Digest
    {
        /// <summary>The MD5 of the text's bytes in the encoding (UTF-8 unless given), as lower-case hex.</summary>
        public static string Md5(string text, Encoding encoding = null)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash((encoding ?? Encoding.UTF8).GetBytes(text)).Select(b => b.ToString("x2")));
        }
    }
}

// Stand-in for the host platform's encryption helper (Jallevex.Common.Base): real Triple DES with
// the stand-in's own key, text in Base64.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Jallevex.Common.Base
{
    public class EncryptTripleDes
    {
        static readonly byte[] Key = Encoding.ASCII.GetBytes("HostStandInKey24Bytes!!!");
        static readonly byte[] IV = Encoding.ASCII.GetBytes("StandIn8");

        public string Encrypt(string text)
        {
            using (var des = TripleDES.Create())
            using (var enc = des.CreateEncryptor(Key, IV))
            {
                byte[] data = Encoding.UTF8.GetBytes(text ?? "");
                return Convert.ToBase64String(enc.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public string Decrypt(string text)
        {
            using (var des = TripleDES.Create())
            using (var dec = des.CreateDecryptor(Key, IV))
            {
                byte[] data = Convert.FromBase64String(text ?? "");
                return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}

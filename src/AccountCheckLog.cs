/*
 * Writes reconciliation log lines and bill files into folders next to the application directory.
 * GetPayBillPath resolves and creates the folder; Write appends to one CheckLog file per day,
 * optionally prefixing the current time; SavePayBill replaces one file per bill date.
 */
using System;
using System.IO;
using System.Text;

namespace Jallevex.ExtendPort.Data
{
   public class AccountCheckLog
    {
        public static void Write(string error, bool hasDate=true)
        {
            // Month and day are not zero-padded in the file name.
            string name = string.Format("CheckLog{0}{1}{2}.txt", DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day); //获得文件名

            using (StreamWriter sw = new StreamWriter(GetPayBillPath("AccountCheckLog",name), true, Encoding.Default))
            {
                if (hasDate)
                    sw.WriteLine(string.Format("{0}: {1}", DateTime.Now.ToString(), error));//写入错误
                else
                    sw.WriteLine(string.Format("{0}", error));//写入错误
                sw.Close();
            }
        }

        /// <summary>
        /// 获取文件路径
        /// </summary>
        /// <param name="strDir"></param>
        /// <param name="strFile"></param>
        /// <returns></returns>
        public static string GetPayBillPath(String strDir,string strFile)
        {
            //获取执行目录
            string path = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName;
            // When the base directory is a bin folder, the folders go one level up, so
            // "...\app\bin" becomes "...\app".
            if (path.ToLower().EndsWith("bin")) path = Directory.GetParent(path).FullName;

            path += string.Format("\\{0}", strDir);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path+ "\\" + strFile;            
        }

        /// <summary>
        /// 保存对账信息
        /// </summary>
        /// <param name="PayBillData"></param>
        /// <param name="billDate"></param>
        public static void SavePayBill(string PayBillData, string billDate)
        {
            // Any existing file for the same billDate is deleted below and rewritten.
            string name = string.Format("{0}.txt", billDate); //获得文件名

            string path = GetPayBillPath("PayBillLog",name);
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            using (StreamWriter sw = new StreamWriter(path, true, Encoding.Default))
            {
                sw.WriteLine(string.Format("{0}", PayBillData));
                sw.Close();
            }
        }

    }
}

/*
 * Appends text to a per-day log file under a VoucherLog folder. Each write method builds the file
 * name from today's year, month and day, and asks GetLogPath for the full path, which creates the
 * folder when it is absent. It then appends with the system default encoding, so all three writers
 * share one file per day.
 */
using System;
using System.Text;
using System.Collections;
using Jallevex.Framework;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.BusinessObject;
using Jallevex.BaseSystem.BaseInfo;
using System.IO;
using System.Web;
using System.Data.SqlClient;

namespace Jallevex.ExtendPort.Data
{
    public class ExportVoucherLog
    {

        public static void Write(string error)
        {

            // Month and day are not zero-padded, so month 3, day 7 adds the digits 37 after the
            // year.
            string strHMyLIcenseFile = string.Format("ExportVoucherLog{0}{1}{2}.txt", DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);

            using (StreamWriter w = new StreamWriter(GetLogPath(strHMyLIcenseFile), true, Encoding.Default))
            {
                w.WriteLine(String.Format("{0}: {1}", DateTime.Now.ToString(), error));
                w.Close();
            }

        }

        public static void WriteWithoutDate(string error)
        {

            string strHMyLIcenseFile = string.Format("ExportVoucherLog{0}{1}{2}.txt", DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);

            using (StreamWriter w = new StreamWriter(GetLogPath(strHMyLIcenseFile), true, Encoding.Default))
            {
                w.WriteLine(String.Format("{0}", error));
                w.Close();
            }
        }

        /// <summary>
        /// Every value must be a Hashtable holding a Message entry, or the cast or ToString throws.
        /// Each entry becomes a key:message line, and a dashed line closes the group.
        /// </summary>
        public static void Write(Hashtable htMessage)
        {
            string strHMyLIcenseFile = string.Format("ExportVoucherLog{0}{1}{2}.txt", DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);
            using (StreamWriter w = new StreamWriter(GetLogPath(strHMyLIcenseFile), true, Encoding.Default))
            {
                foreach (DictionaryEntry d in htMessage)
                {
                    w.WriteLine(String.Format("{0}:{1}", d.Key, ((Hashtable)d.Value)["Message"].ToString()));
                }
                w.WriteLine("-------------------------------------------------------------------------------------------");
                w.Close();
            }
        }


        public static string GetLogPath(string strFile)
        {
            // The folder location is derived from the application base directory through two
            // GetParent steps.
            string strPath = Directory.GetParent(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).ToString()).FullName + "\\VoucherLog";
            if (!Directory.Exists(strPath))
            {
                Directory.CreateDirectory(strPath);
            }
            return strPath + "\\" + strFile;
        }
    }
}

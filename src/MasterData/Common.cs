/*
 * Loads key/value parameters from an XML file into a shared static dictionary, records the outcome
 * of a call as a new entity, and rebuilds an attachment's bytes from its stored chunk rows.
 * LoadConfig looks in the base directory, then under a bin folder, and only fills config when an
 * enabled ExtendPort section has a parameters node. DownLoad resolves an attachment record by its
 * AccessoriesID, then DownLoadByEntryID reads that record's entry rows in ID order, decompresses
 * each unless it is flagged otherwise, and joins them. SaveToCallList and DownLoadByEntryID catch
 * their own exceptions, so callers get no error from them.
 */
using Jallevex.BusinessObject;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.Runtime.BusiLogic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Jallevex.ExtendPort.Data.MasterData
{
    public class Common
    {
        /// <summary>
        /// Stays null until LoadConfig finds an enabled section with a parameters node; it is then
        /// replaced in one assignment.
        /// </summary>
        public static Dictionary<string, string> config;

        public static string pageSize = "200";
        /// <summary>
        /// 只加载一次服务信息
        /// </summary>
        public static void LoadConfig()
        {
            // Once config is set, later calls return at once; while it is null, each call reads
            // the file again.
            if (config == null)
            {
                string filepath = AppDomain.CurrentDomain.BaseDirectory + "MasterDataConfig.xml";
                if (!File.Exists(filepath))
                {
                    filepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin//MasterDataConfig.xml");
                }

                if (!File.Exists(filepath))
                {
                    // With no file in either place, config stays null.
                    return;
                }
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external resources referenced by the XML are not fetched while
                // it loads.
                xmlDoc.XmlResolver = null;
                try
                {
                    xmlDoc.Load(filepath);
                    if (xmlDoc != null)
                    {
                        //MasterData
                        XmlNode rootNode = xmlDoc.SelectSingleNode("MasterData");
                        if (rootNode != null)
                        {
                            XmlNode node = rootNode.SelectSingleNode("ExtendPort");
                            // The enabled attribute must be present and convert to true; text that
                            // Convert.ToBoolean cannot read throws, the catch below takes it, and
                            // config stays null.
                            if (node != null && node.Attributes["enabled"] != null
                                        && Convert.ToBoolean(node.Attributes["enabled"].Value))
                            {
                                XmlNode paraNode = node.SelectSingleNode("parameters");
                                if (paraNode != null)
                                {
                                    // Filled in a local and assigned only at the end, so config is
                                    // never seen half built.
                                    Dictionary<string, string> dicTemp = new Dictionary<string, string>();
                                    //读取参数列表XmlNode节点
                                    foreach (XmlNode item in paraNode)
                                    {
                                        // A missing key or value attribute becomes an empty
                                        // string.
                                        string key = item.Attributes["key"] != null
                                            ? Convert.ToString(item.Attributes["key"].Value)
                                            : string.Empty;
                                        string value = item.Attributes["value"] != null
                                            ? Convert.ToString(item.Attributes["value"].Value)
                                            : string.Empty;

                                        // Blank keys are skipped and the first entry for a key
                                        // wins, e.g. two items with key "url" and values "a" then
                                        // "b" keep "a".
                                        if (!string.IsNullOrWhiteSpace(key) && !dicTemp.ContainsKey(key))
                                        {
                                            dicTemp.Add(key, value);
                                        }
                                    }
                                    config = dicTemp;
                                }
                            }
                        }
                    }
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// 保存记录
        /// </summary>
        /// <param name="eo"></param>
        /// <param name="CmdType"></param>
        /// <param name="isSuccess"></param>
        /// <param name="msg"></param>
        public void SaveToCallList(EntityObject eo, int CmdType, bool isSuccess, String msg)
        {
            try
            {
                // The record is built from a clone of eo's context, and SaveChanges is called on
                // the new entity's own context.
                EntityObject entityToCheck = EntityObjectFactory.GetInstance(eo.Context.Clone(), (int)Enumerations.Enum_EntityID.SysInfoForm_Temp_2010).CreateObject();
                entityToCheck.SetProperty("EntityID", eo.EntityMap.EntityID);
                entityToCheck.SetProperty("BillID", eo.PrimaryKeyValue);
                entityToCheck.SetProperty("BillNo", eo.ToString());
                entityToCheck.SetProperty("CmdType", CmdType);
                // Stored as 1 for success and 0 for failure.
                entityToCheck.SetProperty("isCalled", isSuccess ? 1 : 0);
                entityToCheck.SetProperty("Description", msg);
                entityToCheck.Context.SaveChanges();
            }
            catch
            {
            }

        }

        /// <summary>
        /// 附件下载
        /// </summary>
        /// <param name="entryId"></param>
        /// <returns></returns>
        public static byte[] DownLoad(ObjectContext obj, int entryId)
        {
            EntityObjectFactory eof = EntityObjectFactory.GetInstance(obj, (int)Enumerations.Enum_EntityID.Accessories_2010);
            // The found record's primary key, not entryId, is what DownLoadByEntryID uses as the
            // AccessoriesEntryID filter.
            EntityObject eo = eof.FindFirst("AccessoriesID={0}", entryId);
            if (eo != null)
            {
                return DownLoadByEntryID(obj, Convert.ToInt32(eo.PrimaryKeyValue));
            }
            // An unknown id gives an empty array rather than null.
            return new byte[0];
        }

        /// <summary>
        /// 附件下载
        /// </summary>
        /// <param name="entryID"></param>
        /// <returns></returns>
        static private byte[] DownLoadByEntryID(ObjectContext obj, int entryID)
        {
            try
            {
                EntityObjectFactory eof = EntityObjectFactory.GetInstance(obj, (int)Enumerations.Enum_EntityID.Accessories_Entry_2010);
                FetchSpecification fs = new FetchSpecification();
                fs.EntityMap = eof.EntityMap;
                // Rows are read in ID order, so joining them in that order rebuilds the file.
                fs.AddSortProperty("ID");
                fs.Qualifier = new ColumnQualifier("AccessoriesEntryID", new EqualsPredicate(entryID));
                EntityObjectList eolAccessories = eof.Find(fs);
                if (eolAccessories != null)
                {
                    List<byte> listBy = new List<byte>();
                    foreach (EntityObject eoAccessories in eolAccessories)
                    {
                        byte[] m_Src = (byte[])eoAccessories.GetProperty("BinaryData");
                        // The flag is read as text and parsed; true means the chunk is stored raw.
                        Boolean isNotCompress = Boolean.Parse(eoAccessories.GetProperty("isNotCompress").ToString());
                        object m_BinaryData = eoAccessories.GetProperty("BinaryData");
                        if (!isNotCompress)
                        {
                            m_Src = ZIP.DeCompress((byte[])m_BinaryData);
                        }

                        byte[] by = m_Src;
                        // Each chunk's bytes are appended, e.g. chunks of 3 and 2 bytes give a
                        // 5-byte result.
                        for (int i = 0; i < by.Length; i++)
                        {
                            byte b = by[i];
                            listBy.Add(b);
                        }
                    }
                    return listBy.ToArray();
                }
                else
                {
                    return new byte[0];
                }
            }
            catch (Exception)
            {
                // Any failure also gives an empty array, so callers cannot tell it apart from an
                // attachment with no data.
                return new byte[0];
            }
        }
    }
}

using System;
using System.Data;
using System.IO;
using System.IO.Compression;

namespace Torvoza.Core
{
    /// <summary>
    /// 压缩服务:宿主以 GZip 压缩的 XML(含架构)传送 DataSet
    /// </summary>
    public class ZipService
    {
        /// <summary>
        /// 把 GZip 压缩的 DataSet XML 还原为 DataSet
        /// </summary>
        public static DataSet Decompress2DataSet(byte[] buffer)
        {
            DataSet ds = new DataSet();
            using (MemoryStream ms = new MemoryStream(buffer))
            using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
            {
                ds.ReadXml(zip, XmlReadMode.ReadSchema);
            }
            return ds;
        }
    }
}

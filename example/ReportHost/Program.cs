/*
 * Runs one report from the command line. It registers the data providers, reads a condition
 * DataSet with its schema from the XML file named in the second argument, and builds the report
 * class named in the first. It then calls the chosen public method with the remaining arguments
 * converted to its parameter types and writes the result to standard output. Run sets DsCondition
 * and UserNo before the call, so the method sees them. RegisterProviders must run first, because
 * DataAccess looks providers up by invariant name.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Dorvitec.Business.ReportBusiness;
using SqlServer.StandIn;

namespace ReportHost
{
    /// <summary>
    /// 报表服务器的宿主部分:读条件、创建报表类、计算或下钻、把结果以 XML 写到标准输出
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // The report class and the condition file are required; the user number and the method
            // name default to empty and Calculate.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ReportHost <ReportClass> <conditions.xml> [UserNo] [Method arg ...]");
                return 1;
            }

            RegisterProviders();

            DataSet dsCondition = new DataSet();
            dsCondition.ReadXml(args[1], XmlReadMode.ReadSchema);
            string userNo = args.Length > 2 ? args[2] : "";
            string methodName = args.Length > 3 ? args[3] : "Calculate";
            // Everything after the fourth argument goes to the method: with six arguments, two are
            // copied starting at index 4; with three, Min(4, 3) keeps the source index in range
            // while zero are copied.
            string[] methodArgs = new string[Math.Max(0, args.Length - 4)];
            Array.Copy(args, Math.Min(4, args.Length), methodArgs, 0, methodArgs.Length);

            object result = Run(args[0], dsCondition, userNo, methodName, methodArgs);
            Write(result, Console.Out);
            return 0;
        }

        /// <summary>
        /// 注册数据提供程序:真实服务器用 System.Data.SqlClient,此处为替代品
        /// </summary>
        public static void RegisterProviders()
        {
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", SqlClientFactory.Instance);
            DbProviderFactories.RegisterFactory(StandInProviderFactory.InvariantName, StandInProviderFactory.Instance);
        }

        /// <summary>
        /// 创建报表类,设置 DsCondition 与 UserNo,调用 Calculate() 或指名的公共方法
        /// </summary>
        public static object Run(string reportClass, DataSet dsCondition, string userNo, string methodName, params string[] methodArgs)
        {
            // Looks the class up in the assembly that holds Generic, under the fixed namespace;
            // the true argument makes an unknown name throw instead of giving null.
            Type type = typeof(Generic).Assembly.GetType("Dorvitec.Business.ReportBusiness." + reportClass, true);
            object report = Activator.CreateInstance(type, true);
            // The class needs public DsCondition and UserNo properties, since GetProperty gives
            // null otherwise.
            type.GetProperty("DsCondition").SetValue(report, dsCondition);
            type.GetProperty("UserNo").SetValue(report, userNo);

            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                ParameterInfo[] parameters = method.GetParameters();
                // Overloads are told apart only by argument count, so the first public method
                // whose name and count match is called.
                if (method.Name != methodName || parameters.Length != methodArgs.Length) continue;

                object[] values = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++) values[i] = ToParameter(methodArgs[i], parameters[i].ParameterType);
                try
                {
                    return method.Invoke(report, values);
                }
                catch (TargetInvocationException ex)
                {
                    // Surfaces the report's own exception instead of the reflection wrapper.
                    throw ex.InnerException;
                }
            }
            throw new MissingMethodException(reportClass, methodName);
        }

        /// <summary>
        /// 参数转换;byte[] 为一个 DataSet XML 文件,如宿主一样以 GZip 压缩传送
        /// </summary>
        private static object ToParameter(string arg, Type type)
        {
            if (type == typeof(byte[]))
            {
                // An empty argument passes null for a byte[] parameter.
                if (arg.Length == 0) return null;
                DataSet ds = new DataSet();
                ds.ReadXml(arg, XmlReadMode.ReadSchema);
                using (MemoryStream ms = new MemoryStream())
                {
                    // The GZip stream must be closed before ToArray so the compressed end is
                    // written; ToArray still works on the closed MemoryStream.
                    using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress))
                    {
                        ds.WriteXml(zip, XmlWriteMode.WriteSchema);
                    }
                    return ms.ToArray();
                }
            }
            // Dates and other values are parsed with the invariant culture, so the machine's
            // locale cannot change their meaning; a malformed value throws.
            if (type == typeof(DateTime)) return DateTime.Parse(arg, CultureInfo.InvariantCulture);
            return Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
        }

        private static void Write(object result, TextWriter writer)
        {
            if (result is DataSet)
            {
                ((DataSet)result).WriteXml(writer, XmlWriteMode.WriteSchema);
            }
            else if (result is DataTable)
            {
                DataTable table = (DataTable)result;
                // WriteXml will not write a table without a name, so an unnamed result is written
                // as Table.
                if (string.IsNullOrEmpty(table.TableName)) table.TableName = "Table";
                table.WriteXml(writer, XmlWriteMode.WriteSchema);
            }
            else
            {
                // Any other result, such as a number or string, is written as its text; null
                // writes just the line break.
                writer.Write(result);
            }
            writer.WriteLine();
        }
    }
}

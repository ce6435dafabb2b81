/*
 * Reports the client product type and gives the name of the folder that holds the entry assembly.
 * Each read of Instance builds a new reader.
 */
using Forward.NetExam.Common.Enums;
using Forward.NetExam.Common.Services.Interfaces;
using System.IO;
using System.Reflection;

namespace NetExamClient.Service
{
    public class ClientProductTypeReader : IProductTypeReader
    {
        private ClientProductTypeReader() { }

        public static ClientProductTypeReader Instance
        {
            get
            {
                return new ClientProductTypeReader();
            }
        }

        public EProductType GetProductType()
        {
            return EProductType.NetExamClient;
        }

        public string FindApplicationParentFolder()
        {
            // With no entry assembly, the null path passes through both Path calls, so null is
            // returned.
            var assemblyPath = Assembly.GetEntryAssembly()?.Location;
            var exeDirectory = Path.GetDirectoryName(assemblyPath);
            // Only the last folder name is returned, so "C:\Apps\Exam\Client.exe" gives "Exam".
            return Path.GetFileName(exeDirectory);
        }
    }
}

// Stand-in for the shared exam-server contract (SharedNetExam): the binding both sides use.
using System;
using System.ServiceModel;

namespace SharedNetExam
{
    public static class SrvParams
    {
        /// <summary>
        /// A fresh NetTcpBinding for each caller. Transport security is off: the stand-in runs
        /// under Mono, whose WCF has no certificate message security.
        /// </summary>
        public static NetTcpBinding SrvBinding
        {
            get
            {
                const int maxSize = 64 * 1024 * 1024;
                var binding = new NetTcpBinding(SecurityMode.None)
                {
                    MaxReceivedMessageSize = maxSize,
                    MaxBufferSize = maxSize,
                    SendTimeout = TimeSpan.FromSeconds(30),
                    ReceiveTimeout = TimeSpan.FromMinutes(10)
                };
                binding.ReaderQuotas.MaxArrayLength = maxSize;
                binding.ReaderQuotas.MaxStringContentLength = maxSize;
                return binding;
            }
        }
    }
}

// Stand-in for WindowsAzure.ServiceBus: the connection string "Endpoint=<folder>" names a folder,
// a queue is a subfolder of it, a message is one file holding its body as DataContractSerializer XML
namespace Microsoft.ServiceBus
{
    using Microsoft.ServiceBus.Messaging;
    using System.Data.Common;
    using System.IO;

    /// <summary>
    /// Receive picks files by write time, then by name, giving each out once per client; Complete
    /// deletes the file.
    /// </summary>
    public class NamespaceManager
    {
        internal string _strFolder;

        public static NamespaceManager CreateFromConnectionString(string strConnection)
        {
            return new NamespaceManager { _strFolder = (string)new DbConnectionStringBuilder { ConnectionString = strConnection }["Endpoint"] };
        }

        public bool QueueExists(string strPath)
        {
            return Directory.Exists(Path.Combine(_strFolder, strPath));
        }

        public void CreateQueue(QueueDescription queueDescription)
        {
            Directory.CreateDirectory(Path.Combine(_strFolder, queueDescription.Path));
        }
    }
}

namespace Microsoft.ServiceBus.Messaging
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Threading;

    /// <summary>
    /// Queue settings; kept, not enforced
    /// </summary>
    public class QueueDescription
    {
        public QueueDescription(string strPath)
        {
            Path = strPath;
        }

        public string Path { get; }
        public TimeSpan AutoDeleteOnIdle { get; set; }
        public bool RequiresDuplicateDetection { get; set; }
        public TimeSpan DuplicateDetectionHistoryTimeWindow { get; set; }
        public TimeSpan DefaultMessageTimeToLive { get; set; }
    }

    public class QueueClient
    {
        private string _strFolder;
        private readonly HashSet<string> _handedOut = new HashSet<string>();

        /// <summary>
        /// Always false here, unlike Service Bus, where it turns true once the client is closed.
        /// </summary>
        public bool IsClosed => false;

        public static QueueClient CreateFromConnectionString(string strConnection, string strPath)
        {
            return new QueueClient { _strFolder = Path.Combine(NamespaceManager.CreateFromConnectionString(strConnection)._strFolder, strPath) };
        }

        /// <summary>
        /// Returns the oldest message this client has not handed out yet, waiting up to the timeout, else null
        /// </summary>
        public BrokeredMessage Receive(TimeSpan serverWaitTime)
        {
            DateTime dtEnd = DateTime.UtcNow + serverWaitTime;
            while (true)
            {
                var files = new DirectoryInfo(_strFolder).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.Ordinal).Select(f => f.FullName).ToList();
                // An uncompleted file is never handed to this client again, unlike Service Bus,
                // where an expired peek-lock makes the message receivable again.
                _handedOut.IntersectWith(files);
                string strFile = files.FirstOrDefault(s => !_handedOut.Contains(s));
                if (strFile != null)
                {
                    _handedOut.Add(strFile);
                    return new BrokeredMessage { _strFile = strFile };
                }
                if (DateTime.UtcNow >= dtEnd)
                {
                    return null;
                }
                Thread.Sleep(100);
            }
        }
    }

    public class BrokeredMessage
    {
        internal string _strFile;

        public T GetBody<T>()
        {
            using (var stream = File.OpenRead(_strFile))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }

        public void Complete()
        {
            File.Delete(_strFile);
        }
    }
}

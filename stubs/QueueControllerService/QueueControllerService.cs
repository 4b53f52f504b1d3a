// Stand-in for the queue controller service, which can't be had: it keeps queues, calls, properties
// and group members in memory and answers SwyxQueueLibrary over .NET Remoting. 0 is done, 1 refused.
// Messages and group changes are printed on its console; it holds no licence.
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Microsoft.Win32;

namespace SwyxQueueController
{
    public class QueueControllerService : MarshalByRefObject, QueueControllerInterface
    {
        class Queue
        {
            public string Name;
            public int Size;
            public readonly List<string> Calls = new List<string>();
            public readonly Dictionary<string, Dictionary<string, object>> CallProperties = new Dictionary<string, Dictionary<string, object>>();
            public readonly Dictionary<string, object> Properties = new Dictionary<string, object>();
        }

        readonly Dictionary<string, Queue> queues = new Dictionary<string, Queue>();
        readonly Dictionary<string, object> globalProperties = new Dictionary<string, object>();
        readonly Dictionary<string, HashSet<string>> groups = new Dictionary<string, HashSet<string>>();

        static void Main()
        {
            RegistryKey RK = Registry.LocalMachine.OpenSubKey("SOFTWARE\\valdaNo\\Call Queue Controller for SwyxWare");
            int port = Int32.Parse((RK?.GetValue("ServicePort") ?? 59988).ToString());
            Start(port);
            Console.WriteLine("Queue controller service listening on tcp port {0}, URI QueueControllerRemotingService", port);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port)
        {
            ChannelServices.RegisterChannel(new TcpChannel(port), false);
            RemotingServices.Marshal(new QueueControllerService(), "QueueControllerRemotingService");
        }

        public override object InitializeLifetimeService() { return null; }

        public string GetLicense() { return "No licence installed"; }
        public string GetVersion() { return typeof(QueueControllerService).Assembly.GetName().Version.ToString(); }

        public int CreateQueue(string QueueID, string QueueName, int QueueSize)
        {
            lock (this)
            {
                if (queues.ContainsKey(QueueID)) return 1;
                queues[QueueID] = new Queue { Name = QueueName, Size = QueueSize };
                return 0;
            }
        }

        public int DeleteQueue(string QueueID) { lock (this) return queues.Remove(QueueID) ? 0 : 1; }

        public int GetQueueAttributes(string QueueID, ref string QueueName, ref int QueueSize, ref int ActQueueSize)
        {
            lock (this)
            {
                if (!queues.TryGetValue(QueueID, out Queue queue)) return 1;
                QueueName = queue.Name;
                QueueSize = queue.Size;
                ActQueueSize = queue.Calls.Count;
                return 0;
            }
        }

        public int SetQueueAttributes(string QueueID, string QueueName, int QueueSize)
        {
            lock (this)
            {
                if (!queues.TryGetValue(QueueID, out Queue queue)) return 1;
                queue.Name = QueueName;
                queue.Size = QueueSize;
                return 0;
            }
        }

        public int AddCallToQueue(string QueueID, string CallID, int Position) { return AddCallToQueue(QueueID, CallID, Position, new object[0, 2]); }

        public int AddCallToQueue(string QueueID, string CallID, int Position, object[,] Parameters)
        {
            lock (this)
            {
                if (!queues.TryGetValue(QueueID, out Queue queue) || queue.Calls.Contains(CallID) || queue.Calls.Count >= queue.Size) return 1;
                queue.Calls.Insert(Position < 1 || Position > queue.Calls.Count ? queue.Calls.Count : Position - 1, CallID);
                var properties = queue.CallProperties[CallID] = new Dictionary<string, object>();
                for (int row = 0; row < Parameters.GetLength(0); row++)
                    properties[Parameters[row, 0].ToString()] = Parameters[row, 1];
                return 0;
            }
        }

        public int RemoveCallFromQueue(string QueueID, string CallID)
        {
            lock (this)
            {
                if (!queues.TryGetValue(QueueID, out Queue queue) || !queue.Calls.Remove(CallID)) return 1;
                queue.CallProperties.Remove(CallID);
                return 0;
            }
        }

        Dictionary<string, object> CallProperties(string QueueID, string CallID)
        {
            return queues.TryGetValue(QueueID, out Queue queue) && queue.CallProperties.TryGetValue(CallID, out var properties) ? properties : null;
        }

        Dictionary<string, object> QueueProperties(string QueueID)
        {
            return queues.TryGetValue(QueueID, out Queue queue) ? queue.Properties : null;
        }

        object Get(Dictionary<string, object> properties, string PropertyName, object DefaultValue)
        {
            return properties != null && properties.TryGetValue(PropertyName, out object value) ? value : DefaultValue;
        }

        int Set(Dictionary<string, object> properties, string PropertyName, object PropertyValue)
        {
            if (properties == null) return 1;
            properties[PropertyName] = PropertyValue;
            return 0;
        }

        public object GetCallProperty(string QueueID, string CallID, string PropertyName, object DefaultValue) { lock (this) return Get(CallProperties(QueueID, CallID), PropertyName, DefaultValue); }
        public int SetCallProperty(string QueueID, string CallID, string PropertyName, object PropertyValue) { lock (this) return Set(CallProperties(QueueID, CallID), PropertyName, PropertyValue); }
        public object GetQueueProperty(string QueueID, string PropertyName, object DefaultValue) { lock (this) return Get(QueueProperties(QueueID), PropertyName, DefaultValue); }
        public int SetQueueProperty(string QueueID, string PropertyName, object PropertyValue) { lock (this) return Set(QueueProperties(QueueID), PropertyName, PropertyValue); }
        public object GetGlobalProperty(string PropertyName, object DefaultValue) { lock (this) return Get(globalProperties, PropertyName, DefaultValue); }
        public int SetGlobalProperty(string PropertyName, object PropertyValue) { lock (this) return Set(globalProperties, PropertyName, PropertyValue); }

        public int AddRemoveUserToOrFromGroup(string UserName, string GroupName, int MinMembers, int MaxMembers, bool Remove, int Logging)
        {
            lock (this)
            {
                if (!groups.TryGetValue(GroupName, out var members)) groups[GroupName] = members = new HashSet<string>();
                if (Remove ? !members.Contains(UserName) || members.Count - 1 < MinMembers
                           : members.Contains(UserName) || (MaxMembers > 0 && members.Count >= MaxMembers)) return 1;
                if (Remove) members.Remove(UserName); else members.Add(UserName);
                if (Logging != 0) Console.WriteLine("{0} {1} group {2}, now {3} members", UserName, Remove ? "left" : "joined", GroupName, members.Count);
                return 0;
            }
        }

        public int SendMessage(string Message, string UserName)
        {
            Console.WriteLine("Message to {0}: {1}", UserName, Message);
            return 0;
        }
    }
}

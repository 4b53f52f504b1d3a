/*
 * Declares the calls a client makes on the queue controller service: queue creation, deletion and
 * attributes, calls in a queue, properties at call, queue and global scope, group membership and
 * messages. Most members return an int status code, while the property getters return an Object
 * and take a DefaultValue. GetQueueAttributes hands its three results back through ref parameters.
 */
using System;

namespace SwyxQueueController
{
    // The remoting contract between SwyxQueueLibrary and the queue controller service.
    public interface QueueControllerInterface
    {
        string GetLicense();
        string GetVersion();

        int CreateQueue(string QueueID, string QueueName, int QueueSize);
        int DeleteQueue(string QueueID);
        int GetQueueAttributes(string QueueID, ref string QueueName, ref int QueueSize, ref int ActQueueSize);
        int SetQueueAttributes(string QueueID, string QueueName, int QueueSize);

        int AddCallToQueue(string QueueID, string CallID, int Position);
        /// <summary>
        /// The example script passes Parameters as rows of a property name and its value, such as {
        /// { "Language", "en" } }.
        /// </summary>
        int AddCallToQueue(string QueueID, string CallID, int Position, Object[,] Parameters);
        int RemoveCallFromQueue(string QueueID, string CallID);
        Object GetCallProperty(string QueueID, string CallID, string PropertyName, Object DefaultValue);
        int SetCallProperty(string QueueID, string CallID, string PropertyName, Object PropertyValue);

        Object GetQueueProperty(string QueueID, string PropertyName, Object DefaultValue);
        int SetQueueProperty(string QueueID, string PropertyName, Object PropertyValue);

        Object GetGlobalProperty(string PropertyName, Object DefaultValue);
        int SetGlobalProperty(string PropertyName, Object PropertyValue);
        int AddRemoveUserToOrFromGroup(string UserName, string GroupName, int MinMembers, int MaxMembers, bool Remove, int Logging);
        int SendMessage(string Message, string UserName);
    }
}

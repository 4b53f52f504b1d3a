/*
 * Declares the COM-visible contract for managing queues, the calls held in them, and named
 * properties at call, queue and global scope. Every member returns an int status; other results
 * come back through ref parameters, which COM exposes as in/out arguments.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SwyxQueueLibrary
{
    /// <summary>
    /// The fixed interface GUID keeps COM clients bound to this contract across registrations.
    /// </summary>
    [ComVisible(true), Guid("F5B47F77-468B-45c7-A80C-6F41C99B7944")]
    public interface IQueueController
    {
        /// <summary>
        /// The implementation in this document always returns 0 here and places the text in the ref
        /// argument.
        /// </summary>
        int GetLicense(ref string License);
        int GetVersion(ref string Version);

        // Queue management
        int CreateQueue(string QueueID, string QueueName, int QueueSize);
        int DeleteQueue(string QueueID);
        int GetQueueAttributes(string QueueID, ref string QueueName, ref int QueueSize, ref int ActQueueSize);
        int SetQueueAttributes(string QueueID, string QueueName, int QueueSize);

        // Call management
        int AddCallToQueue(string QueueID, string CallID, int Position);
        /// <summary>
        /// Extra call parameters travel as a two-dimensional array and are forwarded as they are.
        /// </summary>
        int AddCallToQueueEx(string QueueID, string CallID, int Position, Object[,] Parameters);
        int RemoveCallFromQueue(string QueueID, string CallID);
        /// <summary>
        /// DefaultValue goes to the server with the name; the result lands in PropertyValue.
        /// </summary>
        int GetCallProperty(string QueueID, string CallID, string PropertyName, ref Object PropertyValue, Object DefaultValue);
        int SetCallProperty(string QueueID, string CallID, string PropertyName, Object PropertyValue);

        // Queue properties
        int GetQueueProperty(string QueueID, string PropertyName, ref Object PropertyValue, Object DefaultValue);
        int SetQueueProperty(string QueueID, string PropertyName, Object PropertyValue);

        // Misc functions
        int GetGlobalProperty(string PropertyName, ref Object PropertyValue, Object DefaultValue);
        int SetGlobalProperty(string PropertyName, Object PropertyValue);
        int AddUserToGroup(string UserName, string GroupName, int MaxMembers, int Logging);
        int RemoveUserFromGroup(string UserName, string GroupName, int MinMembers, int Logging);
        int LogString(string CallId, string LogEntry);
        int SendMessage(string Message, string User);
    }
}

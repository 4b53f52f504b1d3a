// Does the call-routing script host's part: the host creates QueueControllerClass by its COM ProgId,
// this example with new, then runs calls through one queue as a script would.
using System;
using SwyxQueueLibrary;

class QueueScript
{
    /// <summary>
    /// Shows each call's label beside what it gave back, a status code or a value.
    /// </summary>
    static void Print(string call, object result) { Console.WriteLine(call + ": " + result); }

    static int Main(string[] args)
    {
        // QueueID, QueueName, QueueSize and one CallID are the least; every argument after the
        // fourth is a further call.
        if (args.Length < 4)
        {
            Console.WriteLine("usage: mono QueueScript.exe QueueID QueueName QueueSize CallID [CallID ...]");
            return 1;
        }
        string queue = args[0], first = args[3], name = null;
        int size = 0, waiting = 0;
        object agent = null;
        IQueueController controller = new QueueControllerClass();

        Print("CreateQueue " + queue, controller.CreateQueue(queue, args[1], int.Parse(args[2])));
        // The first call carries a table of name-value rows, here Language set to en, and goes in
        // ahead of the further calls.
        Print("AddCallToQueueEx " + first, controller.AddCallToQueueEx(queue, first, 0, new object[,] { { "Language", "en" } }));
        for (int i = 4; i < args.Length; i++)
            Print("AddCallToQueue " + args[i], controller.AddCallToQueue(queue, args[i], 0));
        Print("SetCallProperty Agent", controller.SetCallProperty(queue, first, "Agent", "alice"));
        // The value comes back through agent, with none as the default; this call's own return
        // code is not printed.
        controller.GetCallProperty(queue, first, "Agent", ref agent, "none");
        Print("GetCallProperty Agent", agent);
        int result = controller.GetQueueAttributes(queue, ref name, ref size, ref waiting);
        Print("GetQueueAttributes", string.Format("{0} (name {1}, size {2}, calls waiting {3})", result, name, size, waiting));
        Print("LogString", controller.LogString(first, "waiting in queue " + name));
        // Counting from 3 takes in the first call as well, so every call is removed before the
        // queue is deleted.
        for (int i = 3; i < args.Length; i++)
            Print("RemoveCallFromQueue " + args[i], controller.RemoveCallFromQueue(queue, args[i]));
        Print("DeleteQueue " + queue, controller.DeleteQueue(queue));
        return 0;
    }
}

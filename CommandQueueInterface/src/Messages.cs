using System.Collections.Generic;

namespace Obrotro.Fenvavel.CommandQueueInterface
{
    /// <summary>
    /// An asynchronous command-queue message between the broker and a plug-in: a command name and
    /// its (JSON or XML) payload text.
    /// </summary>
    public class PluginCommandQueueMessage
    {
        public PluginCommandQueueMessage(string commandName, string payLoad)
        {
            CommandName = commandName;
            PayLoad = payLoad;
        }

        public string CommandName { get; private set; }

        public string PayLoad { get; private set; }
    }

    /// <summary>
    /// One synchronous command from the broker; Message is the unzipped request payload.
    /// </summary>
    public class PluginSynchronousMessage
    {
        public PluginSynchronousMessage(string commandName, byte[] message)
        {
            CommandName = commandName;
            Message = message;
        }

        public string CommandName { get; private set; }

        public byte[] Message { get; private set; }
    }

    /// <summary>
    /// A batch of synchronous commands, handed to the plug-in's ProcessSynchronousMessageDelegate.
    /// </summary>
    public class PluginSynchronousMessageList
    {
        public PluginSynchronousMessageList()
        {
            MessageList = new List<PluginSynchronousMessage>();
        }

        public List<PluginSynchronousMessage> MessageList { get; set; }
    }

    /// <summary>
    /// The plug-in's answer to one synchronous command; Message is the reply payload.
    /// </summary>
    public class PluginSynchronousMessageResponse
    {
        public PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus status, string errorMessage, byte[] message)
        {
            Status = status;
            ErrorMessage = errorMessage;
            Message = message;
        }

        public PluginSynchronousMessageSuccessStatus Status { get; set; }

        public string ErrorMessage { get; set; }

        public byte[] Message { get; private set; }
    }

    /// <summary>
    /// The answers to one batch. The list exists from construction, so a plug-in that returns the
    /// object without filling it returns an empty batch.
    /// </summary>
    public class PluginSynchronousMessageResponseList
    {
        public PluginSynchronousMessageResponseList()
        {
            ResponseList = new List<PluginSynchronousMessageResponse>();
        }

        public List<PluginSynchronousMessageResponse> ResponseList { get; set; }
    }
}

// Stand-in for RageCoop's custom events: a hash naming the event and its arguments.
namespace RageCoop.Core.Scripting
{
    /// <summary>
    /// A custom event received from the server.
    /// </summary>
    public class CustomEventReceivedArgs
    {
        public int Hash { get; set; }
        public object[] Args { get; set; }
    }
}

using Microsoft.AspNetCore.SignalR;
using Serilog.Core;
using Serilog.Events;

namespace CaldaTra.Server
{
    /// <summary>
    /// Sends each log event it gets to every hub client on "ReceiveLog".
    /// </summary>
    public class SignalRLogSink(IHubContext<XfaHub> hubContext) : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            hubContext.Clients.All.SendAsync("ReceiveLog", new Messages.LogMessage
            {
                Level = logEvent.Level.ToString(),
                Message = logEvent.RenderMessage(),
                Timestamp = logEvent.Timestamp
            });
        }
    }
}

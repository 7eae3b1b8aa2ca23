// Stand-in for the SerilogTraceListener package, which no registry here serves: a TraceListener
// whose Write and WriteLine go to Serilog's static Log.
using System.Diagnostics;
using Serilog;

namespace SerilogTraceListener;

public class SerilogTraceListener : TraceListener
{
    public override void Write(string? message) => Log.Information("{TraceMessage}", message);

    public override void WriteLine(string? message) => Write(message);
}

/*
 * Runs a server as a console program. Main reads the port (default 30201) and wires SIGINT and
 * SIGTERM to a cancellation token. Run starts the service, calls ServiceTick in a loop with about
 * 1 ms sleep between calls, and stops the service once the token is cancelled. Log prefixes each
 * line with the local time to the millisecond.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// 服务器的控制台外壳：输出带时间的日志，循环驱动服务器
/// </summary>
class ConsoleShell : IServerShell
{
    public void Log(string format, params object[] args)
    {
        Console.WriteLine("{0:HH:mm:ss.fff} {1}", DateTime.Now, string.Format(format, args));
    }

    public static void Run(BaseServer server, int port, CancellationToken stop)
    {
        server.ServiceStart(port);
        var watch = new Stopwatch();
        long runMillis = 0;
        while (!stop.IsCancellationRequested)
        {
            watch.Restart();
            server.ServiceTick(runMillis);
            // Each tick receives how long the previous tick took, 0 on the first.
            runMillis = watch.ElapsedMilliseconds;
            Thread.Sleep(1);
        }
        server.ServiceStop();
    }

    static void Main(string[] args)
    {
        // A non-numeric argument makes int.Parse throw before anything starts.
        int port = args.Length > 0 ? int.Parse(args[0]) : 30201;
        using var stop = new CancellationTokenSource();
        Action<PosixSignalContext> onSignal = context =>
        {
            // Cancelling the default termination lets the loop end and ServiceStop run.
            context.Cancel = true;
            stop.Cancel();
        };
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal);
        Run(new ChatServer { serverShell = new ConsoleShell() }, port, stop.Token);
    }
}

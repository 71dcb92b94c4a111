/*
 * Lets only one process per Scope act as primary, decided by whether the constructor newly created
 * the named mutex. The primary calls Listen to take one-line JSON Requests over a named pipe built
 * from the current user's SID and Scope, handing each to the callback on a thread-pool thread.
 * Other processes pass their command with Forward, which returns false if no primary accepts it
 * within three seconds. Scope must be set before construction or Forward, because both names are
 * rebuilt from it on every read. Dispose stops the listen loop and releases the mutex.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using PhoneLink.Core;

namespace Couplet.Host.Services;

public sealed class SingleInstance : IDisposable
{
    public static string Scope { get; set; } = "";
    public static string MutexName => "Local\\Couplet.Host.Single" + Scope;
    public static string PipeName =>
        "Couplet.Host." + (WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName) + Scope;

    /// <summary>
    /// The path is made full, stripped of trailing backslashes and lowercased, so "C:\P\" and
    /// "c:\p" give the same scope: "." plus the first 12 hex characters of its SHA-256.
    /// </summary>
    public static string ScopeFor(string profileDir) =>
        "." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Path.GetFullPath(profileDir).TrimEnd('\\').ToLowerInvariant())))[..12];

    public bool IsPrimary { get; }
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _cts = new();

    public SingleInstance()
    {
        // When another process already holds the name, created is false and this thread does not
        // own the mutex.
        _mutex = new Mutex(true, MutexName, out var created);
        IsPrimary = created;
    }

    public void Listen(Action<Request> onRequest)
    {
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    // A single-connection server is opened anew on each pass, so clients are
                    // served one after another.
                    await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(_cts.Token);
                    using var r = new StreamReader(server);
                    // Only the first line is read; a JSON null or an empty stream is skipped.
                    if (await r.ReadLineAsync(_cts.Token) is { } line &&
                        JsonSerializer.Deserialize<Request>(line) is { } req)
                        onRequest(req);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    PhoneLinkLog.Warn("pipe: " + ex.Message);
                    // The pause keeps repeated pipe failures from spinning the loop.
                    await Task.Delay(200);
                }
            }
        });
    }

    public static bool Forward(Request req)
    {
        try
        {
            using var c = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // A timeout or any other failure ends in the catch and returns false.
            c.Connect(3000);
            using var w = new StreamWriter(c);
            w.WriteLine(JsonSerializer.Serialize(req));
            w.Flush();
            return true;
        }
        catch (Exception) { return false; }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Only the owner releases; ReleaseMutex throws ApplicationException when the calling
        // thread does not own it, which is ignored here.
        if (IsPrimary) { try { _mutex.ReleaseMutex(); } catch (ApplicationException) { } }
        _mutex.Dispose();
    }

    public sealed record Request(string Cmd, string[] Files);
}

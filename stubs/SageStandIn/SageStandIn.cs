// STAND-IN for the FlowSage program (the local AI host outside this tree; it is not rebuilt).
// It serves the Sage pipe protocol (SagePipeProtocol: one ND-JSON request line, then "ev" lines
// ending in "done" or "error") on a pipe name the test picks, so the tests can drive SageExecutor.
// There is no model: the answer is the first line of the received prompt, streamed back in words.
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace DorraTra.Stubs.SageStandIn;

public sealed class SageStandIn : IDisposable
{
    private readonly string _pipeName;
    private readonly string? _errorCode;
    private readonly CancellationTokenSource _stop = new();

    /// <param name="errorCode">If set, every request is answered with an error line of this code.</param>
    public SageStandIn(string pipeName, string? errorCode = null)
    {
        _pipeName = pipeName;
        _errorCode = errorCode;
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The last request line received.</summary>
    public JsonObject? LastRequest { get; private set; }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token);
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { NewLine = "\n", AutoFlush = true };
                if (await reader.ReadLineAsync(_stop.Token) is not { } line) continue;
                var request = (JsonObject)JsonNode.Parse(line)!;
                LastRequest = request;
                if (_errorCode != null)
                {
                    await writer.WriteLineAsync(new JsonObject { ["ev"] = "error", ["code"] = _errorCode, ["message"] = "stand-in" }.ToJsonString());
                }
                else
                {
                    await writer.WriteLineAsync(new JsonObject { ["ev"] = "stage", ["stage"] = "generating" }.ToJsonString());
                    var answer = ((string?)request["prompt"] ?? "").Split('\n')[0];
                    foreach (var word in answer.Split(' '))
                        await writer.WriteLineAsync(new JsonObject { ["ev"] = "delta", ["text"] = word + " " }.ToJsonString());
                    await writer.WriteLineAsync(new JsonObject { ["ev"] = "done", ["model"] = "stand-in" }.ToJsonString());
                }
                // The client hangs up once it has its reply.
                await reader.ReadLineAsync(_stop.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException) { }
        }
    }

    public void Dispose() => _stop.Cancel();
}

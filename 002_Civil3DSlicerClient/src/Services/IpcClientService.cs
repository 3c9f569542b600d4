using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Civil3DSlicer.Engine.Dto;

namespace Civil3DSlicer.Client.Services
{
    /// <summary>
    /// Talks to the IFC geometry engine, a separate process, over a named pipe
    /// (System.IO.Pipes; on Linux .NET maps the pipe to a Unix domain socket).
    ///
    /// Protocol: one request per connection. The client connects, writes ONE line of JSON
    /// (UTF-8, ended by '\n'), the engine answers with ONE line of JSON, and the connection is
    /// closed. Property names are PascalCase.
    ///   Class scan request: {"Command":"ScanClasses","IfcFilePath":"C:\\a.ifc"}
    ///   Class scan reply:   {"Success":true,"ErrorMessage":null,"Classes":{"IFCWALL":2,"IFCSLAB":1}}
    ///   Slice request:      {"Command":"Slice","Slice":{ ...a SliceRequestDto... }}
    ///   Slice reply:        a SliceResponseDto
    /// A failure the engine can report (unknown command, missing or unreadable file) comes back
    /// as a reply with Success false and the reason in ErrorMessage.
    /// </summary>
    public class IpcClientService
    {
        /// <summary>The pipe the geometry engine listens on unless told otherwise.</summary>
        public const string DefaultPipeName = "Civil3DSlicer.Engine";

        // Connecting only waits for the engine to accept; a slice itself may take minutes, so
        // reading the reply has no time limit.
        private const int ConnectTimeoutMilliseconds = 3000;

        private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        private readonly string _pipeName;

        public IpcClientService() : this(DefaultPipeName)
        {
        }

        internal IpcClientService(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>
        /// Asks the engine which IFC classes the file holds: each class → its instance count.
        /// Throws InvalidOperationException when the engine cannot be reached or reports a
        /// failure.
        /// </summary>
        public async Task<Dictionary<string, int>> GetIfcClassesAsync(string ifcFilePath)
        {
            var envelope = new RequestEnvelope { Command = "ScanClasses", IfcFilePath = ifcFilePath };
            var reply = await ExchangeAsync<ScanClassesReply>(envelope).ConfigureAwait(false);
            if (!reply.Success)
                throw new InvalidOperationException(reply.ErrorMessage);
            return reply.Classes;
        }

        /// <summary>
        /// Sends a slice request. The reply is returned as it is; the caller checks Success.
        /// Throws InvalidOperationException when the engine cannot be reached.
        /// </summary>
        public Task<SliceResponseDto> SendRequestAsync(SliceRequestDto request) =>
            ExchangeAsync<SliceResponseDto>(new RequestEnvelope { Command = "Slice", Slice = request });

        // One connection: connect, write one JSON line, read one JSON line, close.
        private async Task<TReply> ExchangeAsync<TReply>(RequestEnvelope envelope)
        {
            using (var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                try
                {
                    await pipe.ConnectAsync(ConnectTimeoutMilliseconds).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                {
                    throw new InvalidOperationException(
                        $"The geometry engine is not running or did not answer on pipe '{_pipeName}'. " +
                        "Start the geometry engine and try again.", ex);
                }

                using (var writer = new StreamWriter(pipe, Utf8NoBom, 4096, leaveOpen: true) { NewLine = "\n" })
                {
                    await writer.WriteLineAsync(JsonSerializer.Serialize(envelope)).ConfigureAwait(false);
                }
                using (var reader = new StreamReader(pipe, Utf8NoBom))
                {
                    string replyLine = await reader.ReadLineAsync().ConfigureAwait(false);
                    return JsonSerializer.Deserialize<TReply>(replyLine, ReadOptions);
                }
            }
        }

        /// <summary>What the client sends: a command and its argument.</summary>
        private sealed class RequestEnvelope
        {
            /// <summary>"ScanClasses" or "Slice".</summary>
            public string Command { get; set; }

            /// <summary>The file to scan (ScanClasses only).</summary>
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string IfcFilePath { get; set; }

            /// <summary>The slice to compute (Slice only).</summary>
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public SliceRequestDto Slice { get; set; }
        }

        /// <summary>The engine's answer to ScanClasses.</summary>
        private sealed class ScanClassesReply
        {
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            public Dictionary<string, int> Classes { get; set; }
        }
    }
}

/*
 * Relays newline-delimited JSON between a client on this process's standard input/output and an
 * engine child process, and also sends its own requests to the engine under a random id prefix so
 * that their replies are kept from the client. Once the engine's initialize reply passes through,
 * it writes a registration record with the pipe name, token and host key into a directory only the
 * current user can reach, then starts a named-pipe server. Local callers that present the matching
 * token, host key and home can query status, prepare an ephemeral worker thread, inspect, archive
 * or delete threads, or submit a user message. Each of these becomes one or more engine RPCs
 * awaited with a 15 second timeout. Submissions run one at a time and are deduplicated per thread
 * and request id. Dispose runs when engine output ends, fails any pending RPCs and deletes the
 * record.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CodexShellBridge
{
    // This bridge runs beside the Codex engine process. It rejects every operation it
    // does not recognize and never claims a result until the engine responds.
    internal sealed class CodexUserInputBridge : IDisposable
    {
        /// <summary>
        /// The bridge runs only when the arguments include "app-server" and no "--no-daemon", and
        /// both environment variables hold non-blank text. "--no-daemon" returns false as soon as
        /// it is met, so ["app-server", "--no-daemon"] yields false whatever the order.
        /// </summary>
        public static bool Enabled(String[] args)
        {
            Boolean appServer = false;
            foreach (String arg in args)
            {
                if (arg == "--no-daemon") return false;
                if (arg == "app-server") appServer = true;
            }
            return appServer &&
                !String.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CODEX_APP_TOOLS_PIPE_PATH")) &&
                !String.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CODEX_HOME"));
        }

        /// <summary>
        /// Child process whose standard input receives both relayed client lines and the bridge's
        /// own RPCs, and whose standard output is read by PumpOutput.
        /// </summary>
        private readonly Process engine;
        /// <summary>
        /// Guards engine stdin, so whole lines never interleave. PumpInput also takes it to close
        /// stdin, and Ready holds it across Register.
        /// </summary>
        private readonly Object writes = new Object();
        private readonly Object guiWrites = new Object();
        /// <summary>
        /// Outstanding bridge RPCs keyed by their prefixed id. Rpc adds the entry before writing
        /// and removes it in its finally block, while PumpOutput completes it when the matching
        /// reply arrives.
        /// </summary>
        private readonly ConcurrentDictionary<String, TaskCompletionSource<Dictionary<String, Object>>> pending
            = new ConcurrentDictionary<String, TaskCompletionSource<Dictionary<String, Object>>>();
        /// <summary>
        /// A fresh GUID in "N" form gives 32 hex digits per instance, so bridge ids such as prefix
        /// + "7" are practically impossible for the client to produce. PumpInput still rejects any
        /// client id that uses the prefix.
        /// </summary>
        private readonly String prefix = "ai-token-user-" + Guid.NewGuid().ToString("N") + "-";
        private readonly String home;
        /// <summary>
        /// SHA-256 of the tools pipe path. Pipe callers must echo it back, and it is returned in
        /// most responses so callers can tell which host answered.
        /// </summary>
        private readonly String hostKey;
        private readonly String pipeName;
        private readonly String token;
        /// <summary>
        /// Registration file named by this process's id under CODEX_HOME. It is written by Register
        /// and deleted by Dispose.
        /// </summary>
        private readonly String record;
        private readonly StreamWriter gui;
        /// <summary>
        /// Capacity one with WaitAsync(0) means a second concurrent submit is refused with
        /// office_busy instead of queued. The same gate serialises access to contexts, intents and
        /// receipts.
        /// </summary>
        private readonly SemaphoreSlim submissions = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serialises PrepareOfficeWorker, and with it the worker thread id and version fields
        /// below.
        /// </summary>
        private readonly SemaphoreSlim officeWorker = new SemaphoreSlim(1, 1);
        private String officeWorkerThread;
        private String officeWorkerVersion;
        /// <summary>
        /// Thread id mapped to the SHA-256 of the last instructions injected into it, so unchanged
        /// instructions are not injected again.
        /// </summary>
        private readonly Dictionary<String, String> contexts = new Dictionary<String, String>();
        /// <summary>
        /// Successful submit responses keyed by "threadId:requestId", returned unchanged when an
        /// identical request is replayed.
        /// </summary>
        private readonly Dictionary<String, Object> receipts = new Dictionary<String, Object>();
        /// <summary>
        /// Hash of the serialized input for each "threadId:requestId". It is recorded before the
        /// turn RPC is sent, so a later retry can detect a changed payload or an unconfirmed
        /// earlier attempt.
        /// </summary>
        private readonly Dictionary<String, String> intents = new Dictionary<String, String>();
        private long sequence;
        /// <summary>
        /// closed is set once by Dispose and checked by writers and the listener. initialized
        /// becomes true only after Register succeeds. initializationReply records that the engine's
        /// initialize reply has been seen.
        /// </summary>
        private volatile Boolean closed;
        private volatile Boolean initialized;
        private volatile Boolean initializationReply;
        /// <summary>
        /// Latest pipe instance waiting for a connection, kept so Dispose can break a pending
        /// WaitForConnectionAsync.
        /// </summary>
        private NamedPipeServerStream listener;

        public CodexUserInputBridge(Process child)
        {
            engine = child;
            // GetFullPath normalises the home folder so later Same comparisons and the record path
            // start from an absolute form.
            home = Path.GetFullPath(Environment.GetEnvironmentVariable("CODEX_HOME"));
            hostKey = Hash(Environment.GetEnvironmentVariable("CODEX_APP_TOOLS_PIPE_PATH"));
            pipeName = "ai-token-codex-user-" + Guid.NewGuid().ToString("N");
            // Per-instance pipe secret that callers read from the record file and must send with
            // every request.
            token = Secret();
            record = Path.Combine(home, ".ai-token-user-input", Process.GetCurrentProcess().Id + ".json");
            // No BOM, with AutoFlush on, so each line forwarded to the client leaves at once and
            // starts with clean JSON.
            gui = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        }

        private static JavaScriptSerializer Json()
        {
            // Creates a new serializer per call with a 32 MiB (33554432) string limit and nesting
            // up to 200, which bounds both relayed engine lines and pipe requests.
            return new JavaScriptSerializer { MaxJsonLength = 33554432, RecursionLimit = 200 };
        }

        /// <summary>
        /// Yields null for anything that is not a JSON object, so the helpers below can be chained
        /// on partial or missing data without null checks.
        /// </summary>
        private static Dictionary<String, Object> Obj(Object value)
        {
            return value as Dictionary<String, Object>;
        }

        private static String Str(Dictionary<String, Object> value, String key)
        {
            Object raw;
            // Returns null when the dictionary is null, the key is absent or the value is not a
            // string, for example a number stored under the key.
            return value != null && value.TryGetValue(key, out raw) ? raw as String : null;
        }

        private static Object Get(Dictionary<String, Object> value, String key)
        {
            Object raw;
            return value != null && value.TryGetValue(key, out raw) ? raw : null;
        }

        private static String Hash(String text)
        {
            using (SHA256 digest = SHA256.Create())
            {
                // Lowercase hex of the SHA-256 digest, always 64 characters. Used for the host
                // key, request fingerprints and instruction digests.
                return BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
            }
        }

        private static String Secret()
        {
            // 32 random bytes give a 64-character lowercase hex token.
            Byte[] bytes = new Byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private static Boolean Same(String a, String b)
        {
            // Compares full paths case-insensitively after trimming trailing separators, so
            // "C:\Work\" and "c:\work" match. Either argument being null gives false, which makes
            // a missing cwd or home fail the identity checks.
            return a != null && b != null && String.Equals(
                Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        private static String Code(Exception error)
        {
            // Any exception that is not a BridgeFailure is reported as unconfirmed, because its
            // effect on the engine cannot be known.
            return error is BridgeFailure ? ((BridgeFailure)error).Code : "office_user_input_unconfirmed";
        }

        /// <summary>
        /// Carries a fixed error code for the caller, optionally the RPC method that failed (Stage)
        /// and the engine's JSON-RPC error code.
        /// </summary>
        private sealed class BridgeFailure : Exception
        {
            public readonly String Code;
            public readonly String Stage;
            public readonly Int32? RpcCode;

            public BridgeFailure(String code, String stage = null, Int32? rpcCode = null)
            {
                Code = code;
                Stage = stage;
                RpcCode = rpcCode;
            }
        }

        private void EngineWrite(String line)
        {
            lock (writes)
            {
                // Checking closed inside the lock means no write starts after Dispose has begun;
                // callers get office_user_input_unavailable instead.
                if (closed) throw new BridgeFailure("office_user_input_unavailable");
                // Writes raw UTF-8 with a trailing newline straight to the base stream and
                // flushes, so each line reaches the engine as one complete frame.
                Byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
                engine.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                engine.StandardInput.BaseStream.Flush();
            }
        }

        private void GuiWrite(String line)
        {
            // Uses a lock separate from the engine one, so forwarding engine output never waits on
            // a slow engine write.
            lock (guiWrites)
            {
                gui.WriteLine(line);
                gui.Flush();
            }
        }

        private static void Background(Func<Task> work)
        {
            // Fire-and-forget: the returned task is not observed, so a handler must catch its own
            // failures.
            Task.Run(work);
        }

        public Task PumpInput()
        {
            return Task.Run(async () =>
            {
                using (StreamReader reader = new StreamReader(
                    Console.OpenStandardInput(), new UTF8Encoding(false), false, 65536))
                {
                    String line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        // AI-Token rejects using this prefix for Codex native ids. If a
                        // transport bug were ever to destroy our original framing, ending
                        // the shared client connection is safer than delivering an ambiguous id.
                        Dictionary<String, Object> envelope = Obj(Json().DeserializeObject(line));
                        String id = Str(envelope, "id");
                        if (id != null && id.StartsWith(prefix, StringComparison.Ordinal))
                            throw new IOException();
                        // The original line text is forwarded, not a re-serialized form, so client
                        // framing and field order reach the engine unchanged.
                        EngineWrite(line);
                    }
                    // Closing stdin under the write lock tells the engine the client has gone
                    // without cutting off an RPC line that is being written.
                    lock (writes) engine.StandardInput.Close();
                }
            });
        }

        public Task PumpOutput()
        {
            return Task.Run(async () =>
            {
                using (StreamReader reader = new StreamReader(
                    engine.StandardOutput.BaseStream, new UTF8Encoding(false), false, 65536))
                {
                    String line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        Dictionary<String, Object> message = null;
                        // Unparseable output still reaches the client below; only the id-based
                        // routing and readiness checks are skipped for it.
                        try { message = Obj(Json().DeserializeObject(line)); }
                        catch { }
                        String id = Str(message, "id");
                        if (id != null && id.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            TaskCompletionSource<Dictionary<String, Object>> pendingRequest;
                            // Replies to bridge RPCs are consumed here and never forwarded. A
                            // reply whose request already timed out finds no entry and is dropped.
                            if (pending.TryRemove(id, out pendingRequest)) pendingRequest.TrySetResult(message);
                            continue;
                        }
                        Dictionary<String, Object> result = Obj(Get(message, "result"));
                        // Forwarded before the readiness check, so the client sees the initialize
                        // reply before the pipe server can accept callers.
                        GuiWrite(line);
                        // Native app-server requests do not map safely to Codex's synthetic
                        // emitter protocol. Treat the initialize response as the
                        // readiness barrier instead of advertising a false local capability.
                        if (!initialized && result != null && Get(result, "userAgent") != null)
                        {
                            initializationReply = true;
                            Ready();
                        }
                    }
                    // Engine stdout reached end of stream, so the engine is gone. Dispose fails
                    // pending RPCs and removes the record.
                    Dispose();
                }
            });
        }

        private void Ready()
        {
            lock (writes)
            {
                // Runs at most once in effect: it needs the initialize reply and skips when
                // already initialized or closed. Holding the writes lock means Dispose's later
                // writes see a consistent state.
                if (initialized || !initializationReply || closed) return;
                // A failed registration leaves initialized false, so every pipe operation that
                // checks it reports unavailable.
                try { Register(); initialized = true; }
                catch { initialized = false; }
            }
        }

        private async Task<Dictionary<String, Object>> Rpc(String method, Object parameters, String cleanupThreadId = null)
        {
            // Ids are the instance prefix plus an increasing counter, for example prefix + "1" and
            // then prefix + "2". This keeps them unique among concurrent calls.
            String id = prefix + Interlocked.Increment(ref sequence);
            TaskCompletionSource<Dictionary<String, Object>> response =
                new TaskCompletionSource<Dictionary<String, Object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before the write, so a reply that arrives immediately is still matched.
            pending[id] = response;
            try
            {
                EngineWrite(Json().Serialize(new { id, method, @params = parameters }));
                // A reply after 15000 ms counts as unconfirmed; the late reply is then dropped by
                // PumpOutput.
                Task done = await Task.WhenAny(response.Task, Task.Delay(15000));
                // Do not poll local process liveness. A duplicate Codex process can stay
                // alive after losing its loopback role while ignoring the request forever.
                // Ambiguity remains fail-closed.
                if (done != response.Task) throw new BridgeFailure("office_user_input_unconfirmed", method);
                Dictionary<String, Object> envelope = await response.Task;
                Dictionary<String, Object> error = Obj(Get(envelope, "error"));
                if (error != null)
                {
                    // The cast gives null unless the error code was deserialized as an Int32, and
                    // then the -32600 checks below do not match.
                    Int32? code = Get(error, "code") as Int32?;
                    String message = Str(error, "message");
                    // cleanupThreadId turns the engine's specific "not found" replies for that
                    // exact thread into a null result, which callers read as already removed.
                    // Other -32600 texts either map to specific cleanup codes or fall through to
                    // rejected.
                    if (cleanupThreadId != null && code == -32600)
                    {
                        // This is the engine's confirmed terminal outcome for an already-
                        // removed thread.
                        if (message == "thread not found: " + cleanupThreadId ||
                            message == "no rollout found for thread id " + cleanupThreadId ||
                            (method == "thread/read" && message == "thread not loaded: " + cleanupThreadId))
                            return null;
                        // Same error class, but not the requested thread's absence.
                        if (method == "thread/delete" && message == "cannot delete thread " + cleanupThreadId + ": forked history still references it")
                            throw new BridgeFailure("office_cleanup_referenced", method, code);
                        if (method == "thread/archive" && message != null &&
                            message.IndexOf("already has an active writer", StringComparison.OrdinalIgnoreCase) >= 0)
                            throw new BridgeFailure("office_cleanup_active_writer", method, code);
                    }
                    throw new BridgeFailure("office_user_input_rejected", method, code);
                }
                // A reply with neither an error nor an object result is treated as unconfirmed,
                // not as success.
                Dictionary<String, Object> result = Obj(Get(envelope, "result"));
                return result ?? throw new BridgeFailure("office_user_input_unconfirmed", method);
            }
            finally { pending.TryRemove(id, out response); }
        }

        private void Register()
        {
            // Creates the record directory and then replaces its ACL. Protected inheritance with
            // no copied rules leaves only the current user with full control, inherited by files
            // created inside, before the token is written.
            String directory = Path.GetDirectoryName(record);
            Directory.CreateDirectory(directory);
            DirectorySecurity security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            SecurityIdentifier user = WindowsIdentity.GetCurrent().User;
            security.AddAccessRule(new FileSystemAccessRule(
                user, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(directory, security);
            // Callers find the pipe here. The record holds the pipe name, token, host key, home
            // and both process ids; version 1 marks the record layout.
            File.WriteAllText(record, Json().Serialize(new {
                version = 1, shellPid = Process.GetCurrentProcess().Id, childPid = engine.Id,
                home, hostKey, pipe = pipeName, token
            }), new UTF8Encoding(false));
            // The pipe server starts only after the record exists, so the first caller can already
            // authenticate.
            Background(Listen);
        }

        private async Task Listen()
        {
            while (!closed)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    // Each pipe instance gets its own ACL allowing only the current user, with
                    // inheritance protection on.
                    PipeSecurity security = new PipeSecurity();
                    security.SetAccessRuleProtection(true, false);
                    security.AddAccessRule(new PipeAccessRule(
                        WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl,
                        AccessControlType.Allow));
                    // Up to 4 server instances may exist for this name. A new instance is created
                    // each loop, and the connected one is handed to Handle, so several clients can
                    // be served while the next one is awaited.
                    pipe = new NamedPipeServerStream(
                        pipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous, 65536, 65536, security);
                    // Stored so Dispose can dispose it and end the pending wait, which then throws
                    // into the catch below.
                    listener = pipe;
                    await pipe.WaitForConnectionAsync();
                    // A connection that completes after Dispose started is closed without being
                    // served.
                    if (closed) { pipe.Dispose(); break; }
                    NamedPipeServerStream connected = pipe;
                    pipe = null; // ownership moves to the handler task; never dispose twice
                    Background(() => Handle(connected));
                }
                catch
                {
                    // Creation or wait failures dispose only an instance still owned here, then
                    // loop again after the short delay while not closed.
                    if (pipe != null) pipe.Dispose();
                }
                // The 20 ms pause stops a persistently failing pipe creation from spinning the
                // CPU.
                if (!closed) await Task.Delay(20);
            }
        }

        private async Task Handle(NamedPipeServerStream pipe)
        {
            try
            {
                // Strict UTF-8 (throwOnInvalidBytes) makes malformed bytes throw into the outer
                // catch, which drops the connection silently. Both reader and writer leave the
                // pipe open; the finally block disposes it.
                StreamReader reader = new StreamReader(pipe, new UTF8Encoding(false, true), false, 65536, true);
                StreamWriter responder = new StreamWriter(pipe, new UTF8Encoding(false), 65536, true) { AutoFlush = true };
                StringBuilder text = new StringBuilder();
                Char[] chunk = new Char[8192];
                // Reads one request line. Each read must finish within 10 s or the connection is
                // dropped. Text after the first newline in a chunk is discarded, so one request is
                // served per connection.
                while (true)
                {
                    Task<Int32> read = reader.ReadAsync(chunk, 0, chunk.Length);
                    if (await Task.WhenAny(read, Task.Delay(10000)) != read)
                        return;
                    Int32 count = await read;
                    if (count == 0) return;
                    Int32 newline = Array.IndexOf(chunk, '\n', 0, count);
                    text.Append(chunk, 0, newline < 0 ? count : newline);
                    // Stops once a newline is found or more than 2 MiB (2097152 chars) has
                    // accumulated; an oversized request is then dropped without a reply.
                    if (newline >= 0 || text.Length > 2097152) break;
                }
                if (text.Length > 2097152) return;
                Dictionary<String, Object> raw = Obj(Json().DeserializeObject(text.ToString()));
                // All three must match: the token and host key by exact string, and home by
                // normalised path. Any mismatch returns only an identity error.
                if (Str(raw, "token") != token || Str(raw, "hostKey") != hostKey || !Same(Str(raw, "home"), home))
                { await responder.WriteLineAsync("{\"error\":\"office_user_input_identity\"}"); return; }
                String operation = Str(raw, "operation");
                // Reports whether the bridge is usable, plus fixed capability flags. available
                // needs both a successful registration and no Dispose.
                if (operation == "status")
                {
                    await responder.WriteLineAsync(Json().Serialize(new {
                        version = 1,
                        childPid = engine.Id,
                        hostKey,
                        available = initialized && !closed,
                        secureLocalIpc = true,
                        exactActiveNotification = true,
                        exactWorkerTool = true,
                        exactThreadState = true,
                        exactThreadCleanup = true
                    }));
                    return;
                }
                // Version errors and RPC failures become an error code, so the caller always
                // receives one JSON line.
                if (operation == "office-worker")
                {
                    Dictionary<String, Object> workerInput = Obj(Get(raw, "input"));
                    Object workerResponse;
                    try
                    {
                        workerResponse = await PrepareOfficeWorker(Str(workerInput, "version"));
                    }
                    catch (Exception caught)
                    {
                        workerResponse = new { error = Code(caught) };
                    }
                    await responder.WriteLineAsync(Json().Serialize(workerResponse));
                    return;
                }
                // Both thread operations share error mapping: BridgeFailure keeps its code, stage
                // and RPC code, and any other exception is reported as unavailable.
                if (operation == "thread-state" || operation == "thread-cleanup")
                {
                    Dictionary<String, Object> threadInput = Obj(Get(raw, "input"));
                    Object response;
                    try
                    {
                        response = operation == "thread-state"
                            ? await ReadThreadState(threadInput)
                            : await CleanThread(threadInput);
                    }
                    catch (BridgeFailure caught)
                    {
                        response = new { error = caught.Code, stage = caught.Stage, rpcCode = caught.RpcCode };
                    }
                    catch
                    {
                        response = new { error = "office_user_input_unavailable" };
                    }
                    await responder.WriteLineAsync(Json().Serialize(response));
                    return;
                }
                // Any unknown operation, including a missing one, is rejected before the submit
                // gate is touched.
                if (operation != "submit") { await responder.WriteLineAsync("{\"error\":\"office_user_input_rejected\"}"); return; }
                // One local authenticated submission at a time; the prompt is never logged.
                if (!await submissions.WaitAsync(0)) { await responder.WriteLineAsync("{\"error\":\"office_busy\"}"); return; }
                Object result;
                try
                {
                    result = await Submit(Obj(Get(raw, "input")));
                }
                catch (Exception caught)
                {
                    // The failure includes the exception type name and, for bridge failures, the
                    // RPC method that failed.
                    result = new { error = Code(caught), stage = (caught as BridgeFailure)?.Stage, kind = caught.GetType().Name };
                }
                finally { submissions.Release(); }
                await responder.WriteLineAsync(Json().Serialize(result));
            }
            catch { }
            finally { if (pipe != null) pipe.Dispose(); }
        }

        /// <summary>
        /// Result of probing the worker's tool server. Ready needs both the "connected" runtime
        /// status and a connection_status tool; other statuses pass through for the caller.
        /// </summary>
        private sealed class WorkerState
        {
            public readonly String Status;
            public readonly Boolean Ready;
            public WorkerState(String status, Boolean hasConnectionTool = false)
            {
                Status = status;
                Ready = status == "connected" && hasConnectionTool;
            }
        }

        private async Task<Object> ReadThreadState(Dictionary<String, Object> input)
        {
            String threadId = Str(input, "threadId");
            String workspace = Str(input, "workspace");
            // Thread ids are limited to 1–160 letters, digits, '_' or '-', and the workspace must
            // be rooted before any RPC is sent.
            if (!initialized || closed || threadId == null || !Regex.IsMatch(threadId, "^[a-zA-Z0-9_-]{1,160}$") ||
                workspace == null || !Path.IsPathRooted(workspace))
                throw new BridgeFailure("office_user_input_identity");
            Dictionary<String, Object> thread = Obj(Get(await Rpc("thread/read", new { threadId, includeTurns = false }), "thread"));
            // Both the id and the working directory reported by the engine must match, so a thread
            // from another workspace is not described.
            if (Str(thread, "id") != threadId || !Same(Str(thread, "cwd"), workspace))
                throw new BridgeFailure("office_user_input_identity");
            String path = Str(thread, "path");
            // A thread with no path is treated as ephemeral. It is archived when any path segment
            // is exactly "archived_sessions", for example "C:\h\archived_sessions\t.jsonl" gives
            // true.
            Boolean ephemeral = String.IsNullOrEmpty(path);
            Boolean archived = !ephemeral && Array.IndexOf(path.Split('\\', '/'), "archived_sessions") >= 0;
            Object[] turns = new Object[0];
            if (!ephemeral)
            {
                // Asks for only the newest turn (limit 1, descending) without its items. More than
                // one entry, or a missing list, means the reply cannot be trusted.
                var listing = new { threadId, limit = 1, sortDirection = "desc", itemsView = "notLoaded" };
                Object[] listed = Get(await Rpc("thread/turns/list", listing), "data") as Object[];
                if (listed == null || listed.Length > 1)
                    throw new BridgeFailure("office_user_input_unavailable");
                if (listed.Length == 1)
                {
                    Dictionary<String, Object> turn = Obj(listed[0]);
                    String turnId = Str(turn, "id");
                    String turnStatus = Str(turn, "status");
                    if (String.IsNullOrEmpty(turnId) || String.IsNullOrEmpty(turnStatus))
                        throw new BridgeFailure("office_user_input_unavailable");
                    turns = new Object[] { new { id = turnId, status = turnStatus } };
                }
            }
            // name falls back to title when the engine gives no name.
            return new
            {
                childPid = engine.Id,
                hostKey,
                thread = new { id = threadId, cwd = Str(thread, "cwd"), name = Str(thread, "name") ?? Str(thread, "title"), status = Get(thread, "status"), ephemeral, archived },
                turns
            };
        }

        private async Task<Object> PrepareOfficeWorker(String version)
        {
            // The version must look like "1.2.3-runtime." followed by 12 lowercase hex digits and
            // be at most 64 characters, otherwise the request is refused before any RPC.
            if (!initialized || closed || version == null || version.Length > 64 ||
                !Regex.IsMatch(version, @"^\d+\.\d+\.\d+-runtime\.[a-f0-9]{12}$"))
                throw new BridgeFailure("office_user_input_unavailable");
            // When another preparation is running, this call reports "connecting" at once instead
            // of waiting.
            if (!await officeWorker.WaitAsync(0))
                return new { available = true, ready = false, status = "connecting", hostKey, childPid = engine.Id };
            try
            {
                // A worker already started for the same version is reused while it is ready or
                // still connecting; any other state or version is replaced.
                if (officeWorkerThread != null && officeWorkerVersion == version)
                {
                    WorkerState ready = await OfficeWorkerState();
                    if (ready.Ready || ready.Status == "connecting")
                        return new { available = true, ready = ready.Ready, status = ready.Status, hostKey, childPid = engine.Id };
                }
                if (officeWorkerThread != null) await ReleaseOfficeWorker();
                // The worker is a fresh ephemeral thread rooted at the home folder. The reply must
                // confirm the id, cwd and ephemeral flag, or nothing is recorded.
                Dictionary<String, Object> started = await Rpc("thread/start", new { cwd = home, ephemeral = true, experimentalRawEvents = true });
                Dictionary<String, Object> thread = Obj(Get(started, "thread"));
                String threadId = Str(thread, "id");
                if (String.IsNullOrEmpty(threadId) || !Same(Str(thread, "cwd"), home) || !Object.Equals(Get(thread, "ephemeral"), true))
                    throw new BridgeFailure("office_user_input_unavailable");
                officeWorkerThread = threadId;
                officeWorkerVersion = version;
                WorkerState status = await OfficeWorkerState();
                // A new worker that is neither ready nor connecting is released at once, while its
                // status is still returned to the caller.
                if (!status.Ready && status.Status != "connecting")
                    await ReleaseOfficeWorker();
                return new { available = true, ready = status.Ready, status = status.Status, hostKey, childPid = engine.Id };
            }
            finally { officeWorker.Release(); }
        }

        private async Task<WorkerState> OfficeWorkerState()
        {
            try
            {
                // Queries one tool server by name for the worker thread, asking only for tool and
                // authentication details.
                var parameters = new { threadId = officeWorkerThread, serverName = "office_native_bridge", detail = "toolsAndAuthOnly" };
                Dictionary<String, Object> listed = await Rpc("mcpServerStatus/list", parameters);
                Object[] servers = Get(listed, "data") as Object[];
                if (servers != null) foreach (Object raw in servers)
                {
                    Dictionary<String, Object> server = Obj(raw);
                    if (Str(server, "name") == "office_native_bridge")
                        return new WorkerState(Str(server, "runtimeStatus") ?? "server-unavailable",
                            Get(Obj(Get(server, "tools")), "connection_status") != null);
                }
            }
            catch (BridgeFailure caught) { if (caught.Code != "office_user_input_rejected") throw; }
            return new WorkerState("server-unavailable");
        }

        private async Task ReleaseOfficeWorker()
        {
            try
            {
                // A rejection still clears the worker. Any other failure leaves officeWorkerThread
                // set, so the next preparation tries to release it again.
                await Rpc("thread/unsubscribe", new { threadId = officeWorkerThread });
            }
            catch (BridgeFailure caught) { if (caught.Code != "office_user_input_rejected") throw; }
            officeWorkerThread = null;
        }

        private async Task<Object> CleanThread(Dictionary<String, Object> input)
        {
            String threadId = Str(input, "threadId");
            String workspace = Str(input, "workspace");
            String method = Str(input, "method");
            // method selects the action and must be one of thread/read, thread/archive or
            // thread/delete.
            if (!initialized || closed || threadId == null ||
                !Regex.IsMatch(threadId, "^[a-zA-Z0-9_-]{1,160}$") ||
                workspace == null || !Path.IsPathRooted(workspace) ||
                (method != "thread/read" && method != "thread/archive" && method != "thread/delete"))
                throw new BridgeFailure("office_user_input_identity");
            var parameters = new { threadId, includeTurns = false };
            // Passing threadId as cleanupThreadId makes a "not found" style reply return null,
            // reported as alreadyRemoved instead of as an error.
            Dictionary<String, Object> verified = await Rpc("thread/read", parameters, threadId);
            if (verified == null) return new { childPid = engine.Id, hostKey, threadId, alreadyRemoved = true };
            Dictionary<String, Object> thread = Obj(Get(verified, "thread"));
            String cwd = Str(thread, "cwd");
            if (Str(thread, "id") != threadId || String.IsNullOrEmpty(cwd))
                throw new BridgeFailure("office_user_input_identity");
            // Non-destructive probes may reach another, pre-existing Codex instance.
            // thread/read above proved identity, and on a miss this mutating path
            // returns before attempting cleanup.
            if (method == "thread/read")
                return new { childPid = engine.Id, hostKey, threadId, thread = new { id = threadId, cwd, path = Str(thread, "path"), name = Str(thread, "name"), status = Get(thread, "status"), forkedFromId = Str(thread, "forkedFromId"), parentThreadId = Str(thread, "parentThreadId") } };
            // Only the mutating methods require the thread's cwd to match the workspace, so
            // archive or delete never touches a thread from another workspace.
            if (!Same(cwd, workspace)) throw new BridgeFailure("office_user_input_identity");
            // Use engine-native archive/delete confirmation for the thread.
            await Rpc(method, new { threadId }, threadId);
            // A delete counts as confirmed only when a follow-up read reports the thread gone; a
            // thread that is still readable gives unconfirmed.
            if (method == "thread/delete" && await Rpc("thread/read", parameters, threadId) != null)
                throw new BridgeFailure("office_user_input_unconfirmed", method);
            return new { childPid = engine.Id, hostKey, threadId, method };
        }

        private async Task<Object> Submit(Dictionary<String, Object> input)
        {
            String threadId = Str(input, "threadId");
            String workspace = Str(input, "workspace");
            String text = Str(input, "text");
            String requestId = Str(input, "requestId");
            String model = Str(input, "model");
            String effort = Str(input, "effort");
            String instructions = Str(input, "instructions");
            String expectedTurn = Str(input, "expectedTurnId");
            // Limits: thread and request ids up to 160 characters, text up to 200000, model up to
            // 512, instructions up to 1 MiB (1048576); the workspace must be rooted.
            if (!initialized || closed) throw new BridgeFailure("office_user_input_unavailable");
            if (String.IsNullOrWhiteSpace(threadId) || threadId.Length > 160 ||
                String.IsNullOrWhiteSpace(requestId) || requestId.Length > 160 ||
                String.IsNullOrWhiteSpace(text) || text.Length > 200000 ||
                String.IsNullOrWhiteSpace(workspace) || !Path.IsPathRooted(workspace) ||
                String.IsNullOrWhiteSpace(model) || model.Length > 512 ||
                (instructions != null && instructions.Length > 1048576))
                throw new BridgeFailure("office_user_input_rejected");

            // Idempotency key. The canonical hash covers the whole input, so any changed field
            // under the same key is rejected.
            String key = threadId + ":" + requestId;
            String canonical = Hash(Json().Serialize(input));
            String previous;
            if (intents.TryGetValue(key, out previous))
            {
                // Replay handling: the same payload returns the stored receipt. If the intent
                // exists without a receipt, an earlier attempt may or may not have reached the
                // engine, so it is reported unconfirmed and not resent.
                if (previous != canonical) throw new BridgeFailure("office_user_input_rejected");
                Object confirmed;
                if (receipts.TryGetValue(key, out confirmed)) return confirmed;
                throw new BridgeFailure("office_user_input_unconfirmed");
            }
            // Caps the idempotency maps at 50000 keys; new requests are rejected after that.
            if (intents.Count >= 50000) throw new BridgeFailure("office_user_input_rejected");

            Dictionary<String, Object> thread = Obj(Get(await Rpc("thread/read", new { threadId, includeTurns = false }), "thread"));
            if (Str(thread, "id") != threadId || !Same(Str(thread, "cwd"), workspace)) throw new BridgeFailure("office_user_input_identity");
            String status = Str(Obj(Get(thread, "status")), "type");
            String running = null;
            // idleOnly submissions refuse both steering and any thread whose status is neither
            // idle nor notLoaded.
            if (Object.Equals(Get(input, "idleOnly"), true) &&
                (expectedTurn != null || (status != "idle" && status != "notLoaded")))
                throw new BridgeFailure("office_user_input_turn_changed");
            if (status == "active")
            {
                // Active threads are re-read with turns to find the running turn. Zero or more
                // than one inProgress turn is reported as office_user_input_running.
                thread = Obj(Get(await Rpc("thread/read", new { threadId, includeTurns = true }), "thread"));
                if (Str(thread, "id") != threadId || !Same(Str(thread, "cwd"), workspace)) throw new BridgeFailure("office_user_input_identity");
                Object[] turns = Get(thread, "turns") as Object[];
                if (turns != null) foreach (Object raw in turns)
                {
                    Dictionary<String, Object> turn = Obj(raw);
                    if (Str(turn, "status") == "inProgress")
                    {
                        if (running != null) throw new BridgeFailure("office_user_input_running");
                        running = Str(turn, "id");
                    }
                }
                if (String.IsNullOrEmpty(running)) throw new BridgeFailure("office_user_input_running");
            }
            // An expected turn must equal the running one. For a thread that is not active,
            // running stays null, so any expectedTurnId fails here.
            if (expectedTurn != null && expectedTurn != running) throw new BridgeFailure("office_user_input_turn_changed");
            if (running == null)
            {
                // Threads with no running turn are resumed first, without turns in the reply, so
                // turn/start can then run on them.
                await Rpc("thread/resume", new { threadId, excludeTurns = true });
            }
            if (!String.IsNullOrEmpty(instructions))
            {
                // Instructions are injected as a developer message behind a fixed header line, and
                // only when their hash differs from the last injection recorded for this thread.
                String digest = Hash(instructions);
                String injected;
                if (!contexts.TryGetValue(threadId, out injected) || injected != digest)
                {
                    var parameters = new { threadId, items = new object[] { new {
                        type = "message", role = "developer", content = new object[] { new { type = "input_text", text = "[AI-Token岗位上下文更新]\n" + instructions } }
                    } } };
                    await Rpc("thread/inject_items", parameters);
                    // Updated only after a successful injection, so a failed injection is retried
                    // on the next submit.
                    contexts[threadId] = digest;
                }
            }

            Dictionary<String, Object> submitted = new Dictionary<String, Object>();
            submitted.Add("threadId", threadId);
            submitted.Add("input", new object[] { new { type = "text", text = text, text_elements = new object[0] } });
            submitted.Add("clientUserMessageId", requestId);
            submitted.Add("model", model);
            // Steering targets the running turn through expectedTurnId and drops model. effort is
            // sent only when starting a new turn.
            if (running != null)
            {
                // Failures stay fail-closed and never downgrade to a normal turn/start.
                submitted.Remove("model");
                submitted["expectedTurnId"] = running;
            }
            else if (!String.IsNullOrEmpty(effort)) submitted["effort"] = effort;

            // Cache the request before creating the result.
            intents[key] = canonical;
            // The intent is already recorded above, so a timeout or rejection here makes an
            // identical retry report unconfirmed instead of sending a second turn.
            String method = running == null ? "turn/start" : "turn/steer";
            var result = await Rpc(method, submitted);
            // turn/steer returns turnId directly, while turn/start nests it under turn.id. A steer
            // reply naming a different turn is unconfirmed.
            String turnId = running != null ? Str(result, "turnId")
                : Str(Obj(Get(result, "turn")), "id");
            if (String.IsNullOrEmpty(turnId) || (running != null && turnId != running))
                throw new BridgeFailure("office_user_input_unconfirmed", method);
            var response = new { threadId, turnId, requestId, method = "userMessage", childPid = engine.Id };
            // Stored only after confirmation; replays of the same request return this object.
            receipts[key] = response;
            return response;
        }

        public void Dispose()
        {
            // Idempotent: the first call sets closed before any cleanup, so later EngineWrite
            // calls and the listener loop stop.
            if (closed) return;
            closed = true;
            // listener is null if the pipe server never started; that exception and any file
            // deletion failure are swallowed so cleanup continues.
            try { listener.Dispose(); } catch { }
            try { File.Delete(record); } catch { }
            // Each outstanding RPC fails with unconfirmed instead of waiting out its 15 s timeout.
            foreach (TaskCompletionSource<Dictionary<String, Object>> response in pending.Values)
                response.TrySetException(new BridgeFailure("office_user_input_unconfirmed"));
            pending.Clear();
        }
    }
}

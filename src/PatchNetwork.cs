/*
 * Downloads update files and text over HTTP while sharing one connection budget, one byte-rate
 * budget and one server cooldown among all calling threads. Every transfer takes a slot from the
 * semaphore, waits out any cooldown, opens the request through Open, then streams data through
 * Read, RateLimit and, in fast mode, CheckTrickle. A 429 or 503 reply pushes cooldownTick forward
 * for all threads, and waits over a minute also set deferredTick, so later calls throw
 * PatchDeferredException until it passes. Retries are counted per logical file in a shared table,
 * so repeated calls for the same file share one budget of three attempts. DownloadRanged splits a
 * file into chunks written in parallel into one preallocated file, and falls back to a plain
 * download when the server ignores Range.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

internal sealed class PatchNetwork : IDisposable
{
    /// <summary>
    /// Fast mode starts above this connection count.
    /// </summary>
    public const int Connections = 4;
    public const int Attempts = 3;
    public const int BytesPerSecond = 4 * 1024 * 1024;
    /// <summary>
    /// Fast mode's no-data timeout per read; slow mode uses 30000 ms instead.
    /// </summary>
    private const int FastIdleMs = 8000;
    private const int FastHeadersMs = 15000;
    private const int SlowWindowMs = 10000;
    /// <summary>
    /// In fast mode each 10 s window must carry at least this many bytes; it is also the read
    /// buffer size.
    /// </summary>
    private const int SlowWindowBytes = 256 * 1024;
    private readonly HttpClient client;
    private readonly SemaphoreSlim gate;
    private readonly int connections;
    private readonly bool fast;
    private readonly Action<string> log;
    /// <summary>
    /// Allowed bytes per second, shared by every transfer of this instance.
    /// </summary>
    private readonly long rate;
    /// <summary>
    /// Guards the tick fields and the attempts table.
    /// </summary>
    private readonly object clockLock = new object();
    /// <summary>
    /// Attempts used per full path, case-insensitive, kept for the instance's lifetime.
    /// </summary>
    private readonly Dictionary<string,int> attempts = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stopwatch tick at which the next byte reservation may begin.
    /// </summary>
    private long nextByteTick;
    /// <summary>
    /// Shared cooldown end; no request starts and no reserved bytes are released before it.
    /// </summary>
    private long cooldownTick;
    /// <summary>
    /// While in the future, every entry point throws PatchDeferredException instead of waiting.
    /// </summary>
    private long deferredTick;
    /// <summary>
    /// Bumped on every Cooldown call so RateLimit knows its reservation must be recomputed.
    /// </summary>
    private long cooldownVersion;

    public PatchNetwork(Action<string> logger) : this(logger, BytesPerSecond, Connections) { }
    internal PatchNetwork(Action<string> logger, int bytesPerSecond) : this(logger, bytesPerSecond, Connections) { }
    internal PatchNetwork(Action<string> logger, long bytesPerSecond, int connectionCount)
    {
        if (bytesPerSecond <= 0) throw new ArgumentOutOfRangeException("bytesPerSecond");
        // The semaphore size, and the raised per-host connection limit in Open, both come from
        // this count.
        if (connectionCount <= 0 || connectionCount > 64) throw new ArgumentOutOfRangeException("connectionCount");
        connections = connectionCount;
        gate = new SemaphoreSlim(connectionCount, connectionCount);
        fast = connectionCount > Connections;
        rate = bytesPerSecond;
        // A null logger becomes a no-op delegate.
        log = logger ?? delegate { };
        var handler = new HttpClientHandler();
        client = new HttpClient(handler);
        // Only the per-call cancellation tokens in Open and Read bound the time, so the client's
        // own timeout is switched off.
        client.Timeout = Timeout.InfiniteTimeSpan;
        client.DefaultRequestHeaders.UserAgent.ParseAdd("AtlanticaNX-Launcher/v17");
    }

    /// <summary>
    /// Logger exceptions are swallowed so a failing logger cannot abort a transfer.
    /// </summary>
    private void Log(string text) { try { log(text); } catch { } }
    /// <summary>
    /// Returns scheme, host and path only, leaving query and fragment out of logs.
    /// </summary>
    private static string Address(string url)
    {
        try { return new Uri(url).GetLeftPart(UriPartial.Path); }
        catch { return "invalid-url"; }
    }
    /// <summary>
    /// Sleeps in slices of 1 to 250 ms until the timestamp; for example 600 ms left sleeps 250,
    /// 250, then about 100.
    /// </summary>
    private void WaitTicks(long end)
    {
        long remain;
        while ((remain = end - Stopwatch.GetTimestamp()) > 0)
            Thread.Sleep((int)Math.Min(250, Math.Max(1, remain * 1000 / Stopwatch.Frequency)));
    }
    /// <summary>
    /// Converts the remaining deferral to whole seconds rounded up, so 1.2 s left throws with 2.
    /// </summary>
    private void CheckDeferred()
    {
        long remain;
        lock (clockLock) remain = deferredTick - Stopwatch.GetTimestamp();
        if (remain > 0) throw new PatchDeferredException((int)Math.Ceiling(remain / (double)Stopwatch.Frequency));
    }
    /// <summary>
    /// Sleeps at most a quarter second between checks, so a cooldown extended by another thread, or
    /// a new deferral, is seen quickly.
    /// </summary>
    private void WaitCooldown()
    {
        for (;;)
        {
            long now, until;
            lock (clockLock)
            {
                now = Stopwatch.GetTimestamp();
                CheckDeferredLocked(now);
                until = cooldownTick;
                if (until <= now) return;
            }
            WaitTicks(Math.Min(until, now + Stopwatch.Frequency / 4));
        }
    }
    /// <summary>
    /// Caller must hold clockLock.
    /// </summary>
    private void CheckDeferredLocked(long now)
    {
        var remain = deferredTick - now;
        if (remain > 0) throw new PatchDeferredException((int)Math.Ceiling(remain / (double)Stopwatch.Frequency));
    }
    /// <summary>
    /// Returns the attempts used before this one (0, 1 or 2) and records one more; -1 means the
    /// budget of three is spent.
    /// </summary>
    private int TakeAttempt(string file)
    {
        lock (clockLock)
        {
            int used;
            attempts.TryGetValue(Path.GetFullPath(file), out used);
            if (used >= Attempts) return -1;
            attempts[Path.GetFullPath(file)] = used + 1;
            return used;
        }
    }
    /// <summary>
    /// Deferral lasts until the shared cooldown end, which Cooldown has already set from this
    /// delay.
    /// </summary>
    private void Defer(int delay)
    {
        Log("server cooldown ms=" + delay + "; no mirror retry before expiry");
        lock (clockLock) deferredTick = cooldownTick;
        throw new PatchDeferredException((int)Math.Ceiling(delay / 1000d));
    }
    /// <summary>
    /// Reserves transfer time for the bytes and blocks until the reservation starts; at 4 MiB/s a
    /// 256 KiB read reserves 62.5 ms past the previous reservation.
    /// </summary>
    private void RateLimit(int bytes)
    {
        var waited = 0L;
        var version = -1L;
        for (;;)
        {
            long now, until;
            lock (clockLock)
            {
                now = Stopwatch.GetTimestamp();
                CheckDeferredLocked(now);
                // A cooldown raised after reservation moves nextByteTick, so the reservation is
                // recomputed to start no earlier than the new cooldown end.
                if (version != cooldownVersion)
                {
                    waited = Math.Max(Math.Max(now, cooldownTick), nextByteTick);
                    nextByteTick = waited + (long)Math.Ceiling(bytes * (double)Stopwatch.Frequency / rate);
                    version = cooldownVersion;
                }
                until = Math.Max(waited, cooldownTick);
                if (until <= now) return;
            }
            WaitTicks(Math.Min(until, now + Stopwatch.Frequency / 4));
        }
    }
    private void Cooldown(int milliseconds)
    {
        lock (clockLock)
        {
            // Never shortens an existing cooldown; multiplying before dividing keeps millisecond
            // precision in ticks.
            cooldownTick = Math.Max(cooldownTick, Stopwatch.GetTimestamp() + milliseconds * Stopwatch.Frequency / 1000);
            nextByteTick = Math.Max(nextByteTick, cooldownTick);
            cooldownVersion++;
            // Cooldowns over a minute also defer every entry point until they end.
            if (milliseconds > 60000) deferredTick = Math.Max(deferredTick, cooldownTick);
        }
    }
    /// <summary>
    /// Reads Retry-After as either a delay or an absolute date; the result is never below the
    /// fallback, so a past date still yields the fallback.
    /// </summary>
    private static int RetryWait(HttpResponseMessage response, int fallback)
    {
        var retry = response.Headers.RetryAfter;
        if (retry == null) return fallback;
        double value = retry.Delta.HasValue ? retry.Delta.Value.TotalMilliseconds :
            retry.Date.HasValue ? (retry.Date.Value - DateTimeOffset.UtcNow).TotalMilliseconds : fallback;
        return (int)Math.Min(int.MaxValue, Math.Max(fallback, Math.Ceiling(value)));
    }
    private HttpResponseMessage Open(string url, int timeout) { return Open(url, timeout, -1, -1); }
    /// <summary>
    /// Both range bounds are inclusive; a negative start sends no Range header.
    /// </summary>
    private HttpResponseMessage Open(string url, int timeout, long from, long to)
    {
        var uri = new Uri(url);
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Unsupported update address.");
        var point = ServicePointManager.FindServicePoint(uri);
        // Raises the per-host limit to the connection count so the parallel slots are not held
        // back to fewer sockets.
        if (point.ConnectionLimit < connections) point.ConnectionLimit = connections;
        CancellationTokenSource cancel = null;
        Task<HttpResponseMessage> sending = null;
        try
        {
            // Honour 429/503 cooldown across every thread, not per strand.
            while (sending == null)
            {
                long now, until;
                // Checking the cooldown and starting the send under one lock means no request can
                // start after another thread has just raised a cooldown.
                lock (clockLock)
                {
                    now = Stopwatch.GetTimestamp();
                    CheckDeferredLocked(now);
                    until = cooldownTick;
                    if (until <= now)
                    {
                        // The token bounds only the wait for response headers, because the request
                        // completes at headers; body reads are bounded in Read.
                        cancel = new CancellationTokenSource(timeout);
                        var request = new HttpRequestMessage(HttpMethod.Get, uri);
                        if (from >= 0) request.Headers.Range = new RangeHeaderValue(from, to);
                        sending = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                    }
                }
                if (sending == null) WaitTicks(Math.Min(until, now + Stopwatch.Frequency / 4));
            }
            return sending.GetAwaiter().GetResult();
        }
        finally { if (cancel != null) cancel.Dispose(); }
    }
    /// <summary>
    /// Returns the byte count read, 0 at end of stream, and wraps timeouts and I/O failures as
    /// PatchTransportException so callers treat them as retryable.
    /// </summary>
    private int Read(Stream stream, byte[] buffer)
    {
        // This is the no-bytes timeout, not a per-copy timeout.
        var milliseconds = fast ? FastIdleMs : 30000;
        Task<int> reading = null;
        try
        {
            // Three guards are set: the stream's own timeout, the token, and the Wait below.
            if (stream.CanTimeout) stream.ReadTimeout = milliseconds;
            using (var cancel = new CancellationTokenSource(milliseconds))
            {
                reading = stream.ReadAsync(buffer, 0, buffer.Length, cancel.Token);
                // Disposing the stream is what unblocks a read that ignores both the timeout and
                // the token.
                if (!reading.Wait(milliseconds))
                {
                    // Some HttpClient streams do not honour ReadTimeout.
                    // Close only this attempt.
                    try { stream.Dispose(); } catch { }
                    // Bound the recovery wait.
                    try { reading.Wait(5000); } catch { }
                    throw new PatchTransportException(new IOException("No data for " + milliseconds + " ms."));
                }
                return reading.GetAwaiter().GetResult();
            }
        }
        catch (AggregateException ex)
        {
            // Wait wraps the read's failure, so the inner exception is passed on instead.
            throw new PatchTransportException(ex.InnerException ?? ex);
        }
        catch (Exception ex)
        {
            if (ex is IOException || ex is TaskCanceledException || ex is ObjectDisposedException)
                throw new PatchTransportException(ex);
            throw;
        }
    }
    /// <summary>
    /// Fast mode only; the window resets only once 10 s have passed with enough bytes, for example
    /// 200 KiB in 10 s throws while 300 KiB starts a new window.
    /// </summary>
    private void CheckTrickle(ref long windowStart, ref long windowBytes, int count)
    {
        if (!fast) return;
        windowBytes += count;
        var now = Stopwatch.GetTimestamp();
        if (now - windowStart < SlowWindowMs * Stopwatch.Frequency / 1000) return;
        if (windowBytes < SlowWindowBytes)
            throw new PatchTransportException(new IOException("Connection too slow: " + windowBytes + " bytes in " + SlowWindowMs + " ms."));
        windowStart = now;
        windowBytes = 0;
    }
    /// <summary>
    /// Slow mode turns the delay (2 s first, 5 s later) into a cooldown shared by all threads; fast
    /// mode sleeps only this thread 500 or 1500 ms, then still honours any shared cooldown.
    /// </summary>
    private void Backoff(int delay, int attempt)
    {
        if (!fast) { Cooldown(delay); WaitCooldown(); return; }
        Thread.Sleep(attempt == 0 ? 500 : 1500);
        WaitCooldown();
    }
    /// <summary>
    /// Fast mode ignores the caller's limit and always allows three; slow mode takes the smaller of
    /// the two.
    /// </summary>
    private int AttemptsFor(int attemptsHere) { return fast ? Attempts : Math.Min(Attempts, attemptsHere); }
    public bool Download(string url, string temporary, long expected, Action<long> progress)
    {
        return Download(url, temporary, expected, progress, Attempts);
    }
    public bool Download(string url, string temporary, long expected, Action<long> progress, int attemptsHere)
    {
        return Download(url, temporary, expected, progress, attemptsHere, temporary);
    }
    /// <summary>
    /// Returns true only when exactly the expected byte count was written; false means the attempts
    /// ran out or the server refused. Deferrals and unlisted exceptions propagate.
    /// </summary>
    public bool Download(string url, string temporary, long expected, Action<long> progress, int attemptsHere, string logicalFile)
    {
        if (expected < 0) throw new ArgumentOutOfRangeException("expected");
        for (var tries = 0; tries < AttemptsFor(attemptsHere); tries++)
        {
            CheckDeferred();
            var attempt = TakeAttempt(logicalFile);
            if (attempt < 0) return false;
            // Repeated each try because the finally block deletes the file and the next try must
            // create it again.
            temporary = LauncherPaths.CheckAbsolute(temporary);
            FileStream output = null; var reported = 0L; var busy = false; var created = false;
            var delay = attempt == 0 ? 2000 : 5000;
            gate.Wait();
            try
            {
                // CreateNew fails if the file exists; that IOException is not in the catch list,
                // so it propagates and the existing file is kept.
                output = CreateBuffered(temporary, FileMode.CreateNew);
                created = true;
                WaitCooldown();
                using (var response = Open(url, fast ? FastHeadersMs : 30000))
                {
                    var code = (int)response.StatusCode;
                    // The cooldown applies to every thread; over a minute, Defer throws and the
                    // finally block still releases the slot and removes the file.
                    if (code == 429 || code == 503)
                    {
                        delay = RetryWait(response, delay);
                        Cooldown(delay);
                        if (delay > 60000) Defer(delay);
                        busy = true; Log("HTTP " + code + " retry-after-ms=" + delay + " " + Address(url));
                    }
                    else if (code == 200)
                    {
                        var length = response.Content.Headers.ContentLength;
                        // A length header that disagrees with the index fails the attempt before
                        // any body is read.
                        if (length.HasValue && length.Value != expected)
                            throw new InvalidDataException("Update part length differs from the index.");
                        using (var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                        {
                            var buffer = new byte[SlowWindowBytes]; int n;
                            var trickleWindowStart = Stopwatch.GetTimestamp();
                            long trickleWindowBytes = 0;
                            while ((n = Read(stream, buffer)) > 0)
                            {
                                // Checked before writing so the file never grows past the indexed
                                // length.
                                if (reported + n > expected) throw new InvalidDataException("Update part exceeds its indexed length.");
                                RateLimit(n);
                                output.Write(buffer, 0, n);
                                reported += n;
                                // The final read is exempt from the trickle check, as a short tail
                                // is not a stall.
                                if (reported < expected) CheckTrickle(ref trickleWindowStart, ref trickleWindowBytes, n);
                                // Progress is reported per write; on failure the finally block
                                // reports the negative total so the caller's sum rolls back.
                                if (progress != null) progress(n);
                            }
                            output.Flush(true);
                        }
                        if (reported != expected) throw new InvalidDataException("Update part ended before its indexed length.");
                        // Clearing created keeps the finally block from deleting the finished file
                        // or taking back its progress.
                        output.Dispose(); output = null; created = false;
                        return true;
                    }
                    else
                    {
                        // Stops on other client errors while retrying 408 and 5xx.
                        busy = code >= 500 || code == 408;
                        Log("HTTP " + code + " " + Address(url));
                        if (!busy) return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Other exceptions propagate without a retry.
                if (!(ex is HttpRequestException) && !(ex is TaskCanceledException) && !(ex is PatchTransportException) && !(ex is InvalidDataException)) throw;
                busy = true; Log("attempt=" + (attempt + 1) + " " + Address(url) + " " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                try { if (output != null) output.Dispose(); }
                finally
                {
                    gate.Release();
                    // Rolls back progress only for a file this attempt created and then gave up.
                    if (created && reported > 0 && progress != null) progress(-reported);
                    if (created) { try { LauncherPaths.CheckAbsolute(temporary); File.Delete(temporary); } catch { } }
                }
            }
            if (!busy) return false;
            // Stops when this call's tries or the file's shared three-attempt budget runs out;
            // slow mode leaves a cooldown so the next file does not hit the server at once.
            if (tries + 1 == AttemptsFor(attemptsHere) || attempt + 1 == Attempts) { if (!fast) Cooldown(delay); return false; }
            Backoff(delay, attempt);
        }
        return false;
    }
    /// <summary>
    /// CreateNew opens exclusively; Open shares read and write so parallel chunk writers can hold
    /// the same file.
    /// </summary>
    private static FileStream CreateBuffered(string path, FileMode mode)
    {
        path = LauncherPaths.CheckAbsolute(path);
        return new FileStream(path, mode, FileAccess.Write,
            mode == FileMode.CreateNew ? FileShare.None : FileShare.ReadWrite, 1024 * 1024);
    }
    public bool DownloadRanged(string url, string temporary, long expected, Action<long> progress, int attemptsHere, string logicalFile, long chunk, int parallel)
    {
        // Needs at least two chunks and two threads; otherwise the plain path is used.
        if (chunk <= 0 || expected <= chunk || parallel <= 1)
            return Download(url, temporary, expected, progress, attemptsHere, logicalFile);
        CheckDeferred();
        temporary = LauncherPaths.CheckAbsolute(temporary);
        // Ceiling division: 10 MiB with 4 MiB chunks gives 3 chunks, the last being 2 MiB.
        int chunks = (int)((expected + chunk - 1) / chunk);
        int next = -1, failed = 0, noRange = 0;
        long kept = 0;
        Exception fatal = null;
        object fatalLock = new object();
        // Preallocating the full length lets each chunk open the existing file and write at its
        // own offset.
        using (var file = CreateBuffered(temporary, FileMode.CreateNew))
            file.SetLength(expected);
        var ok = false;
        try
        {
            // Workers claim chunk indices from a shared counter starting at -1, so the first claim
            // is 0 and each index goes to one thread.
            var threads = new List<Thread>(); ThreadStart work = delegate
            {
                try
                {
                    while (Interlocked.CompareExchange(ref failed, 0, 0) == 0)
                    {
                        int index = Interlocked.Increment(ref next);
                        if (index >= chunks) break;
                        long start = index * chunk;
                        long length = Math.Min(chunk, expected - start);
                        // Each chunk has its own attempt budget under the logical name with its
                        // index appended.
                        int ranged = Chunk(url, temporary, start, length, progress, attemptsHere, logicalFile + "#" + index);
                        if (ranged == 0) Interlocked.Add(ref kept, length);
                        if (ranged == 2) Interlocked.Exchange(ref noRange, 1);
                        // Any failure stops all threads from claiming new chunks; chunks already
                        // in progress still finish.
                        if (ranged != 0) { Interlocked.Exchange(ref failed, 1); break; }
                    }
                }
                catch (Exception ex)
                {
                    // Only the first unexpected exception is kept and rethrown after all threads
                    // join.
                    lock (fatalLock) { if (fatal == null) fatal = ex; }
                    Interlocked.Exchange(ref failed, 1);
                }
            };
            // No more threads than chunks.
            for (int i = 0; i < Math.Min(parallel, chunks); i++)
            {
                Thread thread = new Thread(work);
                thread.IsBackground = true;
                threads.Add(thread); thread.Start();
            }
            foreach (var thread in threads) thread.Join();
            if (fatal != null) throw fatal;
            if (failed == 0)
            {
                // Reopening exclusively confirms no writer is still open, then checks the length
                // and flushes to disk.
                using (var output = new FileStream(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    if (output.Length != expected) throw new InvalidDataException("Update part length differs from the index.");
                    output.Flush(true);
                }
                ok = true; return true;
            }
        }
        finally { if (!ok) { if (kept > 0 && progress != null) progress(-kept); try { File.Delete(temporary); } catch { } } }
        // The partial file has already been deleted by the finally block, and the progress of its
        // finished chunks taken back, so the plain download can create it new.
        if (noRange != 0) { Log("range not honoured, plain download " + Address(url)); return Download(url, temporary, expected, progress, attemptsHere, logicalFile); }
        return false;
    }
    /// <summary>
    /// Returns 0 when the range was written, 1 when it failed, and 2 when the server answered 200
    /// and so ignored Range.
    /// </summary>
    private int Chunk(string url, string temporary, long from, long length, Action<long> progress, int attemptsHere, string logicalFile)
    {
        for (int tries = 0; tries < AttemptsFor(attemptsHere); tries++)
        {
            CheckDeferred();
            int attempt = TakeAttempt(logicalFile);
            if (attempt < 0) return 1;
            long reported = 0; bool busy = false, complete = false;
            int delay = attempt == 0 ? 2000 : 5000;
            gate.Wait();
            try
            {
                WaitCooldown();
                using (var response = Open(url, fast ? FastHeadersMs : 30000, from, from + length - 1))
                {
                    int code = (int)response.StatusCode;
                    if (code == 429 || code == 503)
                    { delay = RetryWait(response, delay); Cooldown(delay); if (delay > 60000) Defer(delay); busy = true; Log("HTTP " + code + " retry-after-ms=" + delay + " " + Address(url)); }
                    else if (code == 200) { Log("HTTP 200 to a range request " + Address(url)); return 2; }
                    else if (code == 206)
                    {
                        var content = response.Content.Headers.ContentRange;
                        // The server must return exactly the requested inclusive range, or the
                        // attempt fails.
                        if (content == null || !content.From.HasValue || content.From.Value != from ||
                            !content.To.HasValue || content.To.Value != from + length - 1)
                            throw new InvalidDataException("Update range differs from the request.");
                        using (var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                        using (var output = CreateBuffered(temporary, FileMode.Open))
                        {
                            output.Seek(from, SeekOrigin.Begin); var buffer = new byte[SlowWindowBytes]; int n;
                            var trickleWindowStart = Stopwatch.GetTimestamp();
                            long trickleWindowBytes = 0;
                            while ((n = Read(stream, buffer)) > 0)
                            {
                                if (reported + n > length) throw new InvalidDataException("Update range exceeds its length.");
                                RateLimit(n); output.Write(buffer, 0, n); reported += n;
                                if (reported < length) CheckTrickle(ref trickleWindowStart, ref trickleWindowBytes, n);
                                if (progress != null) progress(n);
                            }
                            output.Flush();
                        }
                        if (reported != length) throw new InvalidDataException("Update range ended early.");
                        complete = true; return 0;
                    }
                    else { busy = code >= 500 || code == 408; Log("HTTP " + code + " " + Address(url)); if (!busy) return 1; }
                }
            }
            catch (Exception ex)
            {
                // Unlike Download, IOException is retried here, since opening the shared file can
                // fail as well.
                if (!(ex is HttpRequestException) && !(ex is TaskCanceledException) && !(ex is PatchTransportException) && !(ex is InvalidDataException) && !(ex is IOException)) throw;
                busy = true; Log("attempt=" + (attempt + 1) + " " + Address(url) + " range " + from + " " + ex.GetType().Name + ": " + ex.Message);
            }
            finally { gate.Release(); if (!complete && reported != 0 && progress != null) progress(-reported); }
            if (!busy) return 1;
            if (tries + 1 == AttemptsFor(attemptsHere) || attempt + 1 == Attempts) { if (!fast) Cooldown(delay); return 1; }
            Backoff(delay, attempt);
        }
        return 1;
    }
    /// <summary>
    /// Returns the HTTP status with the body set only on 200, or -1 on any failure other than a
    /// deferral, which propagates.
    /// </summary>
    public int GetText(string url, int timeout, out string body)
    {
        body = null;
        gate.Wait();
        try
        {
            WaitCooldown();
            using (var response = Open(url, timeout))
            {
                int code = (int)response.StatusCode;
                if (code == 429 || code == 503)
                { int wait = RetryWait(response, 2000); Cooldown(wait); if (wait > 60000) Defer(wait); }
                if (code != 200) return code;
                using (var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (var memory = new MemoryStream()) {
                    // Bound the size of downloaded text.
                    var buffer = new byte[65536]; int n;
                    while ((n = Read(stream, buffer)) > 0) {
                        // Text bodies are limited to 16 MiB.
                        if (memory.Length + n > 16 * 1024 * 1024) throw new InvalidDataException("Update text is too large.");
                        RateLimit(n); memory.Write(buffer, 0, n);
                    }
                    // A leading byte-order mark left after UTF-8 decoding is removed.
                    body = System.Text.Encoding.UTF8.GetString(memory.ToArray()).TrimStart('\uFEFF');
                    return code;
                }
            }
        }
        catch (PatchDeferredException) { throw; }
        catch (Exception ex) { Log("metadata " + Address(url) + " " + ex.GetType().Name); return -1; }
        finally { gate.Release(); }
    }
    public void Dispose()
    {
        client.Dispose(); gate.Dispose();
    }
}

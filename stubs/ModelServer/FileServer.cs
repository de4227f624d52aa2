// Stand-in for the model hub (which this machine cannot reach): serves the files of one folder
// over HTTP on 127.0.0.1, honouring "Range: bytes=N-" / "bytes=N-M" requests with 206 so an
// interrupted download can resume. A request path is looked up as a path under the folder, then
// by its last segment alone, so ".../resolve/main/<file>" finds "<folder>/<file>".
using System.Net;

namespace ModelServer;

/// <summary>
/// Unlike the Hugging Face hub, which is reached over HTTPS and tells files apart by repository and
/// revision, this server answers plain HTTP on the loopback address only, and when the full path
/// has no match it finds a file by its name alone, so every repository asking for the same file
/// name gets the same bytes.
/// </summary>
public sealed class FileServer : IDisposable
{
    private readonly string _folder;
    private readonly HttpListener _listener = new();

    public FileServer(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            _ = Task.Run(() => Serve(context));
        }
    }

    private async Task Serve(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        try
        {
            string? path = Resolve(context.Request.Url!.AbsolutePath);
            if (path is null)
            {
                response.StatusCode = 404;
                return;
            }

            await using FileStream file = File.OpenRead(path);
            long length = file.Length, start = 0, end = length - 1;
            string? range = context.Request.Headers["Range"];
            if (range is not null && range.StartsWith("bytes=", StringComparison.Ordinal))
            {
                string[] parts = range["bytes=".Length..].Split('-');
                start = long.Parse(parts[0]);
                if (parts.Length > 1 && parts[1].Length > 0)
                {
                    end = Math.Min(long.Parse(parts[1]), length - 1);
                }

                if (start >= length || start > end)
                {
                    response.StatusCode = 416;
                    response.Headers["Content-Range"] = $"bytes */{length}";
                    return;
                }

                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {start}-{end}/{length}";
            }

            response.Headers["Accept-Ranges"] = "bytes";
            response.ContentLength64 = end - start + 1;
            file.Seek(start, SeekOrigin.Begin);
            byte[] buffer = new byte[1 << 16];
            long left = end - start + 1;
            while (left > 0)
            {
                int read = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)));
                if (read == 0)
                {
                    break;
                }

                await response.OutputStream.WriteAsync(buffer.AsMemory(0, read));
                left -= read;
            }
        }
        catch (Exception e) when (e is IOException or HttpListenerException or FormatException)
        {
            // The client went away or sent a malformed range: drop this request.
        }
        finally
        {
            try
            {
                response.Close();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
            }
        }
    }

    private string? Resolve(string urlPath)
    {
        string relative = Uri.UnescapeDataString(urlPath).TrimStart('/');
        string full = Path.GetFullPath(Path.Combine(_folder, relative));
        if (full.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full))
        {
            return full;
        }

        string byName = Path.Combine(_folder, Path.GetFileName(relative));
        return Path.GetFileName(relative).Length > 0 && File.Exists(byName) ? byName : null;
    }
}

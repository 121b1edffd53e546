// A stand-in for the vendor's server, so that the installer can be tried on this machine. Its licence
// check refuses every key and never hands out a link; it serves the files of a folder, with ranges.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

static class VendorServer
{
    static string folder;
    static long pace;   // bytes per second on each connection; 0 for as fast as it goes

    static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: VendorServer PORT FOLDER [BYTES_PER_SECOND]");
            Environment.Exit(2);
        }
        folder = args[1];
        if (args.Length > 2) pace = long.Parse(args[2]);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/, serving " + Path.GetFullPath(folder));
        for (;;)
        {
            var c = listener.GetContext();
            ThreadPool.QueueUserWorkItem(delegate { Answer(c); });
        }
    }

    static void Answer(HttpListenerContext c)
    {
        var req = c.Request;
        var res = c.Response;
        string path = req.Url.AbsolutePath, end = "";
        try
        {
            if (req.HttpMethod == "POST" && path == "/download/premium")
            {
                new StreamReader(req.InputStream).ReadToEnd();
                res.StatusCode = 302;
                res.AddHeader("Location", "/notebook");
            }
            else if (req.HttpMethod == "GET" && path.StartsWith("/download/file/"))
                Send(req, res, Uri.UnescapeDataString(path.Substring(15)));
            else res.StatusCode = 404;
            res.Close();
        }
        catch (Exception e)
        {
            end = " (" + e.Message + ")";
            try { res.Abort(); } catch { }
        }
        Console.WriteLine(req.HttpMethod + " " + path + " " + (req.Headers["Range"] ?? "") + " " + res.StatusCode + end);
    }

    static void Send(HttpListenerRequest req, HttpListenerResponse res, string name)
    {
        string file = Path.Combine(folder, name);
        if (name == "" || Path.GetFileName(name) != name || !File.Exists(file)) { res.StatusCode = 404; return; }
        using (var input = File.OpenRead(file))
        {
            string sha;
            using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
            string etag = "\"" + sha.Substring(0, 16) + "\"";
            long size = input.Length, from = 0, to = size - 1;
            res.AddHeader("ETag", etag);
            res.AddHeader("X-Content-SHA256", sha);
            string range = req.Headers["Range"], ifRange = req.Headers["If-Range"];
            if (range != null && range.StartsWith("bytes=") && (ifRange == null || ifRange == etag))
            {
                string[] ends = range.Substring(6).Split('-');
                from = long.Parse(ends[0]);
                if (ends[1] != "") to = Math.Min(to, long.Parse(ends[1]));
                if (from >= size)
                {
                    res.StatusCode = 416;
                    res.AddHeader("Content-Range", "bytes */" + size);
                    return;
                }
                res.StatusCode = 206;
                res.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + size);
            }
            res.ContentLength64 = to - from + 1;
            input.Position = from;
            byte[] buffer = new byte[16 * 1024];
            for (long left = to - from + 1; left > 0; )
            {
                int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (n <= 0) throw new IOException("the file got shorter");
                res.OutputStream.Write(buffer, 0, n);
                left -= n;
                if (pace > 0) Thread.Sleep((int)(n * 1000 / pace));
            }
        }
    }
}

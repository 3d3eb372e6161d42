// Stand-in for the LEGO Universe update server at updates.example and its CDN, for runs and tests here.
// Usage: mono UpdateServer.exe VERSIONS_DIR PREFIX (e.g. http://127.0.0.1:8000/); serves until stopped.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

namespace UpdateServer
{
    class UpdateServer
    {
        static void Main(string[] args)
        {
            string versionsDir = args[0];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[1]);
            listener.Start();
            Console.WriteLine("Serving " + versionsDir + " on " + args[1]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(versionsDir, context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error answering: " + ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Answer(string versionsDir, HttpListenerRequest request, HttpListenerResponse response)
        {
            string get = request.QueryString["get"];
            if (get == "CheckLatestVersion")
            {
                int latest = Directory.GetDirectories(versionsDir)
                    .Select(dir => int.TryParse(Path.GetFileName(dir), out int n) ? n : int.MinValue)
                    .Max();
                byte[] body = Encoding.UTF8.GetBytes(latest.ToString());
                response.OutputStream.Write(body, 0, body.Length);
            }
            else if (get == "DownloadVersion" && int.TryParse(request.QueryString["id"], out int id)
                && Directory.Exists(Path.Combine(versionsDir, id.ToString())))
            {
                string versionDir = Path.Combine(versionsDir, id.ToString());
                MemoryStream zip = new MemoryStream();
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    foreach (string file in Directory.GetFiles(versionDir, "*", SearchOption.AllDirectories))
                    {
                        string entryName = file.Substring(versionDir.Length + 1).Replace('\\', '/');
                        using (Stream entry = archive.CreateEntry(entryName).Open())
                        using (Stream source = File.OpenRead(file))
                        {
                            source.CopyTo(entry);
                        }
                    }
                }
                response.ContentType = "application/zip";
                response.ContentLength64 = zip.Length;
                zip.WriteTo(response.OutputStream);
            }
            else
            {
                response.StatusCode = 404;
            }
        }
    }
}

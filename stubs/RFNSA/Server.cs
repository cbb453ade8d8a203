// Stand-in for the RFNSA web API (the real server can't be had here): a small HttpListener server on a loopback URL. It
// accepts one API key and secret, checks X-API-KEY and X-SIGN (the HMAC-SHA256 of key + X-TIMESTAMP keyed with the
// secret) on every request and answers 401 with a JSON error when either is wrong. A POST is a login, answered with what
// it checked; a PUT is a report upload (multipart: file, template_version, rfmap_version, nad_version, comment): the file
// is kept in the uploads folder and the answer names it, its size and the fields as received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RFNSA
{
    /// <summary>
    /// The RFNSA stand-in server
    /// </summary>
    public static class Server
    {
        static int Main(string[] args)
        {
            if(args.Length < 4)
            {
                Console.Error.WriteLine("usage: RFNSA.exe <loopback URL, e.g. http://127.0.0.1:8085/> <API key> <API secret> <uploads folder>");
                return 2;
            }

            Start(args[0], args[1], args[2], args[3]);
            Console.WriteLine("RFNSA stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Starts answering on the URL; stop the listener to end
        /// </summary>
        public static HttpListener Start(string URL, string APIKey, string APISecret, string UploadFolder)
        {
            var Listener = new HttpListener();
            Listener.Prefixes.Add(URL.EndsWith("/") ? URL : URL + "/");
            Listener.Start();
            Directory.CreateDirectory(UploadFolder);

            Task.Run(async () =>
            {
                while(Listener.IsListening)
                {
                    HttpListenerContext Context;
                    try
                    {
                        Context = await Listener.GetContextAsync();
                    }
                    catch(Exception)
                    {
                        return;
                    }
                    await Answer(Context, APIKey, APISecret, UploadFolder);
                }
            });

            return Listener;
        }

        static async Task Answer(HttpListenerContext Context, string APIKey, string APISecret, string UploadFolder)
        {
            HttpListenerRequest Request = Context.Request;
            string TimeStamp = Request.Headers["X-TIMESTAMP"];
            object Answer;

            if(Request.Headers["X-API-KEY"] != APIKey || TimeStamp == null || Request.Headers["X-SIGN"] != Sign(APISecret, APIKey + TimeStamp))
            {
                Context.Response.StatusCode = 401;
                Answer = new { error = "Invalid API key or signature" };
            }
            else if(Request.HttpMethod == "POST")
                Answer = new { api_key = APIKey, timestamp = TimeStamp, logged_in = true };
            else if(Request.HttpMethod == "PUT")
                Answer = await Upload(Request, UploadFolder);
            else
            {
                Context.Response.StatusCode = 405;
                Answer = new { error = "Only POST (login) and PUT (upload) are served" };
            }

            byte[] Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Answer));
            Context.Response.ContentType = "application/json";
            Context.Response.ContentLength64 = Body.Length;
            await Context.Response.OutputStream.WriteAsync(Body, 0, Body.Length);
            Context.Response.Close();
        }

        static async Task<object> Upload(HttpListenerRequest Request, string UploadFolder)
        {
            var Content = new StreamContent(Request.InputStream);
            Content.Headers.ContentType = MediaTypeHeaderValue.Parse(Request.ContentType);
            var Fields = new Dictionary<string, object>();

            foreach(HttpContent Part in (await Content.ReadAsMultipartAsync()).Contents)
            {
                string Name = Part.Headers.ContentDisposition.Name.Trim('"');
                if(Part.Headers.ContentDisposition.FileName == null)
                {
                    Fields[Name] = await Part.ReadAsStringAsync();
                    continue;
                }
                string FileName = Path.GetFileName(Part.Headers.ContentDisposition.FileName.Trim('"'));
                byte[] Bytes = await Part.ReadAsByteArrayAsync();
                File.WriteAllBytes(Path.Combine(UploadFolder, FileName), Bytes);
                Fields[Name] = FileName;
                Fields["size"] = Bytes.Length;
            }

            return Fields;
        }

        static string Sign(string Secret, string Text)
        {
            using(var HMAC = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
                return string.Concat(HMAC.ComputeHash(Encoding.UTF8.GetBytes(Text)).Select(b => b.ToString("x2")));
        }
    }
}

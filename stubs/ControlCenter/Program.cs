// Stand-in for the Control Center web service: a working replacement of its storelist.php,
// which answers the installer's request for a store's configuration from a data file.
// Usage: mono ControlCenter.exe http://localhost:8085/ stores.json
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using AlohaWindowsService;

namespace ControlCenter
{
    class Program
    {
        static void Main(string[] args)
        {
            var serializer = new DataContractJsonSerializer(typeof(Stores));
            Stores data;
            using (var file = File.OpenRead(args[1]))
            {
                data = (Stores)serializer.ReadObject(file);
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Control Center stand-in listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                var query = context.Request.QueryString;
                var answer = new Stores();
                Console.WriteLine(context.Request.Url.PathAndQuery);
                if (context.Request.Url.AbsolutePath != "/storelist.php")
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                if (query["password"] != data.password)
                {
                    // The installer decrypts this and asks again with it.
                    answer.store = new List<Store>();
                    answer.password = Encrypt(data.password);
                }
                else
                {
                    answer.store = data.store.Where(s => s.StoreNumber == query["storeid"]).ToList();
                }
                context.Response.ContentType = "application/json; charset=utf-8";
                serializer.WriteObject(context.Response.OutputStream, answer);
                context.Response.Close();
            }
        }

        // The counterpart of the installer's DecryptDES: DES, ECB, zero padding, the same key.
        static string Encrypt(string text)
        {
            var des = new DESCryptoServiceProvider();
            des.Key = Encoding.UTF8.GetBytes("CHANGEME");
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.Zeros;
            byte[] plain = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
        }
    }
}

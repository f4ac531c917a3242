// Stand-in for the LSM web service, which cannot be had here: a small working replacement bound to
// 127.0.0.1. It answers the five requests that CableTracksComms posts to one URL (all senders,
// sender information, locator information, file upload, process status) from an accounts file, and
// keeps the uploads it receives in memory. Start it with: lsm-service <port> [accounts file]
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace LsmService
{
    public class Service
    {
        // The response numbers that the client's ResponseCodeUtils maps.
        private const int Ok = 0, InvalidRequest = 1, DataAlreadyUploaded = 2, StartCodeUnknown = 10,
            StartCodeBlocked = 11, NoDeviceFound = 12, SenderNotFound = 13, InvalidProcessID = 20, UnknownError = 100;

        private class Upload
        {
            public int ID;
            public string StartCode, Serial, UserName, UserDepartment, FileName, Content;
            public DateTime Time;
        }

        private static readonly Encoding latin1 = Encoding.GetEncoding(28591);
        private readonly JArray accounts;
        private readonly List<Upload> uploads = new List<Upload>();
        private readonly HttpListener listener = new HttpListener();

        public Service(string accountsFile)
        {
            accounts = (JArray)JObject.Parse(File.ReadAllText(accountsFile))["Accounts"];
        }

        public void Start(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: lsm-service <port> [accounts file]");
                return 1;
            }
            string accountsFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json");
            new Service(accountsFile).Start(port);
            Console.WriteLine("LSM stand-in listening on http://127.0.0.1:{0}/", port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Requests are answered one at a time, so the upload list needs no lock.
        /// </summary>
        private void serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                JObject reply;
                try
                {
                    reply = answer(readForm(context.Request));
                }
                catch (Exception)
                {
                    reply = result(UnknownError);
                }
                byte[] body = Encoding.UTF8.GetBytes(reply.ToString());
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Reads a url-encoded form, or the multipart body as CableTracksComms writes it: every part
        /// starts with CRLF, "--boundary", CRLF; a header may go on in a folded line; the file part
        /// ends at a plain boundary line with no closing "--".
        /// </summary>
        private static Dictionary<string, string> readForm(HttpListenerRequest request)
        {
            byte[] body;
            using (MemoryStream buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            Dictionary<string, string> form = new Dictionary<string, string>();
            Match boundary = Regex.Match(request.ContentType ?? "", "multipart/form-data; boundary=(.+)$");
            if (!boundary.Success)
            {
                foreach (string pair in Encoding.ASCII.GetString(body).Split('&'))
                {
                    string[] nameValue = pair.Split(new[] { '=' }, 2);
                    if (nameValue.Length == 2)
                        form[WebUtility.UrlDecode(nameValue[0])] = WebUtility.UrlDecode(nameValue[1]);
                }
                return form;
            }
            foreach (string part in latin1.GetString(body).Split(new[] { "\r\n--" + boundary.Groups[1].Value + "\r\n" }, StringSplitOptions.None))
            {
                int headersEnd = part.IndexOf("\r\n\r\n");
                Match name = Regex.Match(part.Substring(0, Math.Max(headersEnd, 0)), "name=\"([^\"]*)\"(; filename=\"([^\"]*)\")?");
                if (headersEnd < 0 || !name.Success)
                    continue;
                form[name.Groups[1].Value] = Encoding.UTF8.GetString(latin1.GetBytes(part.Substring(headersEnd + 4)));
                if (name.Groups[3].Success)
                    form["FileName"] = name.Groups[3].Value;
            }
            return form;
        }

        private static string field(Dictionary<string, string> form, string name)
        {
            string value;
            return form.TryGetValue(name, out value) ? value : "";
        }

        private static JObject result(int responseCode, params JProperty[] properties)
        {
            JObject reply = new JObject(new JProperty("ResponseCode", responseCode));
            foreach (JProperty property in properties)
                reply.Add(property);
            return reply;
        }

        /// <summary>
        /// The request is told by its fields: ProcessID asks for a status; without a sender it asks
        /// for all senders; with a file it is an upload; with a serial it asks for locators.
        /// </summary>
        private JObject answer(Dictionary<string, string> form)
        {
            string startCode = field(form, "StartCode");
            if (field(form, "ApplicationID") == "")
                return result(InvalidRequest);
            JObject account = accounts.Children<JObject>().FirstOrDefault(a => (string)a["StartCode"] == startCode);
            if (account == null)
                return result(StartCodeUnknown);
            if ((bool)account["Blocked"])
                return result(StartCodeBlocked);

            if (form.ContainsKey("ProcessID"))
                return processStatus(startCode, form["ProcessID"]);
            if (!form.ContainsKey("SenderName"))
                return result(Ok, new JProperty("Account", account["Account"]), new JProperty("Senders", account["Senders"]));

            JObject sender = account["Senders"].Children<JObject>().FirstOrDefault(s =>
                (string)s["Name"] == form["SenderName"] && (string)s["Department"] == field(form, "SenderDepartment"));
            if (sender == null)
                return result(SenderNotFound);
            if (form.ContainsKey("FileContent"))
                return upload(startCode, form);
            if (form.ContainsKey("Serial"))
                return locatorInformation(startCode, form["Serial"]);
            return senderInformation(account, sender);
        }

        /// <summary>
        /// The sender's department comes first with its upload frequency, then its children.
        /// </summary>
        private static JObject senderInformation(JObject account, JObject sender)
        {
            string name = (string)sender["Department"];
            JObject department = account["Departments"].Children<JObject>().FirstOrDefault(d => (string)d["Name"] == name)
                ?? new JObject(new JProperty("UploadFrequency", 0), new JProperty("Children", new JArray()));
            return result(Ok, new JProperty("Name", sender["Name"]), new JProperty("Department", new JObject(
                new JProperty("Name", name),
                new JProperty("UploadFrequency", department["UploadFrequency"]),
                new JProperty("Children", new JArray(department["Children"].Select(child => new JObject(new JProperty("Name", child))))))));
        }

        /// <summary>
        /// The same file content sent twice for one account is refused.
        /// </summary>
        private JObject upload(string startCode, Dictionary<string, string> form)
        {
            if (field(form, "Serial") == "")
                return result(InvalidRequest);
            string content = form["FileContent"];
            if (uploads.Any(u => u.StartCode == startCode && u.Content == content))
                return result(DataAlreadyUploaded);
            Upload upload = new Upload
            {
                ID = uploads.Count + 1,
                StartCode = startCode,
                Serial = form["Serial"],
                UserName = field(form, "UserName"),
                UserDepartment = field(form, "UserDepartment"),
                FileName = field(form, "FileName"),
                Content = content,
                Time = DateTime.UtcNow
            };
            uploads.Add(upload);
            return result(Ok, new JProperty("Process", new JObject(new JProperty("ID", upload.ID))));
        }

        /// <summary>
        /// A log file is taken in when it starts with the header line the program writes; its
        /// readings follow the eleven header lines. Status 1 is taken in, 2 refused.
        /// </summary>
        private JObject processStatus(string startCode, string processId)
        {
            Upload upload = uploads.FirstOrDefault(u => u.ID.ToString() == processId && u.StartCode == startCode);
            if (upload == null)
                return result(InvalidProcessID);
            string[] lines = upload.Content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            bool isLog = lines.Length > 0 && lines[0].StartsWith("Transferred By");
            return result(Ok, new JProperty("Process", new JObject(
                new JProperty("ID", upload.ID),
                new JProperty("Status", isLog ? 1 : 2),
                new JProperty("Progress", 100),
                new JProperty("Message", isLog
                    ? string.Format("{0}: {1} readings taken in", upload.FileName, Math.Max(lines.Length - 11, 0))
                    : upload.FileName + " is not a log file"))));
        }

        /// <summary>
        /// Each device's latest upload, for one serial or for "All" of the account.
        /// </summary>
        private JObject locatorInformation(string startCode, string serial)
        {
            List<Upload> latest = uploads.Where(u => u.StartCode == startCode && (serial == "All" || u.Serial == serial))
                .GroupBy(u => u.Serial).Select(g => g.Last()).ToList();
            if (latest.Count == 0)
                return result(NoDeviceFound);
            return result(Ok, new JProperty("Devices", new JArray(latest.Select(u => new JObject(
                new JProperty("Serial", u.Serial),
                new JProperty("UTCLastUpload", u.Time.ToString("yyyy-MM-dd HH:mm:ss")),
                new JProperty("User", new JObject(new JProperty("Name", u.UserName), new JProperty("Department", u.UserDepartment))))))));
        }
    }
}

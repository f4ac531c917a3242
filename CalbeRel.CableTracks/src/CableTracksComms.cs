/*
 * Talks to a remote service by HTTP POST. Callers store request values through the set methods and
 * register reply handlers through the add methods. They then call one of the get or upload
 * methods, which starts a background thread and returns at once. Each thread builds a form from
 * the stored fields plus a fixed ApplicationID and posts it to the stored URL. It maps the JSON
 * reply's numeric ResponseCode through ResponseCodeUtils and, when that is Ok, fills a reply
 * object with the other fields; the two upload threads send the form as multipart data together
 * with a file's bytes. The reply object goes to the handlers registered for that request kind and
 * runs on the worker thread.
 */
using System;
using System.Threading;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace CalbeRel.CableTracks
{
    public class CableTracksComms
    {
        /** Delegate **/
        public delegate void AllSendersDelegate(AllSenders responseMessage);
        /// <summary>
        /// Each delegate takes the reply object for one request kind, and its handlers are invoked
        /// on that request's worker thread, not on the thread that started the request.
        /// </summary>
        public delegate void SenderInformationDelegate(SenderInformation responseMessage);
        public delegate void LocatorInformationDelegate(LocatorInformation responseMessage);
        public delegate void UploadLogFileDelegate(UploadReply responseMessage);
        public delegate void ProcessStatusDelegate(ProcessStatusReply responseMessage);

        /// <summary>
        /// Worker threads read these fields when they run, not when they are started, so changing
        /// one right after a call can change that request. uploadLogFileStream is the exception:
        /// its thread runs on a copy of the link, made when it is called.
        /// </summary>
        private string paramUrl;
        /// <summary>
        /// paramStartCode and the fixed ApplicationID go into every request; the other fields are
        /// sent only by the requests whose threads read them below.
        /// </summary>
        private string paramStartCode;
        private string paramSerialNumber;
        private string paramSenderName;
        private string paramSenderDepartment;
        private string paramUserName;
        private string paramUserDepartment;
        private string paramFileName;
        /// <summary>
        /// Only the stream upload reads this stream; the file upload opens paramFileName from disk
        /// instead.
        /// </summary>
        private Stream paramFileStream;
        private string paramProcessId;

        /// <summary>
        /// The events are private and only grow, through the add methods; when none is registered
        /// for a request kind, its thread finishes without reporting anything.
        /// </summary>
        private event AllSendersDelegate AllSendersEventHandler;
        private event SenderInformationDelegate SenderInformationEventHandler;
        private event LocatorInformationDelegate LocatorInformationEventHandler;
        private event UploadLogFileDelegate UploadLogFileEventHandler;
        private event ProcessStatusDelegate ProcessStatusEventHandler;
		
        public void addAllSendersEventHandler(AllSendersDelegate handler)
        {
            AllSendersEventHandler += handler;
        }
        public void addSenderInformationEventHandler(SenderInformationDelegate handler)
        {
            SenderInformationEventHandler += handler;
        }
        public void addLocatorInformationEventHandler(LocatorInformationDelegate handler)
        {
            LocatorInformationEventHandler += handler;
        }
        public void addUploadLogFileEventHandler(UploadLogFileDelegate handler)
        {
            UploadLogFileEventHandler += handler;
        }
        public void addProcessStatusEventHandler(ProcessStatusDelegate handler)
        {
            ProcessStatusEventHandler += handler;
        }

        /// <summary>
        /// The set methods only store values: nothing is checked or sent until a request method
        /// starts a thread, so a null URL surfaces only then, as an Exception reply.
        /// </summary>
        public void setUrl(string url)
        {
            paramUrl = url;
        }
        public void setStartCode(string startCode)
        {
            paramStartCode = startCode;
        }
        public void setSerialNumber(string SerialNumber)
        {
            paramSerialNumber = SerialNumber;
        }
        public void setSenderName(string SenderName)
        {
            paramSenderName = SenderName;
        }
        public void setSenderDepartment(string SenderDepartment)
        {
            paramSenderDepartment = SenderDepartment;
        }
        public void setUserName(string UserName)
        {
            paramUserName = UserName;
        }
        public void setUserDepartment(string UserDepartment)
        {
            paramUserDepartment = UserDepartment;
        }
        public void setFileName(string FileName)
        {
            paramFileName = FileName;
        }
        public void setProcessId(string ProcessId)
        {
            paramProcessId = ProcessId;
        }
        /// <summary>
        /// The stream upload reads this stream from its current position to its end and neither
        /// rewinds nor closes it, so the caller keeps ownership.
        /// </summary>
        public void setFileStream(Stream stream)
        {
            paramFileStream = stream;
        }

        /// <summary>
        /// The thread is a background thread, so a pending request does not keep the process alive
        /// at exit. This call returns before any network work, and the result arrives only through
        /// the AllSenders handlers.
        /// </summary>
        public void getAllSenders()
        {
            var allSenders = new Thread(allSendersThread);
            allSenders.Name = "allSendersThread";
            allSenders.IsBackground = true;
            allSenders.Start();
        }
        /// <summary>
        /// Sends paramSenderName and paramSenderDepartment as they are when the new thread reads
        /// them.
        /// </summary>
        public void getSenderInformation()
        {
            var senderInformation = new Thread(senderInformationThread);
            senderInformation.Name = "senderInformationThread";
            senderInformation.IsBackground = true;
            senderInformation.Start();
        }
        /// <summary>
        /// Sends paramSerialNumber with the sender fields; devices come back through the locator
        /// handlers.
        /// </summary>
        public void getLocatorInformation()
        {
            var locatorInformation = new Thread(locatorInformationThread);
            locatorInformation.Name = "locatorInformationThread";
            locatorInformation.IsBackground = true;
            locatorInformation.Start();
        }

        /// <summary>
        /// The file named by setFileName is opened when the thread runs, not when this is called,
        /// and the result goes to the upload handlers.
        /// </summary>
        public void uploadLogFile()
        {
            var uploadLogFile = new Thread(uploadLogFileThread);
            uploadLogFile.Name = "uploadLogFileThread";
            uploadLogFile.IsBackground = true;
            uploadLogFile.Start();
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the copy shares the same Stream object as this
        /// instance. The caller should leave that stream open and in place until the upload handler
        /// has run. Handlers added to this instance after the call do not reach this upload.
        /// </summary>
        public void uploadLogFileStream()
        {
            // The copy keeps the values set for this file, and the registered handlers, while
            // the caller sets up the next one.
            var uploadLogFile = new Thread(((CableTracksComms)MemberwiseClone()).uploadLogFileStreamThread);
            uploadLogFile.Name = "uploadLogFileThread";
            uploadLogFile.IsBackground = true;
            uploadLogFile.Start();
        }

        /// <summary>
        /// Sends paramProcessId; status comes back through the process status handlers.
        /// </summary>
        public void getProcessStatus()
        {
            var processStatus = new Thread(processStatusThread);
            processStatus.Name = "processStatusThread";
            processStatus.IsBackground = true;
            processStatus.Start();
        }

        /// <summary>
        /// Posts the pairs as a form to paramUrl and returns the mapped code, giving the raw reply
        /// text through reply. A reply that is not JSON leaves UnknownError. JSON with no
        /// ResponseCode, or one that is not an integer, gives Exception. Otherwise the number is
        /// mapped, so a reply code of 11 gives StartCodeBlocked. A failed request throws out of
        /// UploadValues to the calling thread, whose catch turns it into Exception.
        /// </summary>
        private ResponseCode uploadValuePairs(System.Collections.Specialized.NameValueCollection nvc, out string reply)
        {
            var responseCode = ResponseCode.UnknownError;
            var responseMessage = "";

            using (var client = new WebClient())
            {
                var responseArr = client.UploadValues(paramUrl, nvc);
                // The bytes are decoded with Encoding.Default, which depends on the runtime and
                // system settings, whereas the upload replies are read by a StreamReader.
                responseMessage = System.Text.Encoding.Default.GetString(responseArr);
                try
                {
                    var jsonReply = JObject.Parse(responseMessage);
                    try
                    {
                        // The indexer returns null when the key is absent, so ToString throws here
                        // and lands in the inner catch.
                        var strResponseCode = jsonReply["ResponseCode"].ToString();
                        var actualCode = Int32.Parse(strResponseCode);
                        responseCode = ResponseCodeUtils.getResponseCode(actualCode);
                    }
                    catch
                    {
                        responseCode = ResponseCode.Exception;
                    }
                }
                catch (Exception)
                {
                }
            }

            reply = responseMessage;
            return responseCode;
        }

        /// <summary>
        /// Any exception inside the try, including a missing field in an Ok reply, turns the reply
        /// into Exception. A registered handler is therefore still called, and senders added before
        /// the failure stay in the list.
        /// </summary>
        private void allSendersThread()
        {
            var msg = new AllSenders();
            var reply = "";

            try
            {
                var nvc = new System.Collections.Specialized.NameValueCollection();

                nvc["StartCode"] = paramStartCode;
                nvc["ApplicationID"] = "Safety Manager Transfer";
                msg.ResponseCode = uploadValuePairs(nvc, out reply);

                // Any code other than Ok leaves Account and ResponseCodeString null and Senders
                // empty.
                if (msg.ResponseCode == ResponseCode.Ok)
                {
                    var jsonReply = JObject.Parse(reply);
                    // ResponseCodeString keeps the server's own text, which on this path is the
                    // code that mapped to Ok, 0.
                    msg.ResponseCodeString = jsonReply["ResponseCode"].ToString();
                    msg.Account = jsonReply["Account"].ToString();

                    var jsonSenders = jsonReply["Senders"];
                    foreach (var item in jsonSenders)
                    {
                        // The cast throws if an entry is not a JSON object, which the catch
                        // reports as Exception.
                        var jsonItem = (JObject)item;
                        var sender = new Sender();
                        sender.Name = jsonItem["Name"].ToString();
                        sender.Department = jsonItem["Department"].ToString();
                        msg.Senders.Add(sender);
                    }
                }

            }
            catch
            {
                msg.ResponseCode = ResponseCode.Exception;
            }

            if (AllSendersEventHandler != null)
            {
                AllSendersEventHandler(msg); // Call any registered event handlers.
            }			
        }

        /// <summary>
        /// Fetches the departments for one sender, named by paramSenderName and
        /// paramSenderDepartment. The top-level department is added first and its children follow
        /// in reply order.
        /// </summary>
        private void senderInformationThread()
        {
            var msg = new SenderInformation();
            var reply = "";

            try
            {
                int uploadFrequency;
                var nvc = new System.Collections.Specialized.NameValueCollection();

                nvc["StartCode"] = paramStartCode;
                nvc["ApplicationID"] = "Safety Manager Transfer";
                nvc["SenderName"] = paramSenderName;
                nvc["SenderDepartment"] = paramSenderDepartment;
                msg.ResponseCode = uploadValuePairs(nvc, out reply);

                if (msg.ResponseCode == ResponseCode.Ok)
                {
                    var jsonReply = JObject.Parse(reply);
                    msg.ResponseCodeString = jsonReply["ResponseCode"].ToString();
                    msg.Name = jsonReply["Name"].ToString();
                    var jsonDepartment = jsonReply["Department"];
                    var name = jsonDepartment["Name"];
                    var upFreq = jsonDepartment["UploadFrequency"];

                    var department = new Department();
                    department.Name = name.ToString();
                    // An UploadFrequency that is not an integer leaves uploadFrequency at 0, which
                    // maps to NoneConfigured; a value of 3 maps to Monthly.
                    Int32.TryParse(upFreq.ToString(), out uploadFrequency);
                    department.UploadFrequency = FrequencyCodeUtils.getFrequencyCode(uploadFrequency);
                    msg.Departments.Add(department);

                    // A missing Children key makes the foreach throw, so the reply becomes
                    // Exception with the top-level department already in the list.
                    var children = jsonDepartment["Children"];
                    foreach (var item in children)
                    {
                        var jsonItem = (JObject)item;
                        var child = new Department();
                        child.Name = jsonItem["Name"].ToString();
                        child.UploadFrequency = FrequencyCodeUtils.getFrequencyCode(uploadFrequency);
                        msg.Departments.Add(child);
                    }
                }

            }
            catch
            {
                msg.ResponseCode = ResponseCode.Exception;
            }

            if (SenderInformationEventHandler != null)
            {
                SenderInformationEventHandler(msg); // Call any registered event handlers.
            }			
        }


        /// <summary>
        /// Fetches the devices recorded for a serial number and sender; each device gets a new
        /// UserInfo built from its nested User object.
        /// </summary>
        private void locatorInformationThread()
        {
            var msg = new LocatorInformation();
            var reply = "";

            try
            {
                var nvc = new System.Collections.Specialized.NameValueCollection();

                nvc["StartCode"] = paramStartCode;
                nvc["ApplicationID"] = "Safety Manager Transfer";
                nvc["Serial"] = paramSerialNumber;
                nvc["SenderName"] = paramSenderName;
                nvc["SenderDepartment"] = paramSenderDepartment;
                msg.ResponseCode = uploadValuePairs(nvc, out reply);

                if (msg.ResponseCode == ResponseCode.Ok)
                {
                    var jsonReply = JObject.Parse(reply);
                    msg.ResponseCodeString = jsonReply["ResponseCode"].ToString();

                    var jsonDevices = jsonReply["Devices"];
                    foreach (var item in jsonDevices)
                    {
                        var jsonItem = (JObject)item;

                        // A device without a User object throws on the next line, which ends the
                        // loop with Exception; devices read so far remain in the list.
                        var jsonUser = jsonItem["User"];
                        var user = new UserInfo();
                        user.Name = jsonUser["Name"].ToString();
                        user.Department = jsonUser["Department"].ToString();

                        var device = new Device();
                        device.Serial = jsonItem["Serial"].ToString();
                        // UTCLastUpload is kept as the server's text and is not parsed as a date.
                        device.UTCLastUpload = jsonItem["UTCLastUpload"].ToString();
                        device.User = user;
                        msg.Devices.Add(device);
                    }
                }

            }
            catch
            {
                msg.ResponseCode = ResponseCode.Exception;
            }

            if (LocatorInformationEventHandler != null)
            {
                LocatorInformationEventHandler(msg); // Call any registered event handlers.
            }			
        }

        /// <summary>
        /// Uploads the file at paramFileName as a multipart form. A file that cannot be read, or a
        /// request that fails, is answered to the handler as an Exception.
        /// </summary>
        private void uploadLogFileThread()
        {
            var msg = new UploadReply();
            var reply = "";

            var responseCode = ResponseCode.UnknownError;
            var nvc = new System.Collections.Specialized.NameValueCollection();

            nvc["StartCode"] = paramStartCode;
            nvc["ApplicationID"] = "Safety Manager Transfer";
            nvc["SenderName"] = paramSenderName;
            nvc["SenderDepartment"] = paramSenderDepartment;
            nvc["Serial"] = paramSerialNumber;
            nvc["UserName"] = paramUserName;
            nvc["UserDepartment"] = paramUserDepartment;            

            // Only one file is sent, though UploadFilesToRemoteUrl accepts a list.
            string[] files = { paramFileName };
            try
            {
                reply = UploadFilesToRemoteUrl(paramUrl, files, nvc);
            }
            catch
            {
                // reply stays empty here, so the parse below throws into its outer empty catch and
                // Exception is left as the result.
                responseCode = ResponseCode.Exception;
            }

            // We need to send back to the CalbeRel event handler a confirmation
            // that the file was uploaded. But this must be encoded in the Json we
            // receive as the response from the server.

            try
            {
                var jsonReply = JObject.Parse(reply);
                try
                {
                    var strResponseCode = jsonReply["ResponseCode"].ToString();
                    var actualCode = Int32.Parse(strResponseCode);
                    responseCode = ResponseCodeUtils.getResponseCode(actualCode);
                }
                catch
                {
                    // A JSON reply without a usable ResponseCode gives UnknownError here, while
                    // uploadValuePairs reports the same case as Exception.
                    responseCode = ResponseCode.UnknownError;
                }
            }
            catch (Exception)
            {
            }
            
            msg.ResponseCode = responseCode;
            // The reply is parsed again to read the process ID; an ID that is not an integer
            // leaves it 0.
            if (msg.ResponseCode == ResponseCode.Ok)
            {
                var jsonReply = JObject.Parse(reply);
                msg.ResponseCodeString = jsonReply["ResponseCode"].ToString();

                var jsonProcess = jsonReply["Process"];
                var id = jsonProcess["ID"].ToString();
                int processId;
                Int32.TryParse(id, out processId);

                msg.Process = new ProcessInfo();
                msg.Process.ID = processId;
            }

            if (UploadLogFileEventHandler != null)
            {
                UploadLogFileEventHandler(msg); // Call any registered event handlers.
            }						
        }

        /// <summary>
        /// Builds the whole multipart body in a MemoryStream first, because ContentLength must be
        /// set before GetRequestStream is opened. The file is therefore held in memory twice, in
        /// the stream and in tempBuffer. The boundary is the current tick count in hex after a run
        /// of dashes. DefaultCredentials lets the request authenticate as the current user when the
        /// server asks for it.
        /// </summary>
        private string UploadFilesToRemoteUrl(string url, string[] files, System.Collections.Specialized.NameValueCollection nvc)
        {
            var boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            var webrequest = (HttpWebRequest)WebRequest.Create(url);
            webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
            webrequest.Method = "POST";
            webrequest.KeepAlive = true;
            webrequest.Credentials = System.Net.CredentialCache.DefaultCredentials;

            Stream requestStream = new MemoryStream();
            var boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            // Each form field becomes its own part: CRLF, two dashes and the boundary, a
            // Content-Disposition line naming the key, a blank line and the value. For example,
            // key Serial with value 42 ends in name="Serial"; then a blank line and 42.
            const string formdataTemplate = "\r\n--" + "{0}" + "\r\nContent-Disposition: form-data; name=\"{1}\";\r\n\r\n{2}";
            foreach (string key in nvc.Keys)
            {
                var formitem = string.Format(formdataTemplate, boundary, key, nvc[key]);
                var formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                requestStream.Write(formitembytes, 0, formitembytes.Length);
            }

            requestStream.Write(boundarybytes, 0, boundarybytes.Length);
            const string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n Content-Type: application/octet-stream\r\n\r\n";
            for (int i = 0; i < files.Length; i++)
            {
                // Only the file name, without its directory, goes in the header; the full path
                // opens the file below, and every file is sent under the field name FileContent.
                var header = string.Format(headerTemplate, "FileContent", Path.GetFileName(files[i]));
                var headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
                requestStream.Write(headerbytes, 0, headerbytes.Length);
                // A missing or unreadable file throws here, before any network call, and the
                // calling thread turns that into Exception.
                var fileStream = new FileStream(files[i], FileMode.Open, FileAccess.Read);

                // The file is copied in 1024-byte chunks; Read returns 0 only at end of file.
                var buffer = new byte[1024];
                var bytesRead = 0;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    requestStream.Write(buffer, 0, bytesRead);
                }
                requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                fileStream.Close();
            }

            webrequest.ContentLength = requestStream.Length;
            Stream outstream = webrequest.GetRequestStream();
            requestStream.Position = 0;

            var tempBuffer = new byte[requestStream.Length];
            // A single Read is enough because a MemoryStream returns all remaining bytes, up to
            // the count asked.
            requestStream.Read(tempBuffer, 0, tempBuffer.Length);
            requestStream.Close();

            outstream.Write(tempBuffer, 0, tempBuffer.Length);
            outstream.Close();
            // GetResponse throws a WebException on an HTTP error status, which the calling thread
            // reports as Exception.
            var webresponse = webrequest.GetResponse();
            var responseStream = webresponse.GetResponseStream();
            var reader = new StreamReader(responseStream);
            var responseContent = reader.ReadToEnd();
            webresponse.Close();
            webrequest = null;
            webresponse = null;

            return responseContent;
        }

        /// <summary>
        /// Runs on the copy made by uploadLogFileStream, so it sends the values as they were at
        /// that call and reports through the handlers held by the copy. Results follow
        /// uploadLogFileThread: a failed request gives Exception, and a reply without a usable
        /// ResponseCode gives UnknownError.
        /// </summary>
        private void uploadLogFileStreamThread()
        {
            var msg = new UploadReply();
            var reply = "";

            var responseCode = ResponseCode.UnknownError;
            var nvc = new System.Collections.Specialized.NameValueCollection();

            nvc["StartCode"] = paramStartCode;
            nvc["ApplicationID"] = "Safety Manager Transfer";
            nvc["SenderName"] = paramSenderName;
            nvc["SenderDepartment"] = paramSenderDepartment;
            nvc["Serial"] = paramSerialNumber;
            nvc["UserName"] = paramUserName;
            nvc["UserDepartment"] = paramUserDepartment;

            try
            {
                // paramFileName only names the file in the form header; the bytes come from
                // paramFileStream.
                reply = UploadFileStreamToRemoteUrl(paramUrl, paramFileStream, paramFileName, nvc);
            }
            catch
            {
                responseCode = ResponseCode.Exception;
            }

            // We need to send back to the CalbeRel event handler a confirmation
            // that the file was uploaded. But this must be encoded in the Json we
            // receive as the response from the server.

            try
            {
                var jsonReply = JObject.Parse(reply);
                try
                {
                    var strResponseCode = jsonReply["ResponseCode"].ToString();
                    var actualCode = Int32.Parse(strResponseCode);
                    responseCode = ResponseCodeUtils.getResponseCode(actualCode);
                }
                catch
                {
                    responseCode = ResponseCode.UnknownError;
                }
            }
            catch (Exception)
            {
            }

            msg.ResponseCode = responseCode;
            if (msg.ResponseCode == ResponseCode.Ok)
            {
                var jsonReply = JObject.Parse(reply);
                msg.ResponseCodeString = jsonReply["ResponseCode"].ToString();

                var jsonProcess = jsonReply["Process"];
                var id = jsonProcess["ID"].ToString();
                int processId;
                Int32.TryParse(id, out processId);

                msg.Process = new ProcessInfo();
                msg.Process.ID = processId;
            }

            if (UploadLogFileEventHandler != null)
            {
                UploadLogFileEventHandler(msg); // Call any registered event handlers.
            }
        }

        /// <summary>
        /// Uses the same body layout as UploadFilesToRemoteUrl with a single file part, but reads
        /// the bytes from the given stream, starting at its current position. A stream already at
        /// its end sends an empty file part. The stream is left open at its end, so a second upload
        /// of the same stream sends no bytes unless the caller rewinds it.
        /// </summary>
        private string UploadFileStreamToRemoteUrl(string url, Stream fileStream, string filename, System.Collections.Specialized.NameValueCollection nvc)
        {
            var boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            var webrequest = (HttpWebRequest)WebRequest.Create(url);
            webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
            webrequest.Method = "POST";
            webrequest.KeepAlive = true;
            webrequest.Credentials = System.Net.CredentialCache.DefaultCredentials;

            Stream requestStream = new MemoryStream();
            var boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            const string formdataTemplate = "\r\n--" + "{0}" + "\r\nContent-Disposition: form-data; name=\"{1}\";\r\n\r\n{2}";
            foreach (string key in nvc.Keys)
            {
                var formitem = string.Format(formdataTemplate, boundary, key, nvc[key]);
                var formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                requestStream.Write(formitembytes, 0, formitembytes.Length);
            }

            requestStream.Write(boundarybytes, 0, boundarybytes.Length);
            const string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n Content-Type: application/octet-stream\r\n\r\n";
            // Path.GetFileName drops any directory, so a filename of logs/a.txt is sent as a.txt.
            var header = string.Format(headerTemplate, "FileContent", Path.GetFileName(filename));
            var headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
            requestStream.Write(headerbytes, 0, headerbytes.Length);

            var buffer = new byte[1024];
            var bytesRead = 0;
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                requestStream.Write(buffer, 0, bytesRead);
            }

            requestStream.Write(boundarybytes, 0, boundarybytes.Length);

            webrequest.ContentLength = requestStream.Length;
            Stream outstream = webrequest.GetRequestStream();
            requestStream.Position = 0;

            var tempBuffer = new byte[requestStream.Length];
            requestStream.Read(tempBuffer, 0, tempBuffer.Length);
            requestStream.Close();

            outstream.Write(tempBuffer, 0, tempBuffer.Length);
            outstream.Close();
            var webresponse = webrequest.GetResponse();
            var responseStream = webresponse.GetResponseStream();
            var reader = new StreamReader(responseStream);
            var responseContent = reader.ReadToEnd();
            webresponse.Close();
            webrequest = null;
            webresponse = null;

            return responseContent;
        }


        /// <summary>
        /// Fetches the state of the process whose ID was set with setProcessId. Status and Progress
        /// are passed on as the server's integers. ID, Status or Progress that is not an integer
        /// becomes 0, and a missing key throws, which turns the reply into Exception.
        /// </summary>
        private void processStatusThread()
        {
            var msg = new ProcessStatusReply();
            var reply = "";

            try
            {
                int processId;
                int status;
                int progress;

                var nvc = new System.Collections.Specialized.NameValueCollection();

                nvc["StartCode"] = paramStartCode;
                nvc["ApplicationID"] = "Safety Manager Transfer";
                nvc["ProcessID"] = paramProcessId;
                msg.ResponseCode = uploadValuePairs(nvc, out reply);

                if (msg.ResponseCode == ResponseCode.Ok)
                {
                    var jsonReply = JObject.Parse(reply);
                    msg.ResponseCodeString = jsonReply["ResponseCode"].ToString();

                    var jsonProcess = jsonReply["Process"];
                    var id = jsonProcess["ID"];
                    Int32.TryParse(id.ToString(), out processId);
                    var jsonStatus = jsonProcess["Status"];
                    Int32.TryParse(jsonStatus.ToString(), out status);
                    var jsonProgress = jsonProcess["Progress"];
                    Int32.TryParse(jsonProgress.ToString(), out progress);

                    msg.Process = new ProcessStatus();
                    msg.Process.ID = processId;
                    msg.Process.Status = status;
                    msg.Process.Progress = progress;
                    // Message must be present; it is copied as text.
                    msg.Process.Message = jsonProcess["Message"].ToString();                    
                }
            }
            catch
            {
                msg.ResponseCode = ResponseCode.Exception;
            }

            if (ProcessStatusEventHandler != null)
            {
                ProcessStatusEventHandler(msg); // Call any registered event handlers.
            }			
        }
    }
}

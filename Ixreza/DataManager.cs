/*
 * Sends requests to the server from background threads and hands the decoded replies to AppManager
 * or to an IWebQueryCallable. Each JSON request except the file upload is encrypted with AES in
 * CBC mode, using a reversed password from the global config as the key. The encrypted bytes go
 * into an outer JSON envelope beside the plain app name, and the POST reply's result field is
 * decrypted. GetCompanySettings retries without limit, while the other requests stop after a fixed
 * number of attempts. LoadItems, StartRequest and SendFile share the m_pendingRequest flag, so
 * only one of them runs at a time. GetCompanySettings ignores that flag.
 */
using Ixreza.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using Xamarin.Forms;

namespace Ixreza
{
    public class DataManager
    {
        /// <summary>
        /// Lazily creates the one instance on first access. The static worker threads read instance
        /// state through m_instance. They are started only from instance methods, so the instance
        /// already exists when they run.
        /// </summary>
        public static DataManager GetInstance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new DataManager();
                }
                return m_instance;
            }
        }

        /// <summary>
        /// Private, so GetInstance is the only way to obtain a DataManager.
        /// </summary>
        DataManager()
        {
        }

        private void LoadDataFromFile()
        {
            return;
        }

        private void SaveDataToFile()
        {
        }

        public string GetOSInfo()
        {
            return m_sOSInfo;
        }

        /// <summary>
        /// The stored string is sent as the info field of the company_settings request, so it needs
        /// to be set before GetCompanySettings runs.
        /// </summary>
        public void SetOSInfo(string info)
        {
            m_sOSInfo = info;
        }

        /// <summary>
        /// Returns at once without blocking the caller. The settings arrive later through
        /// AppManager.SetCompanySettings, called from the worker thread.
        /// </summary>
        public void GetCompanySettings()
        {
            Thread thread = new Thread(GetCompanySettingsThread);
            thread.Start();
        }

        static void GetCompanySettingsThread()
        {
            bool success = false;

            // There is no attempt limit. Any exception, whether a timeout, an HTTP error, bad JSON
            // or a failed decryption, is caught below, followed by a 300 ms pause and a new
            // attempt. The thread ends only after a successful reply.
            while (!success)
            {
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        HttpWebRequest request = WebRequest.Create(AppManager.GetInstance.GetGlobalConfig().server) as HttpWebRequest;
                        request.ContentType = "application/json";
                        request.Method = "POST";
                        // The timeout is in milliseconds, so each attempt waits at most 5 seconds
                        // for the request stream and for the response.
                        request.Timeout = 5000;
                        using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                        {
                            // Inner payload naming the action. It carries the app name, pass1 and
                            // the OS info string stored by SetOSInfo.
                            string str = "{\"action\":\"company_settings\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName
                                + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\",\"info\":\"" + m_instance.m_sOSInfo 
                                + "\"}";

                            AesEncryption encryption = new AesEncryption("CBC", 128);
                            // The key is pass2 reversed by Reverse, so a value "abc" becomes
                            // "cba".
                            byte[] encrypted = encryption.Encrypt(str, m_instance.Reverse(AppManager.GetInstance.GetGlobalConfig().pass2));


                            // Envelope with the app name in clear and the encrypted bytes turned
                            // into text through Encoding.Default.
                            string json = "{\"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\", \"data\":\"" + System.Text.Encoding.Default.GetString(encrypted) + "\"}";
                            streamWriter.Write(json);

                            streamWriter.Flush();
                            // The body stream has to be complete and closed before GetResponse is
                            // called.
                            streamWriter.Close();

                            using (var httpResponse = (HttpWebResponse)request.GetResponse())
                            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                            {
                                var result = streamReader.ReadToEnd();
                                RequestResult tempResult = JsonConvert.DeserializeObject<RequestResult>(result);

                                // The reply is decrypted with reversed pass1, while the request
                                // was encrypted with reversed pass2. The same AesEncryption object
                                // serves both steps.
                                string settings = System.Text.Encoding.Default.GetString(encryption.Decrypt(tempResult.result, m_instance.Reverse(AppManager.GetInstance.GetGlobalConfig().pass1)));
                                
                                // The decrypted text is parsed as a JSON list of
                                // CompanySettingInfo. AppManager receives it on this worker
                                // thread, not on the main thread.
                                AppManager.GetInstance.SetCompanySettings(JsonConvert.DeserializeObject<List<CompanySettingInfo>>(settings));
                                
                                success = true;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Fixed pause between attempts, 300 ms by default.
                    Thread.Sleep(m_instance.m_iRetryTimeoutMs);
                }
            }
        }

        /// <summary>
        /// Starts a thread only when no other request is pending. Otherwise it does nothing and
        /// reports nothing.
        /// </summary>
        void LoadItems()
        {
            if (!m_pendingRequest)
            {
                m_pendingRequest = true;
                Thread thread = new Thread(LoadItemsThread);
                thread.Start();
            }
        }

        static void LoadItemsThread()
        {
            bool success = false;

            // Makes at most m_iMaxRetries attempts (4) and stops after the first success. With a 5
            // s timeout and a 300 ms pause after each failure, a run that fails every time can
            // take about 4 × 5.3 s.
            for (int i = 0; !success && i < m_instance.m_iMaxRetries; i++)
            {
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        HttpWebRequest request = WebRequest.Create(AppManager.GetInstance.GetGlobalConfig().server) as HttpWebRequest;
                        request.ContentType = "application/json";
                        request.Method = "POST";
                        request.Timeout = 5000;
                        using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                        {
                            // Asks for the config action with version 1 and a date window in
                            // yyyy-MM-dd form, running from today's local date to the same day two
                            // months later.
                            string str = "{\"action\":\"config\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName
                                + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"version\":1, \"start\":\""
                                + DateTime.Now.ToString("yyyy-MM-dd") + "\", \"end\":\"" + DateTime.Now.AddMonths(2).ToString("yyyy-MM-dd")
                                + "\"}";

                            AesEncryption encryption = new AesEncryption("CBC", 128);
                            byte[] encrypted = encryption.Encrypt(str, m_instance.Reverse(AppManager.GetInstance.GetGlobalConfig().pass2));
                            

                            string json = "{\"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\", \"data\":\"" + System.Text.Encoding.Default.GetString(encrypted) + "\"}";
                            streamWriter.Write(json);
                            

                            streamWriter.Flush();
                            streamWriter.Close();

                            using (var httpResponse = (HttpWebResponse)request.GetResponse())
                            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                            {
                                var result = streamReader.ReadToEnd();
                                RequestResult tempResult = JsonConvert.DeserializeObject<RequestResult>(result);

                                // Unlike the other requests, this reply is decrypted with reversed
                                // pass2.
                                string config = System.Text.Encoding.Default.GetString(encryption.Decrypt(tempResult.result, m_instance.Reverse(AppManager.GetInstance.GetGlobalConfig().pass2)));

                                // Clearing the flag here lets the next LoadItems, StartRequest or
                                // SendFile start.
                                m_instance.m_pendingRequest = false;
                                success = true;
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    string msg = exc.Message;
                    Thread.Sleep(m_instance.m_iRetryTimeoutMs);
                }
            }

            // Once all attempts have failed, the flag is cleared so later calls are not refused
            // forever.
            if (!success)
            {
                m_instance.m_pendingRequest = false;
            }
        }

        /// <summary>
        /// Returns false and starts nothing while another request is pending, so the caller has to
        /// try again itself. After a true return, a non-null caller gets exactly one QueryFinished
        /// call, carrying either the server reply or CONNECTION_ERROR.
        /// </summary>
        public bool StartRequest(string action, string json, IWebQueryCallable caller)
        {

            if (!m_pendingRequest)
            {

                m_pendingRequest = true;
                m_lastCaller = caller;
                Thread thread = new Thread(() => StartRequestThread(action, json, caller));
                thread.Start();
                return true;
            }

            return false;
        }

        /// <summary>
        /// json_body is encrypted exactly as given, so it must already name its action. The action
        /// argument is only echoed back to the caller.
        /// </summary>
        static void StartRequestThread(string action, string json_body, IWebQueryCallable caller)
        {
            bool success = false;

            for (int i = 0; !success && i < m_instance.m_iMaxRetries; i++)
            {
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        HttpWebRequest request = WebRequest.Create(AppManager.GetInstance.GetGlobalConfig().server) as HttpWebRequest;
                        request.ContentType = "application/json";
                        request.Method = "POST";
                        request.Timeout = 5000;
                        using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                        {
                            AesEncryption encryption = new AesEncryption("CBC", 128);
                            byte[] encrypted = encryption.Encrypt(json_body, m_instance.Reverse(AppManager.GetInstance.GetGlobalConfig().pass2));

                            string json = "{\"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\", \"data\":\"" + System.Text.Encoding.Default.GetString(encrypted) + "\"}";
                            streamWriter.Write(json);

                            streamWriter.Flush();
                            streamWriter.Close();

                            using (var httpResponse = (HttpWebResponse)request.GetResponse())
                            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                            {
                                var result = streamReader.ReadToEnd();
                                RequestResult tempResult = JsonConvert.DeserializeObject<RequestResult>(result);

                                // Decrypted with reversed pass1, as the company settings are.
                                // tempResult.value goes to the caller unchanged as the status
                                // code.
                                string tempJSON = System.Text.Encoding.Default.GetString(encryption.Decrypt(tempResult.result, m_instance.Reverse(AppManager.GetInstance.GetGlobalConfig().pass1)));

                                if (caller != null)
                                {
                                    // QueryFinished is queued on the main thread, so the callback
                                    // may touch Xamarin.Forms views. The flag is cleared on this
                                    // worker right after queueing, so it can clear before the
                                    // callback runs.
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        caller.QueryFinished(action, tempResult.value, tempJSON);
                                    });
                                }

                                m_instance.m_pendingRequest = false;
                                success = true;
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    string message = exc.Message;
                    Thread.Sleep(m_instance.m_iRetryTimeoutMs);
                }
            }

            // Both the error callback and the flag reset are queued on the main thread. The flag
            // therefore stays set until that queued action runs.
            if (!success)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    caller?.QueryFinished(action, (int)ErrorCode.CONNECTION_ERROR, "");
                    m_instance.m_pendingRequest = false;
                });
            }
        }

        /// <summary>
        /// The callback always receives the action "send_file", because the action argument is not
        /// passed to the thread.
        /// </summary>
        public bool SendFile(string action, string filePath, IWebQueryCallable caller)
        {
            if (!m_pendingRequest)
            {
                m_pendingRequest = true;
                m_lastCaller = caller;
                Thread thread = new Thread(() => StartSendFileThread("send_file", filePath, caller));
                thread.Start();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uploads the file with WebClient.UploadFile as a POST to the server URL plus "/", without
        /// encryption. It makes at most two attempts, not m_iMaxRetries. The reply is read as ASCII
        /// and parsed for an integer result, which goes to the caller together with the raw reply
        /// text.
        /// </summary>
        static void StartSendFileThread(string action, string filePath, IWebQueryCallable caller)
        {
            bool success = false;

            for (int i = 0; !success && i < 2; i++)
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Credentials = CredentialCache.DefaultCredentials;
                        byte[] bytes = client.UploadFile(
                            AppManager.GetInstance.GetGlobalConfig().server + "/", "POST", filePath);
                        string responseData = System.Text.Encoding.ASCII.GetString(bytes);
                        SendFileResult res = JsonConvert.DeserializeObject<SendFileResult>(responseData);

                        if (caller != null)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                caller.QueryFinished(action, res.result, responseData);
                            });
                        }
                        success = true;
                        // Unlike StartRequestThread, this sets success before clearing the flag.
                        // Both happen after the callback has been queued.
                        m_instance.m_pendingRequest = false;
                    }
                }
                catch (Exception exc)
                {
                    string message = exc.Message;
                    Thread.Sleep(m_instance.m_iRetryTimeoutMs);
                }
            }

            // Same failure path as StartRequestThread: CONNECTION_ERROR and the flag reset are
            // queued together on the main thread.
            if (!success)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    caller?.QueryFinished(action, (int)ErrorCode.CONNECTION_ERROR, "");
                    m_instance.m_pendingRequest = false;
                });
            }
        }

        /// <summary>
        /// Reverses UTF-16 code units, so "abc" gives "cba". The request keys are built from the
        /// config passwords this way. A null string throws at ToCharArray.
        /// </summary>
        public string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        /// <summary>
        /// Shape of the server's JSON reply. value is the status code handed to QueryFinished, and
        /// result is the encrypted text passed to Decrypt. If result is absent, it stays an empty
        /// string.
        /// </summary>
        private class RequestResult
        {
            public int value;
            public string result = "";
        }

        /// <summary>
        /// Reply to a file upload, which carries only an integer result code.
        /// </summary>
        protected class SendFileResult
        {
            public int result;
        }

        /// <summary>
        /// Guard shared by LoadItems, StartRequest and SendFile. It is set on the calling thread
        /// and cleared by the worker thread.
        /// </summary>
        bool m_pendingRequest;
        /// <summary>
        /// Set by StartRequest and SendFile. The worker threads use their own caller argument
        /// instead.
        /// </summary>
        IWebQueryCallable m_lastCaller;
        static DataManager m_instance;
        /// <summary>
        /// Attempt limit for LoadItemsThread and StartRequestThread.
        /// </summary>
        readonly int m_iMaxRetries = 4;
        readonly int m_iRetryTimeoutMs = 300;
        readonly Mutex m_mutex = new Mutex();
        /// <summary>
        /// Starts empty, so company_settings sends an empty info field until SetOSInfo is called.
        /// </summary>
        string m_sOSInfo = "";
    }
}

/*
 * An HttpClient subclass that sends GET, POST, PUT and DELETE requests to its base address,
 * appends the shared nvc query string to each one and returns the response body as a string. Every
 * request method makes up to three attempts. A non-success status is turned into an exception so
 * that it follows the same path as a transport error. Each failure is stored as the last
 * exception, and each success stamps the last success time. Callers see failure as an empty
 * string, then query HasLastException, GetLastException or ThrowIfLastException. Methods without
 * an underscore block on the task; the underscore versions await it.
 */
using System;
using System.Collections.Specialized;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

namespace Telreria
{
    public class RESTClient : HttpClient
    {
        /// <summary>
        /// Query parameters added to every request URL. The constructor sets MachineName and
        /// Version, and callers may add more. ToString yields URL-encoded pairs joined by &amp;,
        /// such as MachineName=PC1&amp;Version=2.87x64.
        /// </summary>
        public NameValueCollection nvc = HttpUtility.ParseQueryString(string.Empty);

        /// <summary>
        /// Guards the three last-exception fields so that readers see the exception, its time and
        /// its location as one consistent set.
        /// </summary>
        private Object _LastExceptionLock = new Object();
        private Exception _LastException = null;
        private DateTime _LastExceptionDateTime = DateTime.MinValue;
        private string _LastExceptionLocation = "";

        /// <summary>
        /// Called after each successful request. It does not take the lock and does not clear a
        /// stored exception.
        /// </summary>
        public void SetSuccess()
        {
            LastSuccessDateTime = DateTime.Now;
        }

        public DateTime GetLastSuccessDateTime()
        {
            return LastSuccessDateTime;
        }

		/// <summary>
		/// Replaces any earlier record with a new exception whose message is prefixed by the
		/// location and whose inner exception is the original. It then writes the full original to
		/// the console log at level 0.
		/// </summary>
		public void SetLastException(Exception e, string location)
        {
            lock (_LastExceptionLock)
            {
                _LastException = new Exception(location + ":" + e.Message, e);
                _LastExceptionDateTime = DateTime.Now;
                _LastExceptionLocation = location;
            }
            if (e != null)
            {
                Log("Exception: " + DateTime.Now.ToString() + " @ " + location + Environment.NewLine + e.ToString());
            }
        }

        /// <summary>
        /// Resets the fields to the values of a new client, so HasLastException returns false until
        /// the next failure.
        /// </summary>
        public void ClearLastException()
        {
            lock (_LastExceptionLock)
            {
                _LastException = null;
                _LastExceptionDateTime = DateTime.MinValue;
                _LastExceptionLocation = "";
            }
		}

        /// <summary>
        /// Reads all three values under one lock. With nothing stored, the exception is null, the
        /// time is DateTime.MinValue and the location is empty.
        /// </summary>
        public void GetLastException(out Exception e, out DateTime datetime, out string location)
        {
            lock (_LastExceptionLock)
            {
                e = _LastException;
                datetime = _LastExceptionDateTime;
                location = _LastExceptionLocation;
            }
        }

        public bool HasLastException()
		{
            lock (_LastExceptionLock)
            {
                return (_LastException != null);
			}
		}

        /// <summary>
        /// Throws the stored wrapper rather than the original, so callers see the location prefix
        /// and find the original as InnerException. Throwing does not clear the stored value.
        /// </summary>
        public void ThrowIfLastException()
		{
            lock (_LastExceptionLock)
            {
                if (_LastException != null)
				{
                    throw _LastException;
				}
            }
		}


        /// <summary>
        /// Stays DateTime.MinValue until the first successful request.
        /// </summary>
        private DateTime LastSuccessDateTime = DateTime.MinValue;
        /// <summary>
        /// A failure here, such as a base_address that is not an absolute URI, is recorded rather
        /// than thrown, and the remaining setup, including the nvc values, is skipped; callers
        /// should check HasLastException after construction. sec_timeout is in seconds, so 30 gives
        /// a 30-second request timeout.
        /// </summary>
        public RESTClient(string base_address, double sec_timeout = 30)
        {
            try
            {
                BaseAddress = new Uri(base_address);
                DefaultRequestHeaders.Accept.Clear();
                DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                DefaultRequestHeaders.Add("User-Agent", "TelreriaRESTClient.NET");
                Timeout = TimeSpan.FromSeconds(sec_timeout);
                nvc["MachineName"] = Environment.MachineName;
                nvc["Version"] =  Consts.Version;
            }
            catch (Exception e)
            {
                SetLastException(e, "RESTClient()");
            }
        }
        /// <summary>
        /// Blocking GET that returns the body of the first successful attempt, or an empty string
        /// after three failures, keeping only the last failure. A successful response with an empty
        /// body also returns an empty string, and success does not clear old exceptions.
        /// HasLastException therefore tells the two cases apart only if it was cleared beforehand.
        /// </summary>
        public string Get(string address, bool log = true)
        {
            for (int i = 0; i < 3; i++)
			{
                try
                {

                    // The address is resolved against BaseAddress and always gets "?" plus the
                    // current nvc pairs, rebuilt on each attempt.
                    string url = address + "?" + nvc.ToString();
                    Log(1, "GET -> " + url);
                    var response = GetAsync(url);
                    // Wait rethrows a failed task as an AggregateException, and the catch below
                    // handles it like any other failure.
                    response.Wait();
                    // A status such as 404 becomes an exception with the message "NotFound:Not
                    // Found", so it is retried and recorded like a network error.
                    if (response.Result.IsSuccessStatusCode == false)
                    {
                        //GetAsync failed
                        throw new Exception(response.Result.StatusCode.ToString() + ":" + response.Result.ReasonPhrase);
                    }
                    var content = response.Result.Content.ReadAsStringAsync();
                    content.Wait();
                    SetSuccess();
                    return content.Result;
                }
                catch (Exception e)
                {
                    SetLastException(e, "Get[" + address + ")");
                    // Retries at once, with no delay between attempts.
                    continue;
                }
            }
            return "";
        }
        /// <summary>
        /// Makes the same attempts and gives the same results and bookkeeping as Get, but awaits
        /// instead of blocking the calling thread.
        /// </summary>
        public async Task<string> _Get(string address, bool log = true)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    string url = address + "?" + nvc.ToString();
                    Log(1, "GET -> " + url);
                    var response = await GetAsync(url);
                    if (response.IsSuccessStatusCode == false)
                    {
                        //GetAsync failed
                        throw new Exception(response.StatusCode.ToString() + ":" + response.ReasonPhrase);
                    }
                    var content = await response.Content.ReadAsStringAsync();
                    SetSuccess();
                    return content;
                }
                catch (Exception e)
                {
                    SetLastException(e, "Get[" + address + ")");
                    continue;
                }
            }
            return "";
        }

		/// <summary>
		/// Blocking POST with the same three-attempt pattern as Get; the same content object is
		/// passed on each attempt.
		/// </summary>
		public string Post(string address, HttpContent content)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    string url = address + "?" + nvc.ToString();
                    Log(1, "POST -> " + url);
                    var response = PostAsync(url, content);
                    response.Wait();
                    if (response.Result.IsSuccessStatusCode == false)
                    {
                        //PostAsync failed
                        throw new Exception(response.Result.StatusCode.ToString() + ":" + response.Result.ReasonPhrase);
                    }
                    var responseContent = response.Result.Content.ReadAsStringAsync();
                    responseContent.Wait();
                    SetSuccess();
                    return responseContent.Result;
                }
                catch (Exception e)
                {
                    SetLastException(e, "Post[" + address + ")");
                    continue;
                }
            }
            return "";
        }
        /// <summary>
        /// Awaiting form of Post, with the same attempts and results.
        /// </summary>
        public async Task<string> _Post(string address, HttpContent content)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    string url = address + "?" + nvc.ToString();
                    Log(1, "POST -> " + url);
                    var response = await PostAsync(url, content);
                    if (response.IsSuccessStatusCode == false)
                    {
                        //PostAsync failed
                        throw new Exception(response.StatusCode.ToString() + ":" + response.ReasonPhrase);
                    }
                    string result = await response.Content.ReadAsStringAsync();
                    SetSuccess();
                    return result;
                }
                catch (Exception e)
                {
                    SetLastException(e, "Post[" + address + ")");
                    continue;
                }
            }
            return "";
        }

        /// <summary>
        /// Blocking PUT with the same pattern as Post.
        /// </summary>
        public string Put(string address, HttpContent content)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    string url = address + "?" + nvc.ToString();
                    Log(1, "PUT -> " + url);
                    var response = PutAsync(url, content);
                    response.Wait();
                    if (response.Result.IsSuccessStatusCode == false)
                    {
                        //PutAsync failed
                        throw new Exception(response.Result.StatusCode.ToString() + ":" + response.Result.ReasonPhrase);
                    }
                    var responseContent = response.Result.Content.ReadAsStringAsync();
                    responseContent.Wait();
                    SetSuccess();
                    return responseContent.Result;
                }
                catch (Exception e)
                {
                    SetLastException(e, "Put[" + address + ")");
                    continue;
                }
            }
            return "";
        }
        /// <summary>
        /// Awaiting form of Put, with the same attempts and results.
        /// </summary>
        public async Task<string> _Put(string address, HttpContent content)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    string url = address + "?" + nvc.ToString();
                    Log(1, "PUT -> " + url);
                    var response = await PutAsync(url, content);
                    if (response.IsSuccessStatusCode == false)
                    {
                        //PutAsync failed
                        throw new Exception(response.StatusCode.ToString() + ":" + response.ReasonPhrase);
                    }
                    string result = await response.Content.ReadAsStringAsync();
                    SetSuccess();
                    return result;
                }
                catch (Exception e)
                {
                    SetLastException(e, "Put[" + address + ")");
                    continue;
                }
            }
            return "";
        }
        /// <summary>
        /// Blocking DELETE with no request body and the same pattern as Get.
        /// </summary>
        public string Delete(string address)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    string url = address + "?" + nvc.ToString();
                    Log(1, "DELETE -> " + url);
                    var response = DeleteAsync(url);
                    response.Wait();
                    if (response.Result.IsSuccessStatusCode == false)
                    {
                        //DeleteAsync failed
                        throw new Exception(response.Result.StatusCode.ToString() + ":" + response.Result.ReasonPhrase);
                    }
                    var responseContent = response.Result.Content.ReadAsStringAsync();
                    responseContent.Wait();
                    SetSuccess();
                    return responseContent.Result;
                }
                catch (Exception e)
                {
                    SetLastException(e, "Delete[" + address + ")");
                    continue;
                }
            }
            return "";
        }
        /// <summary>
        /// Awaiting form of Delete, with the same attempts and results.
        /// </summary>
        public async Task<string> _Delete(string address)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    string url = address + "?" + nvc.ToString();
                    Log(1, "DELETE -> " + url);
                    var response = await DeleteAsync(url);
                    if (response.IsSuccessStatusCode == false)
                    {
                        //DeleteAsync failed
                        throw new Exception(response.StatusCode.ToString() + ":" + response.ReasonPhrase);
                    }
                    string result = await response.Content.ReadAsStringAsync();
                    SetSuccess();
                    return result;
                }
                catch (Exception e)
                {
                    SetLastException(e, "Delete[" + address + ")");
                    continue;
                }
            }
            return "";
        }


        /// <summary>
        /// Returns Default for null, empty or unparseable input, and parse failures are recorded.
        /// The JSON literal null yields default(T), not Default.
        /// </summary>
        public T Deserialize<T>(string s, T Default)
        {
            try
            {
                if (s != null && s != "")
                {
                    // Newtonsoft.Json throws for text it cannot read or convert to T, which lands
                    // in the catch. Members missing from the JSON keep their default values.
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(s);
                }
            }
            catch (Exception e)
            {
                // The whole input text becomes part of the recorded location and of the console
                // log line.
                SetLastException(e, "Deserialize(" + s + ")");
                return Default;
            }
            return Default;
        }

        public void Log(string message)
        {
            Log(0, message);
        }

        /// <summary>
        /// Writes "level : message" to the console. Level 0 is used for exceptions and 1 for each
        /// request line, and nothing filters by level.
        /// </summary>
        public void Log(int level, string message)
        {
            Console.WriteLine(level.ToString() + " : " + message);
        }

    }
}

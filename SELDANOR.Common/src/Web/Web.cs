using System;
using System.Collections.Generic;
using System.Net.Http;
using System.ServiceModel;
using Newtonsoft.Json;
using SELDANOR.Logger;

namespace SELDANOR.Web
{
    /// <summary>
    /// The outcome of a call: its data, or the exception that stopped it.
    /// </summary>
    public class Response<T>
    {
        public T Data { get; set; }
        public Exception Exception { get; set; }
    }

    /// <summary>
    /// Logs the errors that services catch.
    /// </summary>
    public class ErrorProcessor
    {
        public Response<T> ProcessError<T>(Exception ex)
        {
            Log.Error(ex);
            return new Response<T> { Exception = ex };
        }
    }

    /// <summary>
    /// Calls a WCF client and closes it; a client whose call failed is aborted and the error is
    /// rethrown.
    /// </summary>
    public static class UsingServiceClient
    {
        public static void Do<T>(T client, Action<T> action) where T : ICommunicationObject
        {
            bool success = false;
            try
            {
                action(client);
                client.Close();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    client.Abort();
                }
            }
        }
    }

    /// <summary>
    /// Posts form data to an HTTP endpoint and reads its JSON answer.
    /// </summary>
    public class ServiceConsumer
    {
        private readonly string url;

        public ServiceConsumer(string url)
        {
            this.url = url;
        }

        /// <summary>
        /// Posts the parameters to url/[controller/]action; a failed call or an error status comes
        /// back in Exception.
        /// </summary>
        public Response<T> SendPostCommand<T>(string controller, string action, Dictionary<string, string> parameters)
        {
            var response = new Response<T>();
            try
            {
                string address = url.TrimEnd('/');
                if (!string.IsNullOrWhiteSpace(controller))
                    address += "/" + controller.Trim('/');
                if (!string.IsNullOrWhiteSpace(action))
                    address += "/" + action.Trim('/');

                using (var client = new HttpClient())
                using (var content = new FormUrlEncodedContent(parameters ?? new Dictionary<string, string>()))
                {
                    HttpResponseMessage message = client.PostAsync(address, content).Result;
                    string body = message.Content.ReadAsStringAsync().Result;
                    if (!message.IsSuccessStatusCode)
                        throw new HttpRequestException(string.Format("{0} answered {1}: {2}", address, (int)message.StatusCode, body));
                    if (!string.IsNullOrWhiteSpace(body))
                        response.Data = JsonConvert.DeserializeObject<T>(body);
                }
            }
            catch (Exception ex)
            {
                response.Exception = ex is AggregateException && ex.InnerException != null ? ex.InnerException : ex;
            }
            return response;
        }
    }
}

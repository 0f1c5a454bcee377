/*
 * Sends one chat request to the AI service as a JSON POST and turns the JSON answer into an
 * AiChatReply. Any exception along the way, from the network or from parsing, comes back as a
 * failed reply carrying the exception's message rather than being thrown.
 */
using System;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace AtlasPlatform
{
    public static class AtlasApiService
    {
        // ── AI service ──

        /// <summary>
        /// The service's address comes from ATLAS_API_URL, else the stand-in's on this machine.
        /// </summary>
        public static AiChatReply AskAtlasAi(string licKey, string message, string context)
        {
            try
            {
                string url = Environment.GetEnvironmentVariable("ATLAS_API_URL") ?? "http://localhost:5057/";
                var ser = new JavaScriptSerializer();
                using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // UploadString sends a POST by default, and the anonymous object's property
                    // names become the JSON field names.
                    string answer = wc.UploadString(url, ser.Serialize(new { licenseKey = licKey, message, context }));
                    return ser.Deserialize<AiChatReply>(answer);
                }
            }
            catch (Exception ex) { return new AiChatReply { Success = false, Error = ex.Message }; }
        }
    }
}

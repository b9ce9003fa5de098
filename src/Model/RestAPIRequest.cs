/*
 * One HTTP call held as data: URL, method, content type, body, extra headers and an authorization
 * flag. It also has fields for the response text and the HTTP status, both strings.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class RestAPIRequest
    {
        public string URL { get; set; }
        public string methodType { get; set; }
        public string contentType { get; set; }
        public string body { get; set; }
        public Dictionary<string, string> headers { get; set; }
        public bool requireAuthorization { get; set; }
        public string response { get; set; }
        public string httpStatus { get; set; }
    }
}

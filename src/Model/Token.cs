/*
 * Access and refresh token fields, all strings including the expiry counts, named in snake_case as
 * in a JSON token payload.
 */
using System;

namespace elriDor.Model
{
    public class Token
    {
        public string token_type { get; set; }
        public string access_token { get; set; }
        public string expires_in { get; set; }
        public string scope { get; set; }
        public string refresh_Token { get; set; }
        public string refresh_token_expires_in { get; set; }
        public string consented_on { get; set; }
    }
}

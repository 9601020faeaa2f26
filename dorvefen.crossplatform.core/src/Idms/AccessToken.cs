/*
 * Two string fields, token_type and access_token, named in snake case unlike the other models.
 */
namespace dorvefen.crossplatform.core.Idms
{
    public class AccessToken
    {
        public string token_type { get; set; }
        public string access_token { get; set; }
    }
}

/*
 * Country with an id, a code and roles; ToString returns Code, so string conversion gives only the
 * code.
 */
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Users
{
    public class Country
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public override string ToString()
        {
            return Code;
        }
        public List<Role> Roles { get; set; }
    }
}

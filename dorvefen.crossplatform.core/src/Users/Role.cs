/*
 * Role code with its cultures, rights, audit types and an IdUser value; all three lists stay null
 * until assigned.
 */
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Settings;
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Users
{
    public class Role
    {
        public string Code { get; set; }
        public List<string> Cultures { get; set; }
        public List<string> Rights { get; set; }
        public List<AuditTypeModel> AuditTypes { get; set; }
        public int IdUser { get; set; }
    }
}

/*
 * Describes one user role with its cultures, rights and audit types. Its display text is the
 * resource named "role_" plus the id with dots turned into underscores, so "a.b" looks up
 * "role_a_b".
 */
using dorvefen.crossplatform.core.Api;
using System.Collections.Generic;
using resources = dorvefen.resources;

namespace dorvefen.crossplatform.viewmodels.Identification
{
    public class RoleViewModel
    {
        public string Id { get; set; }
        public string Code => resources.labels.ViewModel.ResourceManager.GetString("role_" + Id.Replace('.', '_'));

        public List<string> Cultures { get; set; }
        public List<string> Rights { get; set; }
        public List<AuditTypeModel> AuditTypes { get; set; }

        public int IdUser { get; set; }

        public override string ToString()
        {
            return Code;
        }
    }
}

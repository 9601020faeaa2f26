/*
 * Enumerates audit kinds; Unknown is declared first, so it is zero and the default value.
 */
namespace dorvefen.crossplatform.core.Sites
{
    public enum AuditType
    {
        Unknown,
        MPSWalkthrough,
        IBTracking,
        AssetConnectAssessment,
        EcoXpertSiteAssessment,
        EcoXpertAudit,
        MPSWalkthroughWithAssetConnectAssessment,
        FireAssessment
    }
}

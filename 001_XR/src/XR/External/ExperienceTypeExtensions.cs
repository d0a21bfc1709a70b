using XRServer;

namespace XR.External
{
    // Conversion helpers between main experience type enum and server type.
    public static class ExperienceTypeExtensions
    {
        // Convert the logical experience type to the server experience type (excluding Layout subtypes).
        public static ExperienceType ToXRServerType(this EMainExperienceType experienceType)
        {
            // Layout maps to FactoryLayout; every other main type becomes None.
            return experienceType switch
            {
                EMainExperienceType.Visualization => ExperienceType.Visualization,
                EMainExperienceType.Snapshots => ExperienceType.Snapshots,
                EMainExperienceType.Layout => ExperienceType.FactoryLayout,
                _ => ExperienceType.None
            };
        }

        // Convert the server experience type back into the logical type.
        public static EMainExperienceType FromXRServerType(this ExperienceType experienceType)
        {
            // Several server layout kinds collapse into Layout, so the round trip is lossy: Layout
            // and DesignReview come back as FactoryLayout.
            return experienceType switch
            {
                ExperienceType.Visualization => EMainExperienceType.Visualization,
                ExperienceType.Snapshots => EMainExperienceType.Snapshots,
                ExperienceType.Layout or
                    ExperienceType.FactoryLayout or
                    ExperienceType.DesignReview => EMainExperienceType.Layout,
                _ => EMainExperienceType.None
            };
        }
    }
}

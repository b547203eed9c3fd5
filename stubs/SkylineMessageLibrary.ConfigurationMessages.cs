// Stand-in for the message library's configuration messages
// (NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages), which no registry
// serves: only the type that the launcher names.

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    /// <summary>
    /// One section of a service's configuration.
    /// </summary>
    public class SectionKeyValues
    {
    }
}

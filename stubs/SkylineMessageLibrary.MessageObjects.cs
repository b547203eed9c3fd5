// Stand-in for the message library's message objects
// (NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects), which no registry serves:
// only the states that the launcher and its host use.

namespace NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects
{
    /// <summary>
    /// The state that a service reports to the service manager.
    /// </summary>
    public enum ServiceState
    {
        Live,
        Error
    }
}

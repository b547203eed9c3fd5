// Stand-in for the message bus library's messages (NationalInstruments.Skyline.MessageBus.Messages),
// which no registry serves: only the type that the launcher names.

namespace NationalInstruments.Skyline.MessageBus.Messages
{
    /// <summary>
    /// The error that a service returns when it refuses its configuration.
    /// </summary>
    public class Error
    {
    }
}

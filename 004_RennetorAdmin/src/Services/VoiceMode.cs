namespace Rennetor.Admin.Services
{
    /// <summary>
    /// How the admin's microphone is sent during a voice session.
    /// </summary>
    public enum VoiceMode
    {
        PushToTalk,
        AlwaysTransmit
    }
}

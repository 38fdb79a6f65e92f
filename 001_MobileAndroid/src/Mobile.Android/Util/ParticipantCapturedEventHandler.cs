namespace Mobile.Android
{
    /// <summary>
    /// Represents the method that will handle the participant captured event
    /// </summary>
    public delegate void ParticipantCapturedEventHandler(object sender, ParticipantCapturedEventArgs args);
}

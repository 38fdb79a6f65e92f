namespace Mobile.Android.CutomUI
{
    /// <summary>
    /// Event triggered when an identification button is clicked. The parent activity/fragment should subscribe to this event to handle what happens with the event.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="id"></param>
    /// <param name="position"></param>
    public delegate void IdButtonEvent(IdButton sender, long id, int position);
}

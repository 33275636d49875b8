namespace NationalInstruments.Skyline.WebSocketUtilities.Tests
{
    /// <summary>
    /// How a test socket's ConnectAsync ends.
    /// </summary>
    public enum ConnectResult
    {
        Opens,
        Throws,
        StaysClosed
    }
}

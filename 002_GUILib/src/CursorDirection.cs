namespace GUILib
{
    /// <summary>
    /// Direction in which SpeedGraph.AddValue moves the cursor.
    /// </summary>
    public enum CursorDirection
    {
        Forward,
        Backward,
        None,
    }
}

namespace GUILib
{
    /// <summary>
    /// Navigation request raised by a DRSuitePage.
    /// </summary>
    public delegate void SuiteNavEvent(SuiteNavEventArgs e);
}

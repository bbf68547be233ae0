namespace VSHub
{
    /// <summary>
    /// The completion helper a listener may be linked to; nothing of it is used yet.
    /// </summary>
    internal class ViEmuSense
    {
    }
}

namespace Rendering
{
    /// <summary>
    /// A font loaded by one renderer; it is only valid with that renderer.
    /// </summary>
    public interface IFont
    {
    }
}

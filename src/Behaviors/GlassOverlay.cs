namespace IcarosUICore.Behaviors
{
    /// <summary>
    /// The overlay drawn over a glass surface.
    /// </summary>
    public enum GlassOverlay
    {
        Dark
    }
}

/*
 * Holds a screen width and height, formatted as width × height.
 */
namespace PCLauncher.Services
{
    public sealed class Resolution
    {
        public int Width { get; set; }
        public int Height { get; set; }

        public override string ToString() => string.Format("{0} × {1}", Width, Height);
    }
}

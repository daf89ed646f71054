// Stand-in for the parking-lot LED display panels: the colours of a display text.
namespace PanelDeviceConnection
{
    public enum TextColor
    {
        Green,
        Red
    }
}

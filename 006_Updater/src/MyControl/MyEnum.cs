/*
 * Style choices for custom-drawn controls; with no explicit values, each enum starts at zero, so
 * None or Normal is its default.
 */
namespace Updater.MyControl
{
    public enum ArtTextStyle
    {
        None,
        Border,
        Relievo,
        Forme,
        Anamorphosis
    }

    public enum RoundStyle
    {
        None,
        Top,
        Bottom,
        Left,
        Right,
        All,
    }

    public enum ControlState
    {

        Normal,
        Hover,
        Pressed
    }
}

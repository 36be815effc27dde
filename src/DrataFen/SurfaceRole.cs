/*
 * Names four surface roles: Window, Content, Sidebar and Control.
 */
namespace DrataFen
{
    public enum SurfaceRole
    {
        Window,
        Content,
        Sidebar,
        Control,
    }
}

/*
 * Cursor shapes passed to CursorBehavior.SetCursor; the splitter uses SizeAll.
 */
namespace norbeLix.UI.Platforms.Windows
{
    public enum ECursorIcon
    {
        Wait,
        Hand,
        Arrow,
        IBeam,
        Cross,
        SizeAll
    }
}

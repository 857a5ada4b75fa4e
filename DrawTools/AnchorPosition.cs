/*
 * Names five anchor positions, numbered zero through four in declaration order.
 */
using System.Windows.Forms;

namespace DrawTools
{
    enum AnchorPosition
    {
        Top, // = 0
        Center,
        Bottom,
        Left,
        Right
    }
}

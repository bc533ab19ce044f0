/*
 * Declares an enum of three stroke placement values: Middle, Inside and Outside.
 */
using System.Windows;
using System.Windows.Controls;

namespace Controls
{
    public enum StrokeMode
    {
        Middle,
        Inside,
        Outside,
    }
}

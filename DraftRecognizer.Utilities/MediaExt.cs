/*
 * Declares two enums of named cases, one internal and one public; neither gives explicit values,
 * so each runs from zero in declaration order.
 */
using System.Windows;
using System.Windows.Media.Media3D;

namespace DraftRecognizer.Utilities
{
    internal enum eGluePoints
    {
        None,
        p0p0,
        p0p1,
        p1p0,
        p1p1,
        Inside,
        Outside
    };

    public enum eIntersectPoints
    {
        None,
        onPnt0,
        onPnt1,
        onInternal,
        onExternal
    }
}

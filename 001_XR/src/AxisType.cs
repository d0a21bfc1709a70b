/// <summary>
/// Lists three translation axes and three rotation axes, X then Y then Z.
/// </summary>
public enum AxisType
{
    TranslateX,
    TranslateY,
    TranslateZ,
    RotateX,
    RotateY,
    RotateZ
}

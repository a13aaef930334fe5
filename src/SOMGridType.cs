/// <summary>
/// Grid shape: flat sheet, cylinder or torus.
/// </summary>
public enum SOMGridType
{
    SOMGridTypeSheet, 
    SOMGridTypeCylindrical,
    SOMGridTypeToroidal
}

/// <summary>
/// Grid shape: flat sheet, cylinder or torus, or a sheet of hexagonal cells.
/// </summary>
public enum SOMGridType
{
    SOMGridTypeSheet, 
    SOMGridTypeCylindrical,
    SOMGridTypeToroidal,
    HEXAGONAL
}

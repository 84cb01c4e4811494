// Replacement for the outside Privobex.Web library: a table's rows and cells read back by
// position (table.Rows[i].Cells[j].Width), where the collections hold ISimpleControl.
namespace Privobex.Web.Controls
{
    public static class StyledTableExtensions
    {
        extension(ISimpleControl control)
        {
            /// <summary>The cells of a table row (null for any other control).</summary>
            public ControlCollection Cells => (control as StyledTableRow)?.Cells;

            /// <summary>The width of a table cell (ignored for any other control).</summary>
            public CssUnit? Width
            {
                get => (control as StyledTableCell)?.Width;
                set
                {
                    if (control is StyledTableCell cell)
                        cell.Width = value;
                }
            }
        }
    }
}

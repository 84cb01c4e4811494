/*
 * Extension overloads of AddCell append exactly one cell to a styled table row's Cells collection.
 * The cell is either the one given, an empty one, or one built from a single content object or
 * from several.
 */
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    public static class CExtensions
    {
        public static void AddCell(this StyledTableRow row, StyledTableCell cell)
        {
            row.Cells.Add(cell);
        }
        public static void AddCell(this StyledTableRow row)
        {
            row.Cells.Add(new StyledTableCell());
        }
        public static void AddCell(this StyledTableRow row, object content)
        {
            row.Cells.Add(new StyledTableCell(content));
        }
        public static void AddCell(this StyledTableRow row, params object[] content)
        {
            row.Cells.Add(new StyledTableCell(content));
        }
    }
}
